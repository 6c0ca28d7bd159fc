/*
 * Computes a 16-bit CRC bit by bit, most significant bit first, with polynomial 0x1021, initial
 * value 0xFFFF and no final XOR. The result comes from BitConverter, so its byte order follows the
 * host, and Validate compares it byte for byte with the received CRC.
 */
using System;
using System.Linq;

namespace Norvilin.Robobase.Component.Communication.ByteStream.Tools
{
    public class Crc16CcittFalseValidator : ICrcValidator
    {
        public int CrcLength { get; } = 2;

        public Crc16CcittFalseValidator()
        {
        }

        public bool Validate(byte[] data, byte[] expectedCrc)
        {
            return ComputeCrc(data).SequenceEqual(expectedCrc);
        }

        public byte[] ComputeCrc(byte[] data)
        {
            ushort crc = 0xFFFF; // 初始值为0xFFFF

            for (int i = 0; i < data.Length; i++)
            {
                crc ^= (ushort)(data[i] << 8);

                for (int j = 0; j < 8; j++)
                {
                    if ((crc & 0x8000) != 0)
                    {
                        crc = (ushort)((crc << 1) ^ 0x1021);
                    }
                    else
                    {
                        crc <<= 1;
                    }
                }
            }

            return BitConverter.GetBytes(crc);
        }
    }
}
