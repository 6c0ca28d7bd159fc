/*
 * Wraps a raw message of Type, Id and Cmd bytes with a typed payload. The payload is exposed as T
 * directly and as object through IAcRawMessage. Equality and hashing cover all four parts, and
 * ToString names the node type for logging.
 */
using System;
using System.Buffers.Binary;

namespace Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype {
    public class AcRawMessage<T> : IAcRawMessage {
        public AcRawMessage(byte type, byte id, byte cmd, T data) {
            Type    = type;
            Id      = id;
            Cmd     = cmd;
            Content = data;
        }

        public T Content { get; }
        public byte Type { get; }
        public byte Id { get; }
        public byte Cmd { get; }

        /// <summary>
        /// This explicit implementation boxes value-type payloads when they are read through the
        /// interface.
        /// </summary>
        object IAcRawMessage.Content => Content;

        public override string ToString() {
            return $"Type: {TypeToString(Type)}, Id: {Id}, Cmd: {Cmd}, Content: {Content?.ToString()}";
        }

        private string TypeToString(byte type) {
            switch (type) {
                case 0x10: return "VCU";
                case 0x11: return "ECU";
                case 0x12: return "TCU";
                default:   return $"Unknown Type: 0x{type:X2}";
            }
        }

        public override bool Equals(object obj) {
            if (obj == null || GetType() != obj.GetType()) {
                return false;
            }

            var other = (AcRawMessage<T>)obj;
            // The static Equals treats two null payloads as equal. The GetType check means
            // AcRawMessage<int> never equals AcRawMessage<long>.
            return Type == other.Type && Id == other.Id && Cmd == other.Cmd && Equals(Content, other.Content);
        }

        public override int GetHashCode() {
            var h1 = Type.GetHashCode();
            var h2 = Id.GetHashCode();
            var h3 = Cmd.GetHashCode();
            // A null payload contributes 0 to the XOR.
            var h4 = Content != null ? Content.GetHashCode() : 0;
            return h1 ^ h2 ^ h3 ^ h4;
        }
    }
}
