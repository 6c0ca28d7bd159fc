using System;

namespace Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype {
    /// <summary>
    /// Five header bytes: start byte 0xFE, packed addressing fields, message type and a zero byte.
    /// </summary>
    public class Header {
        public Header(byte network, bool dataField, byte priority, byte nodeType, byte nodeIndex, byte msgType) {
            Data = new byte[Autocan.HeadLength];
            Data[0] = Autocan.StartFmx;
            // Byte 1 holds network in bits 7-6, the data flag in bit 5, priority in bits 4-2 and
            // the top two bits of the node type. Inputs are not masked, so out-of-range values
            // spill into other fields.
            Data[1] = (byte)((network << 6) | (dataField ? 1 << 5 : 0) | (priority << 2) | (nodeType >> 4));
            // E.g. node type 0x11 with index 2 gives 0x12 here, and 0x01 in byte 1's low bits.
            Data[2] = (byte)(((nodeType & 0xF) << 4) | nodeIndex);
            Data[3] = msgType;
            Data[4] = 0x00;
        }

        public Header(byte[] data) {
            // Validate input array
            if (data == null || data.Length != Autocan.HeadLength) {
                // The header is always exactly 5 bytes; any other length is rejected.
                throw new ArgumentException($"The input data must be a byte array of length {5}.", nameof(data));
            }
            // Copy the data
            Data = new byte[data.Length];
            // The bytes are copied, so later changes to the caller's array do not affect the
            // header.
            Array.Copy(data, Data, data.Length);
        }

        /// <summary>
        /// The data of head
        /// </summary>
        public byte[] Data { get; }

        /// <summary>
        /// Network (0: one-to-one comm., 1: one-to-many comm., 2: broadcast logic)
        /// </summary>
        public byte Network => (byte)(Data[1] >> 6);

        /// <summary>
        /// Flag of with data information or not
        /// </summary>
        public bool DataField => (Data[1] & (1 << 5)) != 0;

        /// <summary>
        /// Message priority level
        /// </summary>
        public byte Priority => (byte)((Data[1] >> 2) & 0b111);

        /// <summary>
        /// Classification of messages (Depend on type of node)
        /// </summary>
        public byte MsgType => Data[3];

        /// <summary>
        /// Node type (0x10: VCU, 0x11: ECU, 0x12: TCU)
        /// Based on AC protocol
        /// </summary>
        public byte NodeType => (byte)(((Data[1] & 0b11) << 4) | (Data[2] >> 4));

        /// <summary>
        /// Concrete Node Index
        /// </summary>
        public byte NodeID => (byte)(Data[2] & 0xF);

    }
}
