/*
 * Packs and unpacks the left-front wheel feedback frame. Velocity is scaled by 1000 into a
 * little-endian signed 16-bit value in bytes 0–1. Pulse is a little-endian 32-bit integer in bytes
 * 2–5. The 4-bit heartbeat fills byte 6's high nibble, and ToBytes computes the XOR checksum into
 * byte 7 last. FromBytes does not read byte 7.
 */
using Norvilin.Robobase.Component.Driver.WellanixChassis.Utils;
using System;

namespace Norvilin.Robobase.Component.Driver.WellanixChassis.DataType
{
    /// <summary>
    /// 左前车轮反馈，周期：20ms；ID：415553263
    /// </summary>
    public struct LfWheelFb
    {
        public const uint CAN_ID = 415553263;

        /// <summary>
        /// 车轮速度 uint:mm/s
        /// </summary>
        public float Velocity;

        /// <summary>
        /// 脉冲
        /// </summary>
        public int Pulse;

        /// <summary>
        /// 心跳
        /// </summary>
        public byte Heartbeat;

        public byte[] ToBytes()
        {
            byte[] bytes = new byte[8];
            // The cast truncates toward zero, and the result must fit a short, so Velocity stays
            // within about ±32.767. Example: 1.5 gives 1500 = 0x05DC, stored as 0xDC then 0x05.
            short velocity = (short)(Velocity * 1000);
            bytes[0] = (byte)(velocity & 0xFF);
            bytes[1] = (byte)((velocity >> 8) & 0xFF);

            // Pulse is written low byte first. When decoding, the top byte shifts into bit 31, so
            // -1 (FF FF FF FF) round-trips as -1.
            bytes[2] = (byte)(Pulse & 0xFF);
            bytes[3] = (byte)((Pulse >> 8) & 0xFF);
            bytes[4] = (byte)((Pulse >> 16) & 0xFF);
            bytes[5] = (byte)((Pulse >> 24) & 0xFF);

            bytes[6] = (byte)((Heartbeat & 0x0F) << 4);

            bytes[7] = WellanixUtils.CalculateXorChecksum(bytes);

            return bytes;
        }

        public static LfWheelFb FromBytes(byte[] bytes)
        {
            LfWheelFb fb = new LfWheelFb();

            //速度
            short velocity = (short)((bytes[0] & 0xFF) | (bytes[1] << 8));
            // The short cast restores negatives: 0xDC and 0x05 give 1500 and so 1.5, while a high
            // byte of 0x80 or more yields a negative speed.
            fb.Velocity = velocity / 1000.0f;

            //脉冲
            fb.Pulse = (bytes[2] & 0xFF) | (bytes[3] << 8) | (bytes[4] << 16) | (bytes[5] << 24);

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
            if (obj is LfWheelFb)
            {
                var Fb = (LfWheelFb)obj;
                // Velocity matches within 0.001, one wire unit. Pulse and Heartbeat must match
                // exactly.
                return Math.Abs(Velocity - Fb.Velocity) < 0.001f && Pulse == Fb.Pulse && Heartbeat == Fb.Heartbeat;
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
            return Velocity.GetHashCode() ^ Pulse.GetHashCode() ^ Heartbeat.GetHashCode();
        }
        /// <summary>
        /// 反馈的字符串表示。
        /// </summary>
        public override string ToString()
        {
            return $"Velocity: {Velocity}, Pulse: {Pulse}, Heartbeat: {Heartbeat}";
        }
    }
}
