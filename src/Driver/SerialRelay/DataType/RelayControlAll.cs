/*
 * Builds and reads a 7-byte frame that switches all relays together: command 0x0F, start address
 * 0, count 6, byte count 1, and one data byte of 0xFF for on or 0x00 for off.
 */
using System;

namespace Norvilin.Robobase.Component.Driver.SerialRelay.DataType
{
    public struct RelayControlAll
    {
        public const byte Command = 0x0F;
        public const UInt16 StartAddress = 0x0000;
        public const UInt16 ControlNumber = 0x0006;

        public const byte Length = 0x01;

        public bool IsOn;

        public RelayControlAll(bool isOn)
        {
            this.IsOn = isOn;
        }

        public byte[] ToBytes()
        {
            // Only the low byte of ControlNumber is written after a fixed zero, so the frame stays
            // correct only while that constant is below 256.
            return new byte[]
            {
                Command,
                0x00, 0x00,                     // Start Address
                0x00, (byte)ControlNumber,      // Control Number
                Length,
                (byte)(IsOn ? 0xFF : 0x00),     // Data
            };
        }

        public static RelayControlAll FromBytes(byte[] bytes)
        {
            // Reads byte 6 alone; any value but 0xFF means off, and an array shorter than 7 bytes
            // throws.
            return new RelayControlAll()
            {
                IsOn = bytes[6] == 0xFF,
            };
        }

        public override string ToString()
        {
            return $"IsOn: {IsOn}";
        }
    }
}
