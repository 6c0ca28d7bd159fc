/*
 * Represents an MCU request carrying only a McuMsgType, with null Content through IAcMessage.
 * DifferenceParamPoller queues these to ask for parameters. It never equals a McuInfoMsg of the
 * same Type.
 */
namespace Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype {
    public class McuReqMsg: IAcMessage {
        public McuReqMsg(McuMsgType type) {
            Type = type;
        }

        public McuMsgType Type { get; }

        object IAcMessage.Type => Type;
        object IAcMessage.Content => null;

        public override bool Equals(object obj) {
            if (obj == null || GetType() != obj.GetType()) {
                return false;
            }

            var other = (McuReqMsg)obj;
            return Type.Equals(other.Type);
        }

        public override int GetHashCode() {
            return Type.GetHashCode();
        }
    }
}
