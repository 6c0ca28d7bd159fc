/*
 * Wraps one framed byte buffer: header bytes, optional data bytes and a trailing checksum byte.
 * Header and Data are rebuilt from the buffer on every read. Create assembles a frame from header
 * fields and payload, then writes the checksum into the last byte.
 */
using System;
using System.Linq;

namespace Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype {
    public class Message {
        private readonly byte[] buffer;

        public Message(byte[] data) {
            buffer = data;
        }

        public Header Header => new Header(buffer.Take(5).ToArray());

        public byte[] Data {
            get {
                // Everything after the 5 header bytes is returned, including the trailing checksum
                // byte.
                return Header.DataField ? buffer.Skip(5).ToArray() : Array.Empty<byte>();
            }
        }

        public byte[] as_bytes() {
            return Header.DataField
                ? buffer
                : buffer.Take(5 + 1).ToArray();
        }

        public static Message Create(byte network, bool dataField, byte proprity, byte nodeType, byte nodeIndex, byte msgType, byte[] data = null) {
            var head = new Header(network,dataField, proprity, nodeType, nodeIndex, msgType);
            // A data frame is 5 header bytes, 8 payload bytes and 1 checksum byte; otherwise it is
            // 5 plus 1. A longer payload is cut to 8 bytes, and a shorter one leaves zeros.
            var buffer = new byte[dataField ? 14 : 6];
            Array.Copy(head.Data, 0, buffer, 0, 5);
            if (dataField && data != null) {
                Array.Copy(data, 0, buffer, 5, Math.Min(8, data.Length));
            }
            if (!dataField) {
                buffer[5] = Crc8Calculator.CalculateCRC8(buffer, 1, 5);
            } else {
                buffer[13] = Crc8Calculator.CalculateCRC8(buffer, 1, 13);
            }
            return new Message(buffer);
        }
    }
}
