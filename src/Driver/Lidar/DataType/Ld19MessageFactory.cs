/*
 * Ld19Message holds one decoded LD19 packet, with angles in radians, a capture time and twelve raw
 * points giving distance in metres and intensity. Ld19MessageUtils.Decode reads a packet payload
 * at fixed byte offsets into that form. It turns device angles into robobase angles through
 * LdAngleNormalize. Encode writes the same layout back through LdAngleDenormalize, so a round trip
 * needs the same rotation and flip on both sides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Norvilin.Robobase.Component.Communication.ByteStream;
using Norvilin.Robobase.Component.Communication.ByteStream.Tools;
using Norvilin.Robobase.Component.Coordinate.DataType;
using Norvilin.Robobase.Geometry;

namespace Norvilin.Robobase.Component.Driver.Lidar.DataType
{
    [Serializable]
    public class Ld19Message
    {
        private const double Epsilon = 0.0001;
        private const double RadianToDegree = 57.29577951308232;

        public double Angular;
        public double StartAngle;
        public double EndAngle;
        public uint CaptureTimeMs;
        public LdPoint[] LdPointsRaw;

        /// <summary>
        /// Point idx gets ratio idx/11, so point 0 sits at StartAngle, point 11 at EndAngle and
        /// point 5 at 5/11 ≈ 0.455 of the way, interpolated by DirectionSlerp; the divisor matches
        /// the twelve points Decode produces.
        /// </summary>
        public PolarPoint[] GetPolarPoints()
        {
            return LdPointsRaw.Select((p, idx) =>
                                      {
                                          var ratio = idx / 11.0;
                                          var rad = MathExtend.DirectionSlerp(StartAngle, EndAngle, ratio);
                                          return new PolarPoint(p.distance, rad);
                                      }).ToArray();
        }

        /// <summary>
        /// Angles match within Epsilon, capture time must match exactly and points must match in
        /// order via SequenceEqual; an object of any other runtime type, a subclass included, is
        /// unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            var other = (Ld19Message)obj;
            return MathExtend.NearlyEqual(Angular, other.Angular, Epsilon)
                   && MathExtend.NearlyEqual(StartAngle, other.StartAngle, Epsilon)
                   && MathExtend.NearlyEqual(EndAngle, other.EndAngle, Epsilon)
                   && CaptureTimeMs == other.CaptureTimeMs
                   && LdPointsRaw.SequenceEqual(other.LdPointsRaw);
        }

        /// <summary>
        /// Starts at 17 and folds in each field as hash * 23 + field, then every point in array
        /// order; overflow wraps in the default unchecked context.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = 17;
            hash = hash * 23 + Angular.GetHashCode();
            hash = hash * 23 + StartAngle.GetHashCode();
            hash = hash * 23 + EndAngle.GetHashCode();
            hash = hash * 23 + CaptureTimeMs.GetHashCode();
            foreach (var point in LdPointsRaw)
            {
                hash = hash * 23 + point.GetHashCode();
            }

            return hash;
        }

        public override string ToString()
        {
            var builder = new System.Text.StringBuilder();
            builder.AppendLine($"Angular: {Angular}");
            builder.AppendLine($"StartAngle: {StartAngle * RadianToDegree}");
            builder.AppendLine($"EndAngle: {EndAngle * RadianToDegree}");
            builder.AppendLine($"CaptureTimeMs: {CaptureTimeMs}");
            builder.AppendLine("LdPointsRaw:");
            foreach (var point in LdPointsRaw)
            {
                builder.AppendLine($"   {point}");
            }

            return builder.ToString();
        }
    }

    public static class Ld19MessageUtils
    {
        private const int FrameHead = 84;
        private const int MessageLengthInBytes = 48;
        private const int PointCount = 12;
        /// <summary>
        /// Point i has its distance at 4 + 3i and its intensity at 6 + 3i, so twelve points fill
        /// offsets 4 to 39, followed by the end angle at 40 and the capture time at 42.
        /// </summary>
        private const int RawPointStart = 4;
        private const int RawPointStep = 3;
        private const int RawIntStart = 6;
        private const int RawIntStep = 3;
        private const int EndAngleStart = 40;
        private const int CaptureTimeStart = 42;
        private const double M2Mm = 1000.0;
        private const uint MaxCaptureTimeMs = 30000;
        private const double DegreeToRadian = 0.017453292519943295;
        private const double RadianToDegree = 57.29577951308232;

        /// <summary>
        /// Stream framing: frames start with FrameHead, carry a one-byte length field that is not
        /// the total length, are at most MessageLengthInBytes long and have a one-byte CRC starting
        /// at index 0.
        /// </summary>
        public static readonly ByteStreamRule Rule = new ByteStreamRule
                                                     {
                                                         Head = FrameHead,
                                                         LengthFieldSize = 1,
                                                         MaxLength = MessageLengthInBytes,
                                                         IsTotalLength = false,
                                                         CrcStartIndex = 0,
                                                         CrcFieldSize = 1
                                                     };
        public static readonly Crc8TableLdValidator CrcValidator = new Crc8TableLdValidator();

        /// <summary>
        /// Data must start at the first (speed) field and hold at least 44 bytes in the layout
        /// above; a shorter array makes BitConverter throw.
        /// </summary>
        public static Ld19Message Decode(byte[] data, double rotation, bool flip)
        {
            var message = new Ld19Message();
            message.Angular = BitConverter.ToUInt16(data, 0) * DegreeToRadian;
            // 因为激光推导出来的角为顺时针角，而robobase使用的是逆时针角，并且要求为ENU右手坐标系
            message.StartAngle = LdAngleNormalize(BitConverter.ToUInt16(data, 2), rotation, flip);
            message.LdPointsRaw = new LdPoint[PointCount];
            for (int i = 0; i < PointCount; i++)
            {
                message.LdPointsRaw[i] = new LdPoint
                                         {
                                             distance = BitConverter.ToUInt16(data, RawPointStart + i * RawPointStep) / M2Mm,
                                             intensity = data[RawIntStart + i * RawIntStep]
                                         };
            }

            message.EndAngle = LdAngleNormalize(BitConverter.ToUInt16(data, EndAngleStart), rotation, flip);
            message.CaptureTimeMs = BitConverter.ToUInt16(data, CaptureTimeStart);

            return message;
        }

        public static byte[] Encode(Ld19Message message, double rotation, bool flip)
        {
            var result = new List<byte>();
            // Convert.ToUInt16 rounds and throws OverflowException for values outside 0..65535,
            // e.g. a negative Angular.
            result.AddRange(BitConverter.GetBytes(Convert.ToUInt16(message.Angular * RadianToDegree)));
            result.AddRange(BitConverter.GetBytes(Convert.ToUInt16(LdAngleDenormalize(message.StartAngle, rotation, flip))));
            foreach (var point in message.LdPointsRaw)
            {
                // Each point takes two distance bytes and one intensity byte, so twelve points
                // give a 44-byte result in all.
                result.AddRange(BitConverter.GetBytes((short)(point.distance * M2Mm)));
                result.Add((byte)point.intensity);
            }

            result.AddRange(BitConverter.GetBytes(Convert.ToUInt16(LdAngleDenormalize(message.EndAngle, rotation, flip))));
            // Capture time wraps at 30000, e.g. 30001 is written as 1.
            result.AddRange(BitConverter.GetBytes((short)(message.CaptureTimeMs % MaxCaptureTimeMs)));

            return result.ToArray();
        }

        /// <summary>
        /// Raw angle is in hundredths of a degree, e.g. 9000 with rotation 0 and no flip gives 90°,
        /// then π/2, then -π/2 after negation and wrapping.
        /// </summary>
        public static double LdAngleNormalize(ushort degree, double rotation, bool flip)
        {
            var angle = degree * 0.01 * DegreeToRadian + rotation;
            return MathExtend.MapToNegativePiToPi(flip ? angle : -angle);
        }

        public static ushort LdAngleDenormalize(double rad, double rotation, bool flip)
        {
            // With rad −π/2, rotation 0 and no flip, NormalizeAngle receives π/2, which yields
            // 9000 when left unchanged; a scaled result below 0 or above 65535 makes
            // Convert.ToUInt16 throw.
            return Convert.ToUInt16(MathExtend.NormalizeAngle((flip ? rad : -rad) - rotation) * RadianToDegree * 100);
        }
    }
}
