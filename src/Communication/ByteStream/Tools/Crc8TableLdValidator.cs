/*
 * Computes a one-byte CRC by table lookup. Starting from 0, each data byte is XORed with the
 * running CRC, and the result indexes LdCrcTable, whose entry becomes the new CRC. CrcLength is 1,
 * which matches a rule with a one-byte CRC field. Validate compares only the first byte of the
 * supplied CRC with the computed value.
 */
namespace Norvilin.Robobase.Component.Communication.ByteStream.Tools
{
    /// <summary>
    /// lind循环冗余余额校验
    /// (8位crc计算函数查表法)
    /// </summary>
    public class Crc8TableLdValidator : ICrcValidator
    {
        /// <summary>
        /// The table replaces per-bit shifting with one lookup per data byte; the (byte) cast keeps
        /// every index in 0..255. Its entries must stay identical on both ends of a link, or frames
        /// will fail validation.
        /// </summary>
        private static readonly byte[] LdCrcTable = new byte[]
        {
            0, 77, 154, 215, 121, 52, 227, 174, 242, 191, 104, 37, 139, 198, 17, 92, 169, 228, 51,
            126, 208, 157, 74, 7, 91, 22, 193, 140, 34, 111, 184, 245, 31, 82, 133, 200, 102, 43,
            252, 177, 237, 160, 119, 58, 148, 217, 14, 67, 182, 251, 44, 97, 207, 130, 85, 24, 68,
            9, 222, 147, 61, 112, 167, 234, 62, 115, 164, 233, 71, 10, 221, 144, 204, 129, 86, 27,
            181, 248, 47, 98, 151, 218, 13, 64, 238, 163, 116, 57, 101, 40, 255, 178, 28, 81, 134,
            203, 33, 108, 187, 246, 88, 21, 194, 143, 211, 158, 73, 4, 170, 231, 48, 125, 136, 197,
            18, 95, 241, 188, 107, 38, 122, 55, 224, 173, 3, 78, 153, 212, 124, 49, 230, 171, 5,
            72, 159, 210, 142, 195, 20, 89, 247, 186, 109, 32, 213, 152, 79, 2, 172, 225, 54, 123,
            39, 106, 189, 240, 94, 19, 196, 137, 99, 46, 249, 180, 26, 87, 128, 205, 145, 220, 11,
            70, 232, 165, 114, 63, 202, 135, 80, 29, 179, 254, 41, 100, 56, 117, 162, 239, 65, 12,
            219, 150, 66, 15, 216, 149, 59, 118, 161, 236, 176, 253, 42, 103, 201, 132, 83, 30,
            235, 166, 113, 60, 146, 223, 8, 69, 25, 84, 131, 206, 96, 45, 250, 183, 93, 16, 199,
            138, 36, 105, 190, 243, 175, 226, 53, 120, 214, 155, 76, 1, 244, 185, 110, 35, 141,
            192, 23, 90, 6, 75, 156, 209, 127, 50, 229, 168
        };



        public int CrcLength { get; }

        public Crc8TableLdValidator()
        {
            CrcLength = 1;
        }

        public bool Validate(byte[] data, byte[] crc)
        {
            return crc[0] == ComputeCrc(data)[0];
        }

        public byte[] ComputeCrc(byte[] data)
        {
            byte crc = 0;

            for (int i = 0; i < data.Length; i++)
            {
                crc = LdCrcTable[(byte)(crc ^ data[i])];
            }

            return new[] { crc };
        }
    }
}
