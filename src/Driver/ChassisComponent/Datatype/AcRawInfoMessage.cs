/*
 * Carries a payload-free raw message keyed by the bytes Type, Id and Cmd, with Content fixed to
 * null.
 */
using System;
using System.Buffers.Binary;

namespace Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype {
    public class AcRawInfoMessage : IAcRawMessage {
        public AcRawInfoMessage(byte type, byte id, byte cmd) {
            Type = type;
            Id = id;
            Cmd = cmd;
        }

        public byte Type { get; }
        public byte Id { get; }
        public byte Cmd { get; }
        public object Content => null;

        public override bool Equals(object obj) {
            // The runtime types must match exactly, so an AcRawReqMessage holding the same three
            // bytes never compares equal to this one.
            if (obj == null || GetType() != obj.GetType()) {
                return false;
            }

            var other = (AcRawInfoMessage)obj;
            return Type == other.Type && Id == other.Id && Cmd == other.Cmd;
        }

        public override int GetHashCode() {
            var h1 = Type.GetHashCode();
            var h2 = Id.GetHashCode();
            var h3 = Cmd.GetHashCode();
            // XOR of the byte values: Type 1, Id 2, Cmd 3 gives 0, the same as 3, 2, 1; Equals
            // still tells them apart.
            return h1 ^ h2 ^ h3;
        }
    }
}
