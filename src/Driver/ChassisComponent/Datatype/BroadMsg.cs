/*
 * Pairs a BroadMsgType with a typed payload as an IAcMessage, exposing both as object through the
 * interface. Equality requires the exact same closed generic type.
 */
namespace Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype {
    public class BroadMsg<T> : IAcMessage {
        public BroadMsg(BroadMsgType type, T content) {
            Type = type;
            Content = content;
        }

        public BroadMsgType Type { get; }
        public T Content { get; }

        object IAcMessage.Type => Type;
        object IAcMessage.Content => Content;

        public override bool Equals(object obj) {
            if (obj == null || GetType() != obj.GetType()) {
                return false;
            }

            var other = (BroadMsg<T>)obj;
            // Content is compared only after the types match, using the payload's own Equals.
            if (Type.Equals(other.Type)) {
                return Content.Equals(other.Content);
            }
            return false;
        }

        public override int GetHashCode() {
            return Type.GetHashCode() ^ Content.GetHashCode();
        }
    }
}
