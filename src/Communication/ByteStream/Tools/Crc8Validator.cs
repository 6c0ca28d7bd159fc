/*
 * Computes a configurable 8-bit CRC, most significant bit first. It starts from the given initial
 * value and XORs each byte in. It then shifts eight times, applying the polynomial whenever the
 * top bit was set, and finally XORs the result with the final value.
 */
using System.Linq;

namespace Norvilin.Robobase.Component.Communication.ByteStream.Tools
{
    public class Crc8Validator : ICrcValidator
    {
        private byte _polynomial; // 多项式
        private byte _initialValue = 0x00; // 初始值
        private byte _xorValue = 0x00; // 异或值

        public int CrcLength { get; } = 1;

        /// <summary>
        /// The argument order is initial value, polynomial, final XOR; swapping two of them gives a
        /// different checksum without any error.
        /// </summary>
        public Crc8Validator(byte initialValue, byte polynomial, byte xorValue)
        {
            _polynomial = polynomial;
            _initialValue = initialValue;
            _xorValue = xorValue;
        }

        public bool Validate(byte[] data, byte[] expectedCrc)
        {
            return ComputeCrc(data).SequenceEqual(expectedCrc);
        }

        public byte[] ComputeCrc(byte[] data)
        {
            byte crc = _initialValue;

            foreach (byte b in data)
            {
                crc ^= b;

                for (int i = 0; i < 8; i++)
                {
                    if ((crc & 0x80) != 0)
                    {
                        crc = (byte)((crc << 1) ^ _polynomial);
                    }
                    else
                    {
                        crc = (byte)(crc << 1);
                    }
                }
            }

            crc = (byte)(crc ^ _xorValue);
            return new byte[] { crc };
        }
    }
}
