/*
 * Converts Mk12Data to and from a 33-byte payload and defines the framing rule and XOR checksum
 * used around it. Every analog channel and switch takes two bytes, written high byte first on
 * little-endian hosts, with codes from 272 to 1712; the switches use only the codes 272, 992 and
 * 1712. Encoding and decoding use the same offsets and conversions, so each undoes the other up to
 * the rounding of analog values. GenerateRandomMk12Data only produces values this encoding can
 * represent, so its frames survive a round trip.
 */
using System;
using Norvilin.Robobase.Component.Communication.ByteStream;
using Norvilin.Robobase.Component.Communication.ByteStream.Tools;

namespace Norvilin.Robobase.Component.Driver.Joystick.Mk12.DataType {
    public static class Mk12Utils {
        private static Random random = new Random();

        /// <summary>
        /// A fixed length of 35 matches one head byte, the 33 payload bytes from EncodeToBytes and
        /// one checksum byte.
        /// </summary>
        public static ByteStreamRule Rule = new ByteStreamRule {
            Head = 0x0f,
            LengthFieldSize = 0,
            GetFixLength = (a, b) => 35,
            IsTotalLength = true,
            MaxLength = 36,
            CrcFieldSize = 1,
            CrcStartIndex = 1,
        };

        public static CrcXorValidator CrcValidator = new CrcXorValidator(0x00);

        /**
         * bytes[0] and bytes[1]: packaged RightX
         * bytes[2] and bytes[3]: packaged RightY
         * bytes[4] and bytes[5]: packaged LeftY
         * bytes[6] and bytes[7]: packaged LeftX
         * bytes[8] and bytes[9]: packaged SA
         * bytes[10] and bytes[11]: packaged SB
         * bytes[12] and bytes[13]: packaged SC
         * bytes[14] and bytes[15]: packaged SD
         * bytes[16] and bytes[17]: packaged SE
         * bytes[18] and bytes[19]: packaged SF
         * bytes[20] and bytes[21]: packaged LD1
         * bytes[22] and bytes[23]: packaged RD1
         * bytes[24] and bytes[25]: packaged S1
         * bytes[26] and bytes[27]: packaged S2
         * bytes[28] and bytes[29]: packaged LD2
         * bytes[30] and bytes[31]: packaged RD2
         * bytes[32]: State
         */
        public static byte[] EncodeToBytes(Mk12Data encodeData) {
            var bytes = new byte[33];

            // RightX is negated here and negated again when decoding, so the wire carries the
            // mirrored axis while a round trip keeps the sign.
            Array.Copy(DoubleToBytes(-encodeData.RightX), 0, bytes, 0x00, 2);
            Array.Copy(DoubleToBytes(encodeData.RightY), 0, bytes, 0x02, 2);
            Array.Copy(DoubleToBytes(encodeData.LeftY), 0, bytes, 0x04, 2);
            Array.Copy(DoubleToBytes(encodeData.LeftX), 0, bytes, 0x06, 2);
            Array.Copy(IntToBytes(encodeData.SA), 0, bytes, 0x08, 2);
            Array.Copy(IntToBytes(encodeData.SB), 0, bytes, 0x0a, 2);
            Array.Copy(IntToBytes(encodeData.SC), 0, bytes, 0x0c, 2);
            Array.Copy(IntToBytes(encodeData.SD), 0, bytes, 0x0e, 2);
            Array.Copy(IntToBytes(encodeData.SE), 0, bytes, 0x10, 2);
            Array.Copy(IntToBytes(encodeData.SF), 0, bytes, 0x12, 2);
            Array.Copy(DoubleToBytes(encodeData.LD1), 0, bytes, 0x14, 2);
            Array.Copy(DoubleToBytes(encodeData.RD1), 0, bytes, 0x16, 2);
            Array.Copy(IntToBytes(encodeData.S1), 0, bytes, 0x18, 2);
            Array.Copy(IntToBytes(encodeData.S2), 0, bytes, 0x1a, 2);
            Array.Copy(DoubleToBytes(encodeData.LD2), 0, bytes, 0x1c, 2);
            Array.Copy(DoubleToBytes(encodeData.RD2), 0, bytes, 0x1e, 2);
            bytes[0x20] = encodeData.State;

            return bytes;
        }

        public static Mk12Data DecodeBytesToMk12Data(byte[] data) {
            // The input needs at least 33 bytes starting at the payload, and the offsets match
            // EncodeToBytes.
            return new Mk12Data {
                RightX = -BytesToDouble(data, 0x00),
                RightY = BytesToDouble(data, 0x02),
                LeftY = BytesToDouble(data, 0x04),
                LeftX = BytesToDouble(data, 0x06),
                SA = BytesToInt(data, 0x08),
                SB = BytesToInt(data, 0x0a),
                SC = BytesToInt(data, 0x0c),
                SD = BytesToInt(data, 0x0e),
                SE = BytesToInt(data, 0x10),
                SF = BytesToInt(data, 0x12),
                LD1 = BytesToDouble(data, 0x14),
                RD1 = BytesToDouble(data, 0x16),
                S1 = BytesToInt(data, 0x18),
                S2 = BytesToInt(data, 0x1a),
                LD2 = BytesToDouble(data, 0x1c),
                RD2 = BytesToDouble(data, 0x1e),
                State = data[0x20],
            };
        }

        public static Mk12Data GenerateRandomMk12Data() {
            return new Mk12Data {
                LeftX = RandomDouble(),
                LeftY = RandomDouble(),
                RightX = RandomDouble(),
                RightY = RandomDouble(),
                LD1 = RandomDouble(),
                RD1 = RandomDouble(),
                LD2 = RandomDouble(),
                RD2 = RandomDouble(),
                SA = RandomInt(),
                SB = RandomInt(),
                SC = RandomInt(),
                SD = RandomInt(),
                SE = RandomInt(),
                SF = RandomInt(),
                S1 = RandomInt(),
                S2 = RandomInt(),
                State = 0,
            };
        }

        private static double RandomDouble() {
            // Uniform in [-1, 1), the range that DoubleToBytes maps onto 272 to 1712.
            return random.NextDouble() * 2 - 1;
        }

        private static int RandomInt() {
            // The upper bound is exclusive, so the result is -1, 0 or 1, the only values
            // IntToBytes encodes distinctly.
            return random.Next(-1, 2);
        }

        public static byte[] DoubleToBytes(double value) {
            // Maps [-1, 1] linearly onto 272..1712 and truncates toward zero; for example 0 gives
            // 0.5 * 1440 + 272 = 992 (0x03E0), and 1 gives 1712 (0x06B0).
            var bytes = BitConverter.GetBytes((UInt16) (int) ((value + 1) / 2 * 1440 + 272));
            // Reverses the BitConverter byte order so that, on a little-endian host, the high byte
            // comes first.
            return new[] {bytes[1], bytes[0]};
        }

        public static double BytesToDouble(byte[] bytes, int index) {
            // Inverse of DoubleToBytes: 992 gives (992 - 272) / 1440 * 2 - 1 = 0; truncation on
            // encode can make the decoded value smaller than the original by up to about 0.0014.
            return ((double) BitConverter.ToUInt16(new[] {bytes[index + 1], bytes[index]}, 0) - 272) / 1440 * 2 - 1;
        }

        public static byte[] IntToBytes(int value) {
            UInt16 val;
            switch (value) {
                case -1:
                    val = 272;
                    break;
                case 0:
                    val = 272 + 720;
                    break;
                case 1:
                    val = 272 + 720 * 2;
                    break;
                // Any value other than -1, 0 or 1 is written as 0, which BytesToInt decodes as 0,
                // the same as the centre position.
                default:
                    val = 0;
                    break;
            }

            var bytes = BitConverter.GetBytes(val);
            return new[] {bytes[1], bytes[0]};
        }

        public static int BytesToInt(byte[] bytes, int index) {
            var value = BitConverter.ToUInt16(new[] {bytes[index + 1], bytes[index]}, 0);
            int val;
            switch (value) {
                case 272:
                    val = -1;
                    break;
                case 272 + 720:
                    val = 0;
                    break;
                case 272 + 720 * 2:
                    val = 1;
                    break;
                // Unknown codes, including the 0 written for out-of-range switch values, decode as
                // 0.
                default:
                    val = 0;
                    break;
            }

            return val;
        }
    }
}
