/*
 * Pairs a McuMsgType with a typed payload. Both are exposed as objects through IAcMessage, so
 * consumers can switch on Type and cast Content.
 */
namespace Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype {
    public class McuMsg<T> : IAcMessage {
        public McuMsg(McuMsgType type, T content) {
            Type = type;
            Content = content;
        }

        public McuMsgType Type { get; }
        public T Content { get; }

        object IAcMessage.Type => Type;
        object IAcMessage.Content => Content;

        public override bool Equals(object obj) {
            if (obj == null || GetType() != obj.GetType()) {
                return false;
            }

            var other = (McuMsg<T>)obj;
            // The static object.Equals treats two null payloads as equal.
            return object.Equals(Type, other.Type) && object.Equals(Content, other.Content);
        }

        public override int GetHashCode() {
            return Type.GetHashCode() ^ Content.GetHashCode();
        }

        public override string ToString() {
            // A null payload prints as the word null.
            return $"McuMsg {{ Type = {Type}, Content = {(Content != null ? Content.ToString() : "null")} }}";
        }
    }
}
