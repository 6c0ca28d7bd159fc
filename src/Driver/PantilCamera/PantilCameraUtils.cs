/*
 * Describes the pan-tilt camera serial protocol: framing rules for both directions, the CRC8
 * checker, payload builders for each command and one decoder for replies. Outgoing frames start
 * with 0xAA and incoming ones with 0x55, and both use a one-byte total length and a one-byte CRC.
 * Builders return the bare payload that ByteStreamBuilder frames, and DecodeResponse picks the
 * reply type from the package length. Angles go out as tenths and come back as hundredths, both as
 * big-endian signed 16-bit values.
 */
using System;
using System.Linq;
using System.Text;
using Norvilin.Robobase.Component.Communication.ByteStream;
using Norvilin.Robobase.Component.Communication.ByteStream.Tools;
using Norvilin.Robobase.Component.Driver.DataType;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Schema;
using NLog;
/// <summary>
/// 云台摄像机通讯协议工具集合
/// </summary>
namespace Norvilin.Robobase.Component.Driver.PantilCamera
{
    public static class PantilCameraUtils
    {
        //云台最大水平旋转角度
        public static readonly double MaxHeading = 160;
        //云台最大的俯仰角度
        public static readonly double MaxPitch = 90;

        //rule for decoding camera responses
        public static ByteStreamRule ParserRule = new ByteStreamRule()
        {
            Head = 0x55,
            LengthFieldSize = 1,
            MaxLength = 30,
            IsTotalLength = true,
            CrcStartIndex = 0,
            CrcFieldSize = 1
        };

        //rule for building camera commands
        public static ByteStreamRule BuilderRule = new ByteStreamRule()
        {
            Head = 0xAA,
            LengthFieldSize = 1,
            MaxLength = 30,
            IsTotalLength = true,
            CrcStartIndex = 0,
            CrcFieldSize = 1
        };

        //crc8 checksum of the protocol
        public static Crc8Validator CrcValidator = new Crc8Validator(0, 0xD5, 0);

        /// <summary>
        /// Query payloads by command. A command not listed here returns null, and the encoder then
        /// sends nothing.
        /// </summary>
        public static byte[] QueryCommand(PantilCameraCommand cmd)
        {
            switch (cmd)
            {
                case PantilCameraCommand.QueryCameraVersion:
                    return new byte[] { 0x00, 0x01 };
                case PantilCameraCommand.QueryProtocolVersion:
                    return new byte[] { 0x00, 0x02 };
                case PantilCameraCommand.QueryPantilMode:
                    return new byte[] { 0x00, 0x05, 0x01 };
                case PantilCameraCommand.QueryPantilAngle:
                    return new byte[] { 0x00, 0x05, 0x02 };
                default:
                    return null;
            }
        }

        /// <summary>
        /// Mode payloads differ only in the last byte, 0 to 3. An unlisted mode returns null.
        /// </summary>
        public static byte[] SetModeCommand(PantilMode mode)
        {
            switch (mode)
            {
                case PantilMode.Lock:
                    return new byte[] { 0x05, 0x01, 0x00 };
                case PantilMode.HeadingFollow:
                    return new byte[] { 0x05, 0x01, 0x01 };
                case PantilMode.HeadingPitchFollow:
                    return new byte[] { 0x05, 0x01, 0x02 };
                case PantilMode.FullFollow:
                    return new byte[] { 0x05, 0x01, 0x03 };
                default:
                    return null;
            }
        }

        /// <summary>
        /// Back-to-center takes no arguments, so its payload is fixed.
        /// </summary>
        public static byte[] SetBackCenterCommand()
        {
            return new byte[] { 0x05, 0x02 };
        }

        /// <summary>
        /// Clamps the three angles, scales them by 10 and truncates to a signed 16-bit value.
        /// Example: heading 12.34 gives 123, sent as bytes 0x00 0x7B; heading -5.5 gives -55, sent
        /// as bytes 0xFF 0xC9.
        /// </summary>
        public static byte[] SetAngleCommand(double heading, double roll, double pitch, bool isHighSpeed)
        {
            //limit angles to valid range
            heading = MathExtend.Clamp(heading, -MaxHeading, MaxHeading);
            pitch = MathExtend.Clamp(pitch, -MaxPitch, MaxPitch);
            roll = MathExtend.Clamp(roll, -40.0, 40.0);

            var command = new byte[] { 0x05, 0x05, 0, 0, 0, 0, 0, 0, 0 };
            // BitConverter gives the low byte first on a little-endian host, so index 1 is the
            // high byte, which is copied first below.
            var headingBytes = BitConverter.GetBytes((short)(heading * 10));
            var pitchBytes = BitConverter.GetBytes((short)(pitch * 10));
            var rollBytes = BitConverter.GetBytes((short)(roll * 10));

            //angles are sent in big endian: heading, roll, pitch
            command[2] = headingBytes[1];
            command[3] = headingBytes[0];
            command[4] = rollBytes[1];
            command[5] = rollBytes[0];
            command[6] = pitchBytes[1];
            command[7] = pitchBytes[0];
            // Speed flag: 0 when isHighSpeed is true, 1 otherwise.
            command[8] = (byte)(isHighSpeed ? 0 : 1);
            return command;
        }

        public static byte[] SetSpeedCommand(double heading, double pitch)
        {
            //limit speed ratio to [-1, 1]
            heading = MathExtend.Clamp(heading, -1.0, 1.0);
            pitch = MathExtend.Clamp(pitch, -1.0, 1.0);

            // The ratio times 127 is truncated and negated, so positive input gives a negative
            // speed. Example: heading 0.5 gives 63.5, then 63, then -63, sent as 0xFF 0xC1. Only
            // the low two of the four int bytes are used.
            int headingSpeed = -(short)(127 * heading);
            int pitchSpeed = -(short)(127 * pitch);
            var headingBytes = BitConverter.GetBytes(headingSpeed);
            var pitchBytes = BitConverter.GetBytes(pitchSpeed);
            return new byte[] { 0x05, 0x06, headingBytes[1], headingBytes[0], pitchBytes[1], pitchBytes[0] };
        }

        /// <summary>
        /// Chooses the reply type by total package length: 2 for an error code at index 1, 4 for a
        /// mode at index 3, 7 for set success, 13 for protocol version text from index 3, and 15
        /// split by the byte at index 2. Any other length, or a 15-byte package with another
        /// selector, returns null.
        /// </summary>
        public static ICameraInfo DecodeResponse(byte[] data)
        {
            switch (data.Length)
            {
                case 2:
                    //error response
                    return new PantilErrorInfo() { ErrorTypeCode = (PantilCameraErrorType)data[1] };
                case 4:
                    //mode response
                    return new PantilModeInfo() { Mode = (PantilMode)data[3] };
                case 7:
                    //set success response
                    return new PantilSetSuccess();
                case 13:
                    {
                        //protocol version response
                        var versionBytes = data.Skip(3).ToArray();
                        // Encoding.Default depends on the runtime, so the decoded text can differ
                        // between platforms.
                        return new PantilProtocolVersion() { Version = Encoding.Default.GetString(versionBytes) };
                    }
                case 15:
                    if (data[2] == 1)
                    {
                        //angle response, big endian values in 0.01 degree
                        double heading = BitConverter.ToInt16(data.Skip(3).Take(2).Reverse().ToArray(), 0) / 100.0;
                        double roll = BitConverter.ToInt16(data.Skip(5).Take(2).Reverse().ToArray(), 0) / 100.0;
                        double pitch = BitConverter.ToInt16(data.Skip(7).Take(2).Reverse().ToArray(), 0) / 100.0;
                        double baseHeading = BitConverter.ToInt16(data.Skip(9).Take(2).Reverse().ToArray(), 0) / 100.0;
                        double baseRoll = BitConverter.ToInt16(data.Skip(11).Take(2).Reverse().ToArray(), 0) / 100.0;
                        double basePitch = BitConverter.ToInt16(data.Skip(13).Take(2).Reverse().ToArray(), 0) / 100.0;
                        return new PantilAngleInfo()
                        {
                            Heading = heading,
                            Pitch = pitch,
                            Roll = roll,
                            BaseHeading = baseHeading,
                            BasePitch = basePitch,
                            BaseRoll = baseRoll
                        };
                    }
                    if (data[2] == 2)
                    {
                        //camera version response
                        var versionBytes = data.Skip(3).ToArray();
                        return new PantilCameraVersion() { Version = Encoding.Default.GetString(versionBytes) };
                    }
                    break;
            }
            return null;
        }
    }
}
