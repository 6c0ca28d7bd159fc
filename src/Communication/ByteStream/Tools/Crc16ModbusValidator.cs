/*
 * Computes a 16-bit CRC least significant bit first, starting from 0xFFFF. Each byte is XORed into
 * the low end, and on each of eight right shifts 0xA001 is applied when the bit shifted out is 1.
 * Validate compares the BitConverter bytes of the result with the expected CRC.
 */
using System;
using System.Linq;

namespace Norvilin.Robobase.Component.Communication.ByteStream.Tools
{
    public class Crc16ModbusValidator : ICrcValidator
    {
        public int CrcLength { get; } = 2;

        public Crc16ModbusValidator()
        {
        }

        public bool Validate(byte[] data, byte[] expectedCrc)
        {
            return ComputeCrc(data).SequenceEqual(expectedCrc);
        }

        public byte[] ComputeCrc(byte[] data)
        {
            ushort crc = 0xFFFF;

            foreach (byte b in data)
            {
                crc ^= b;

                for (int i = 0; i < 8; i++)
                {
                    if ((crc & 1) != 0) //和生成多项式运算
                    {
                        crc = (ushort)((crc >> 1) ^ 0xA001);
                    }
                    else
                    {
                        crc = (ushort)(crc >> 1);
                    }
                }
            }

            return BitConverter.GetBytes(crc);
        }
    }
}
