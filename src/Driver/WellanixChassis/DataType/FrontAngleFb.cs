/*
 * Packs and unpacks the front steering-angle feedback frame. Left and Right are scaled by 100 and
 * stored as little-endian signed 16-bit values in bytes 0–1 and 2–3, and bytes 4–5 stay zero. The
 * 4-bit heartbeat sits in byte 6's high nibble. ToBytes writes the XOR checksum into byte 7 last,
 * and FromBytes does not read byte 7.
 */
using Norvilin.Robobase.Component.Driver.WellanixChassis.Utils;
using System;

namespace Norvilin.Robobase.Component.Driver.WellanixChassis.DataType
{
    /// <summary>
    /// 前舵角反馈，周期：20ms；ID：415554799
    /// </summary>
    public struct FrontAngleFb
    {
        public const uint CAN_ID = 415554799;

        /// <summary>
        /// 前左转向角度 uint:0.01°
        /// </summary>
        public float Left;
        /// <summary>
        /// 前右转向角度 uint:0.01°
        /// </summary>
        public float Right;

        /// <summary>
        /// 心跳
        /// </summary>
        public byte Heartbeat;

        public byte[] ToBytes()
        {
            byte[] bytes = new byte[8];
            // Scaling truncates toward zero, and the result must fit a short, so angles stay
            // within about ±327.67. Example: 15.5 gives 1550 = 0x060E, stored as 0x0E then 0x06.
            short left = (short)(Left * 100);
            short right = (short)(Right * 100);
            bytes[0] = (byte)(left & 0xFF);
            bytes[1] = (byte)((left >> 8) & 0xFF);

            bytes[2] = (byte)(right & 0xFF);
            bytes[3] = (byte)((right >> 8) & 0xFF);

            bytes[6] = (byte)((Heartbeat & 0x0F) << 4);

            bytes[7] = WellanixUtils.CalculateXorChecksum(bytes);

            return bytes;
        }

        public static FrontAngleFb FromBytes(byte[] bytes)
        {
            FrontAngleFb fb = new FrontAngleFb();

            // The low byte comes first, and the short cast restores the sign. Bytes 0x38 and 0xFF
            // give 0xFF38 = -200, so Left becomes -2.0.
            short left = (short)((bytes[0] & 0xFF) | (bytes[1] << 8));
            fb.Left = left / 100.0f;

            short right = (short)((bytes[2] & 0xFF) | (bytes[3] << 8));
            fb.Right = right / 100.0f;

            //心跳
            fb.Heartbeat = (byte)((bytes[6] & 0xF0) >> 4);

            return fb;
        }

        /// <summary>
        /// 设置反馈的心跳值。
        /// </summary>
        /// <param name="heartbeat">反馈的心跳值</param>
        public void SetHeartbeat(byte heartbeat)
        {
            Heartbeat = heartbeat;
        }

        /// <summary>
        /// 判断两个反馈的相等性。
        /// </summary>
        /// <param name="obj">另一个反馈</param>
        /// <returns>如果相等，返回true；如果不相等，返回false</returns>
        public override bool Equals(object obj)
        {
            if (obj is FrontAngleFb)
            {
                var Fb = (FrontAngleFb)obj;
                // Angles match within 0.01, which is the wire resolution. The heartbeat must match
                // exactly.
                return Math.Abs(Left - Fb.Left) < 0.01f && Math.Abs(Right - Fb.Right) < 0.01f && Heartbeat == Fb.Heartbeat;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// 复写GetHashCode用于定位该类对象
        /// </summary>
        public override int GetHashCode()
        {
            return Left.GetHashCode() ^ Right.GetHashCode() ^ Heartbeat.GetHashCode();
        }

        /// <summary>
        /// 反馈的字符串表示。
        /// </summary>
        public override string ToString()
        {
            return $"Left: {Left}, Right: {Right}, Heartbeat: {Heartbeat}";
        }
    }
}
