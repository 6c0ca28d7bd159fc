/*
 * Computes a one-byte checksum by XORing all data bytes together and then with a configured
 * constant; an empty array yields just the constant.
 */
namespace Norvilin.Robobase.Component.Communication.ByteStream.Tools
{
    public class CrcXorValidator : ICrcValidator
    {
        private byte _xorValue = 0x00; // 异或值

        public int CrcLength { get; }

        /// <summary>
        /// Xor CRC
        /// </summary>
        /// <param name="xorValue">异或值</param>
        public CrcXorValidator(byte xorValue)
        {
            _xorValue = xorValue;
            CrcLength = 1;
        }
    
        /// <summary>
        /// Only the first byte of the supplied CRC is compared, so the array must hold at least one
        /// byte.
        /// </summary>
        public bool Validate(byte[] data, byte[] crc)
        {
            return crc[0] == ComputeCrc(data)[0];
        }
    
        public byte[] ComputeCrc(byte[] data)
        {
            byte xorResult = 0x00;
                
            foreach (byte b in data)
            {
                xorResult ^= b;
            }
                
            xorResult ^= _xorValue;
            return new byte[] { xorResult };
        }
    }
}
