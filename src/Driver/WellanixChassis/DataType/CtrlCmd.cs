/*
 * Packs and unpacks the chassis motion command as an 8-byte CAN payload. Gear and the heartbeat
 * take 4 bits each. XLinear, ZAngular and YLinear are scaled by 1000, 100 and 1000 into signed
 * 16-bit values, and each one is laid nibble-aligned across three bytes. ToBytes fills bytes 0–6
 * and then puts the XOR checksum from WellanixUtils in byte 7. FromBytes reverses the packing and
 * never reads byte 7.
 */
using Norvilin.Robobase.Component.Driver.WellanixChassis.Utils;
using System;

namespace Norvilin.Robobase.Component.Driver.WellanixChassis.DataType
{
    /// <summary>
    /// 底盘运动控制指令，周期：200ms；ID：415551952
    /// 上层发送给底盘，控制底盘的运动。
    /// </summary>
    public struct CtrlCmd
    {
        /// <summary>
        /// 报文ID，底盘运动控制指令，周期：200ms
        /// </summary>
        public const uint CAN_ID = 415551952;

        /// <summary>
        /// 挡位控制
        /// </summary>
        public byte Gear;

        /// <summary>
        /// X轴线速度，-5-5, m/s
        /// </summary>
        public float XLinear;
        /// <summary>
        /// Z轴角速度，°/s
        /// </summary>
        public float ZAngular;
        /// <summary>
        /// Y轴线速度，保留
        /// </summary>
        public float YLinear;
        /// <summary>
        /// 心跳，控制端发送心跳，底盘反馈心跳
        /// </summary>
        public byte Heartbeat;

        /// <summary>
        /// 将控制指令转换为CAN数据域（8个字节）。
        /// </summary>
        /// <returns>8个字节的CAN数据域。</returns>
        public byte[] ToBytes()
        {
            // The array starts all zero, so any bit not written below stays 0. Byte 7 is still 0
            // when the checksum is taken.
            byte[] bytes = new byte[8];

            // 挡位（Gear，4bits，索引：0x0[3:0]）
            bytes[0] = (byte)(Gear & 0x0F);

            // X轴线速度（XLinear，16bits，索引：0x0[7:4] 0x1[7:0] 0x2[3:0]），单位0.001m/s
            short xLinear = (short)(XLinear * 1000);
            // The cast truncates toward zero, and the result must fit a short, so XLinear stays
            // within about ±32.767. Example: 0.5 gives 500 = 0x01F4. With Gear 6, byte 0 becomes
            // 0x46, byte 1 becomes 0x1F and the low nibble of byte 2 is 0.
            bytes[0] |= (byte)((xLinear & 0x0F) << 4);
            bytes[1] = (byte)((xLinear >> 4) & 0xFF);

            // Z轴角速度（ZAngular，16bits，索引：0x2[7:4] 0x3[7:0] 0x4[3:0]），单位0.01°/s
            short zAngular = (short)(ZAngular * 100);
            // Byte 2 is shared: its low nibble holds the top 4 bits of xLinear and its high nibble
            // the bottom 4 bits of zAngular. << binds tighter than |, so only the zAngular part is
            // shifted. Example: 30 °/s gives 3000 = 0x0BB8, so byte 2's high nibble is 8 and byte
            // 3 is 0xBB.
            bytes[2] = (byte)(((xLinear >> 12) & 0x0F) | (zAngular & 0x0F) << 4);
            bytes[3] = (byte)((zAngular >> 4) & 0xFF);

            // Y轴线速度（YLinear，16bits，索引：0x4[7:4] 0x5[7:0] 0x6[3:0]），单位0.001m/s
            short yLinear = (short)(YLinear * 1000);
            bytes[4] = (byte)(((zAngular >> 12) & 0x0F) | ((yLinear & 0x0F) << 4));
            bytes[5] = (byte)((yLinear >> 4) & 0xFF);
            bytes[6] = (byte)((yLinear >> 12) & 0x0F);

            // 心跳（Heartbeat，4bits，索引：0x6[7:4]）
            bytes[6] |= (byte)((Heartbeat & 0x0F) << 4);

            // This must run after every data byte is set. It XORs bytes 0–6 only.
            bytes[7] = WellanixUtils.CalculateXorChecksum(bytes);

            return bytes;
        }

        /// <summary>
        /// 将CAN数据域（8个字节）转换为控制指令。
        /// </summary>
        /// <param name="bytes">8个字节的CAN数据域。</param>
        public static CtrlCmd FromBytes(byte[] bytes)
        {
            CtrlCmd cmd = new CtrlCmd();

            // 挡位（Gear）
            cmd.Gear = (byte)(bytes[0] & 0x0F);

            // X轴线速度（XLinear）
            short xLinear = (short)(((bytes[0] & 0xF0) >> 4) | (bytes[1] << 4) | ((bytes[2] & 0x0F) << 12));
            // The int holds the raw 16-bit pattern, and the short cast restores its sign. Nibble
            // F, then 0xFF, then nibble F give 0xFFFF, which reads as -1 and so -0.001 m/s.
            cmd.XLinear = xLinear / 1000f;

            // Z轴角速度（zAngular）
            short zAngular = (short)(((bytes[2] & 0xF0) >> 4) | (bytes[3] << 4) | ((bytes[4] & 0x0F) << 12));
            cmd.ZAngular = zAngular / 100f;

            // Y轴线速度（YLinear）
            short yLinear = (short)(((bytes[4] & 0xF0) >> 4) | (bytes[5] << 4) | ((bytes[6] & 0x0F) << 12));
            cmd.YLinear = yLinear / 1000f;

            // 心跳（Heartbeat）
            cmd.Heartbeat = (byte)((bytes[6] & 0xF0) >> 4);

            return cmd;
        }

        /// <summary>
        /// 设置控制指令的心跳值。
        /// </summary>
        /// <param name="heartbeat">控制指令的心跳值</param>
        public void SetHeartbeat(byte heartbeat)
        {
            // Only the low 4 bits reach the wire, so 17 is sent as 1. Because this is a struct,
            // only the variable it is called on changes.
            Heartbeat = heartbeat;
        }

        /// <summary>
        /// 判断两个控制指令的相等性。
        /// </summary>
        /// <param name="obj">另一个控制指令</param>
        /// <returns>如果相等，返回true；如果不相等，返回false</returns>
        public override bool Equals(object obj)
        {
            if (obj is CtrlCmd)
            {
                var cmd = (CtrlCmd)obj;
                // The float tolerances equal one wire unit, so the truncation in ToBytes alone
                // does not make a decoded copy unequal.
                return Gear == cmd.Gear &&
                    Math.Abs(XLinear - cmd.XLinear) < 0.001f &&
                    Math.Abs(ZAngular - cmd.ZAngular) < 0.01f &&
                    Math.Abs(YLinear - cmd.YLinear) < 0.001f &&
                    Heartbeat == cmd.Heartbeat;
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
            unchecked
            {
                int result = 17;
                result = result * 23 + Gear.GetHashCode();
                result = result * 23 + XLinear.GetHashCode();
                result = result * 23 + ZAngular.GetHashCode();
                result = result * 23 + YLinear.GetHashCode();
                result = result * 23 + Heartbeat.GetHashCode();
                return result;
            }
        }

        /// <summary>
        /// 控制指令的字符串表示。
        /// </summary>
        public override string ToString()
        {
            return $"Gear: {Gear}, XLinear: {XLinear}, ZAngular: {ZAngular}, YLinear: {YLinear}, Heartbeat: {Heartbeat}";
        }
    }
}
