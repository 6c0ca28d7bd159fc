/*
 * Represents a payload-free MCU message carrying only a McuMsgType; through IAcMessage its Content
 * reads as null. Equality and hash depend on Type alone, within the exact same class.
 */
namespace Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype {
    public class McuInfoMsg : IAcMessage {
        public McuInfoMsg(McuMsgType type) {
            Type = type;
        }

        public McuMsgType Type { get; }

        object IAcMessage.Type => Type;
        object IAcMessage.Content => null;

        public override bool Equals(object obj) {
            if (obj == null || GetType() != obj.GetType()) {
                return false;
            }

            var other = (McuInfoMsg)obj;
            return Type.Equals(other.Type);
        }

        public override int GetHashCode() {
            return Type.GetHashCode();
        }
    }
}
