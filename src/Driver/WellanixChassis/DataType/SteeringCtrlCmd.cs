/*
 * Packs and unpacks the chassis steering command. A 4-bit gear sits in byte 0. Velocity, scaled by
 * 1000, and Steering, scaled by 100, are signed 16-bit values laid nibble-aligned from byte 0's
 * high nibble to byte 4's low nibble. Byte 5 and byte 4's high nibble stay zero, and the 4-bit
 * heartbeat takes byte 6's high nibble. ToBytes writes the XOR checksum to byte 7 last, and
 * FromBytes reverses the layout without reading byte 7.
 */
using Norvilin.Robobase.Component.Driver.WellanixChassis.Utils;
using System;

namespace Norvilin.Robobase.Component.Driver.WellanixChassis.DataType
{
    /// <summary>
    /// 底盘转向控制指令，周期：200ms；ID：415552208
    /// 上层发送给底盘，控制底盘的运动。
    /// </summary>
    public struct SteeringCtrlCmd
    {
        /// <summary>
        /// 报文ID，底盘运动控制指令，周期：200ms
        /// </summary>
        public const uint CAN_ID = 415552208;

        /// <summary>
        /// 挡位控制
        /// </summary>
        public byte Gear;

        /// <summary>
        /// X轴线速度，-1-1, m/s
        /// </summary>
        public float Velocity;
        /// <summary>
        /// 转向
        /// </summary>
        public float Steering;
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
            byte[] bytes = new byte[8];

            // 挡位（Gear，4bits，索引：0x0[3:0]）
            bytes[0] = (byte)(Gear & 0x0F);

            // 速度（Velocity，16bits，索引：0x0[7:4] 0x1[7:0] 0x2[3:0]），单位0.001m/s
            short velocity = (short)(Velocity * 1000);
            // The scaled velocity must fit a short. Example: 0.8 m/s gives 800 = 0x0320, so with
            // Gear 1 byte 0 is 0x01, byte 1 is 0x32 and byte 2's low nibble is 0.
            bytes[0] |= (byte)((velocity & 0x0F) << 4);
            bytes[1] = (byte)((velocity >> 4) & 0xFF);

            // 转向（Steering，16bits，索引：0x2[7:4] 0x3[7:0] 0x4[3:0]），单位0.01
            short steering = (short)(Steering * 100);
            // Byte 2 is shared between the top of velocity and the bottom of steering. Masking
            // with 0x0F first keeps sign bits from a negative velocity out of the steering half.
            bytes[2] = (byte)(((velocity >> 12) & 0x0F) | ((steering & 0x0F) << 4));
            bytes[3] = (byte)((steering >> 4) & 0xFF);
            // Only byte 4's low nibble is used, so its high nibble and all of byte 5 stay zero.
            bytes[4] = (byte)((steering >> 12) & 0x0F);

            // 心跳（Heartbeat，4bits，索引：0x6[7:4]）
            bytes[6] = (byte)((Heartbeat & 0x0F) << 4);

            // The XOR runs over the finished bytes 0–6, so it must come after every field write.
            bytes[7] = WellanixUtils.CalculateXorChecksum(bytes);

            return bytes;
        }

        /// <summary>
        /// 将CAN数据域（8个字节）转换为控制指令。
        /// </summary>
        /// <param name="bytes">8个字节的CAN数据域。</param>
        public static SteeringCtrlCmd FromBytes(byte[] bytes)
        {
            // Only bytes 0–6 are read, so the array needs at least 7 elements. The checksum is not
            // checked here.
            SteeringCtrlCmd cmd = new SteeringCtrlCmd();

            // 挡位（Gear，4bits，索引：0x0[3:0]）
            cmd.Gear = (byte)(bytes[0] & 0x0F);

            // 速度（Velocity，16bits，索引：0x0[7:4] 0x1[7:0] 0x2[3:0]）
            short velocity = (short)(((bytes[0] & 0xF0) >> 4) | (bytes[1] << 4) | ((bytes[2] & 0x0F) << 12));
            // The short cast restores the sign: the three parts of 0xFC18 give -1000, so Velocity
            // is -1.0.
            cmd.Velocity = velocity / 1000f;

            // 转向（Steering，16bits，索引：0x2[7:4] 0x3[7:0] 0x4[3:0]）
            short steering = (short)(((bytes[2] & 0xF0) >> 4) | (bytes[3] << 4) | ((bytes[4] & 0x0F) << 12));
            cmd.Steering = steering / 100f;

            // 心跳（Heartbeat，4bits，索引：0x6[7:4]）
            cmd.Heartbeat = (byte)((bytes[6] & 0xF0) >> 4);

            return cmd;
        }

        /// <summary>
        /// 设置控制指令的心跳值。
        /// </summary>
        /// <param name="heartbeat">控制指令的心跳值</param>
        public void SetHeartbeat(byte heartbeat)
        {
            // Only the low 4 bits are sent by ToBytes. As a struct, only this variable changes.
            Heartbeat = heartbeat;
        }

        /// <summary>
        /// 判断两个控制指令的相等性。
        /// </summary>
        /// <param name="obj">另一个控制指令</param>
        /// <returns>如果相等，返回true；如果不相等，返回false</returns>
        public override bool Equals(object obj)
        {
            if (obj is SteeringCtrlCmd)
            {
                var cmd = (SteeringCtrlCmd)obj;
                // Velocity and Steering match within their wire units of 0.001 and 0.01. Gear and
                // Heartbeat must match exactly.
                return Gear == cmd.Gear &&
                    Math.Abs(Velocity - cmd.Velocity) < 0.001f &&
                    Math.Abs(Steering - cmd.Steering) < 0.01f &&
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
                result = result * 23 + Velocity.GetHashCode();
                result = result * 23 + Steering.GetHashCode();
                result = result * 23 + Heartbeat.GetHashCode();
                return result;
            }
        }

        /// <summary>
        /// 控制指令的字符串表示。
        /// </summary>
        public override string ToString()
        {
            return $"Gear: {Gear}, Velocity: {Velocity}, Steering: {Steering}, Heartbeat: {Heartbeat}";
        }
    }
}
