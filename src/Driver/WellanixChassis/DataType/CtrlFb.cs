/*
 * Packs and unpacks the chassis motion feedback frame, using the same bit layout as the motion
 * command. A 4-bit gear sits in byte 0. Three signed 16-bit fields, scaled by 1000, 100 and 1000,
 * run nibble-aligned from byte 0's high nibble to byte 6's low nibble. The 4-bit heartbeat takes
 * byte 6's high nibble, and ToBytes writes the XOR checksum to byte 7 last. FromBytes ignores byte
 * 7.
 */
using Norvilin.Robobase.Component.Driver.WellanixChassis.Utils;
using System;

namespace Norvilin.Robobase.Component.Driver.WellanixChassis.DataType
{
    /// <summary>
    /// 底盘运动反馈指令，周期：200ms；ID：415551983
    /// 底盘发送给上层，反馈底盘的运动。
    /// </summary>
    public struct CtrlFb
    {
        /// <summary>
        /// 报文ID，底盘运动反馈指令，周期：200ms
        /// </summary>
        public const uint CAN_ID = 415551983;

        /// <summary>
        /// 挡位反馈
        /// </summary>
        public byte Gear;

        /// <summary>
        /// X轴线速度反馈，-5-5, m/s
        /// </summary>
        public float XLinear;
        /// <summary>
        /// Z轴角速度反馈，°/s
        /// </summary>
        public float ZAngular;
        /// <summary>
        /// Y轴线速度反馈，保留
        /// </summary>
        public float YLinear;
        /// <summary>
        /// 心跳，底盘反馈心跳
        /// </summary>
        public byte Heartbeat;

        /// <summary>
        /// 将控制指令转换为CAN数据域（8个字节）。
        /// </summary>
        /// <returns>8个字节的CAN数据域。</returns>
        public byte[] ToBytes()
        {
            byte[] bytes = new byte[8];

            // 挡位反馈（Gear，4bits，索引：0x0[3:0]）
            bytes[0] = (byte)(Gear & 0x0F);

            // X轴线速度反馈（XLinear，16bits，索引：0x0[7:4] 0x1[7:0] 0x2[3:0]），单位0.001m/s
            short xLinear = (short)(XLinear * 1000);
            // Negative speeds are stored in two's complement. Example: -0.25 m/s gives -250 =
            // 0xFF06, so byte 0's high nibble is 6, byte 1 is 0xF0 and byte 2's low nibble is F.
            bytes[0] |= (byte)((xLinear & 0x0F) << 4);
            bytes[1] = (byte)((xLinear >> 4) & 0xFF);

            // Z轴角速度反馈（ZAngular，16bits，索引：0x2[7:4] 0x3[7:0] 0x4[3:0]），单位0.01°/s
            short zAngular = (short)(ZAngular * 100);
            // The 0x0F masks strip the sign bits that >> shifts in for negative values, so each
            // nibble stays in its own half of the byte.
            bytes[2] = (byte)(((xLinear >> 12) & 0x0F) | (zAngular & 0x0F) << 4);
            bytes[3] = (byte)((zAngular >> 4) & 0xFF);

            // Y轴线速度反馈（YLinear，16bits，索引：0x4[7:4] 0x5[7:0] 0x6[3:0]），单位0.001m/s
            short yLinear = (short)(YLinear * 1000);
            bytes[4] = (byte)(((zAngular >> 12) & 0x0F) | ((yLinear & 0x0F) << 4));
            bytes[5] = (byte)((yLinear >> 4) & 0xFF);
            // Byte 6's low nibble takes the top nibble of yLinear. The heartbeat is ORed into the
            // high nibble next, so this plain assignment has to come first.
            bytes[6] = (byte)((yLinear >> 12) & 0x0F);

            // 心跳（Heartbeat，4bits，索引：0x6[7:4]）
            bytes[6] |= (byte)((Heartbeat & 0x0F) << 4);

            // The checksum covers bytes 0–6, so it must follow all field writes.
            bytes[7] = WellanixUtils.CalculateXorChecksum(bytes);

            return bytes;
        }

        /// <summary>
        /// 将CAN数据域（8个字节）转换为控制指令。
        /// </summary>
        /// <param name="bytes">8个字节的CAN数据域。</param>
        public static CtrlFb FromBytes(byte[] bytes)
        {
            // Only bytes 0–6 are read, so the array needs at least 7 elements and a bad checksum
            // goes unnoticed here. WellanixUtils.ValidateChecksum makes that check.
            CtrlFb cmd = new CtrlFb();

            // 挡位（Gear）
            cmd.Gear = (byte)(bytes[0] & 0x0F);

            // X轴线速度（XLinear）
            short xLinear = (short)(((bytes[0] & 0xF0) >> 4) | (bytes[1] << 4) | ((bytes[2] & 0x0F) << 12));
            cmd.XLinear = xLinear / 1000f;

            // Z轴角速度（zAngular）
            short zAngular = (short)(((bytes[2] & 0xF0) >> 4) | (bytes[3] << 4) | ((bytes[4] & 0x0F) << 12));
            // The angular speed is rebuilt the same way: the three parts of 0x0BB8 give 3000,
            // which becomes 30 °/s. Any pattern above 0x7FFF comes out negative through the short
            // cast.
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
            Heartbeat = heartbeat;
        }

        /// <summary>
        /// 判断两个控制指令的相等性。
        /// </summary>
        /// <param name="obj">另一个控制指令</param>
        /// <returns>如果相等，返回true；如果不相等，返回false</returns>
        public override bool Equals(object obj)
        {
            if (obj is CtrlFb)
            {
                var cmd = (CtrlFb)obj;
                // The float fields match within one wire unit, while Gear and Heartbeat must match
                // exactly.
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
            // The field hashes are XORed, so the result does not depend on field order.
            return Gear.GetHashCode() ^ XLinear.GetHashCode() ^ ZAngular.GetHashCode() ^ YLinear.GetHashCode() ^ Heartbeat.GetHashCode();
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
