/*
 * Encodes and decodes the 5-byte reply to an all-relay command. The command byte comes first, then
 * the start address and the control count, each as two big-endian bytes; start 0 and count 6 give
 * 0F 00 00 00 06.
 */
using System;

namespace Norvilin.Robobase.Component.Driver.SerialRelay.DataType
{
    public struct RelayControlAllAck
    {
        public const byte Command = 0x0F;

        public UInt16 StartAddress;
        public UInt16 ControlNumber;

        public RelayControlAllAck(UInt16 startAddress, UInt16 controlNumber)
        {
            this.StartAddress = startAddress;
            this.ControlNumber = controlNumber;
        }

        public byte[] ToBytes()
        {
            return new byte[]
            {
                Command,
                (byte)(StartAddress >> 8), (byte)(StartAddress),        // Start Address
                (byte)(ControlNumber >> 8), (byte)ControlNumber,        // Control Number
            };
        }

        public static RelayControlAllAck FromBytes(byte[] bytes)
        {
            // Byte 0 is not checked against Command, and the array needs at least 5 bytes or
            // indexing throws.
            return new RelayControlAllAck()
            {
                StartAddress = (UInt16)((bytes[1] << 8) | bytes[2]),        // Start Address
                ControlNumber = (UInt16)((bytes[3] << 8) | bytes[4]),       // Control Number
            };
        }

        public override string ToString()
        {
            return $"StartAddress: {StartAddress}, ControlNumber: {ControlNumber}";
        }
    }
}
