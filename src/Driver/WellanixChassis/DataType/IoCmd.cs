/*
 * Packs and unpacks the chassis I/O command as single-bit flags plus a 2-bit turn-lamp code. Byte
 * 0 carries LampCtrl in bit 0 and Unlock in bit 1. Byte 1 carries LowerBeamHeadlamp in bit 0,
 * TurnLamp in bits 2–3 and BrakingLamp in bit 4. The heartbeat's low 4 bits go in byte 6's high
 * nibble, and ToBytes writes the XOR checksum into byte 7 after everything else.
 */
using Norvilin.Robobase.Component.Driver.WellanixChassis.Utils;

namespace Norvilin.Robobase.Component.Driver.WellanixChassis.DataType
{
    /// <summary>
    /// 底盘I/O控制指令，周期：200ms；ID：415554287
    /// 上层发送给底盘，控制底盘的电源锁，灯的状态。
    /// </summary>
    public struct IoCmd
    {
        public const uint CAN_ID = 415554287;

        /// <summary>
        /// 灯光控制
        /// </summary>
        public bool LampCtrl;
        /// <summary>
        /// 上位解锁
        /// </summary>
        public bool Unlock;
        /// <summary>
        /// 下远光前大灯
        /// </summary>
        public bool LowerBeamHeadlamp;

        /// <summary>
        /// 转向灯：
        /// 0:无动作
        /// 1.左转向灯亮
        /// 2.右转向灯亮
        /// 3.双闪灯亮
        /// </summary>
        public byte TurnLamp;
        /// <summary>
        /// 刹车灯
        /// </summary>
        public bool BrakingLamp;

        public byte Heartbeat;

        /// <summary>
        /// 将开关量控制指令转换为CAN数据域（8个字节）。
        /// </summary>
        /// <returns>8个字节的CAN数据域。</returns>
        public byte[] ToBytes()
        {
            byte[] bytes = new byte[8];

            // Example: LampCtrl and Unlock both set give 0x03. Bytes 2–5 are never written and
            // stay zero.
            bytes[0] = (byte)((LampCtrl ? 1 : 0) | (Unlock ? 1 << 1 : 0));

            // TurnLamp is not masked, so only values 0–3 stay inside bits 2–3; a value of 4 shifts
            // to 0x10, which is the BrakingLamp bit. Example: the left lamp (1) together with the
            // brake lamp gives 0x04 | 0x10 = 0x14.
            bytes[1] = (byte)((LowerBeamHeadlamp ? 1 : 0) | TurnLamp << 2 | (BrakingLamp ? 1 << 4 : 0));

            bytes[6] = (byte)((Heartbeat & 0x0F) << 4);

            bytes[7] = WellanixUtils.CalculateXorChecksum(bytes);

            return bytes;
        }

        /// <summary>
        /// 将CAN数据域（8个字节）转换为开关量控制指令。
        /// </summary>
        /// <param name="bytes">8个字节的CAN数据域。</param>
        public static IoCmd FromBytes(byte[] bytes)
        {

            // Each flag is tested through its own mask. The 0x0C mask keeps TurnLamp within 0–3.
            // Byte 7 is not checked.
            return new IoCmd()
            {
                LampCtrl = (bytes[0] & 0x01) != 0,
                Unlock = (bytes[0] & 0x02) != 0,
                LowerBeamHeadlamp = (bytes[1] & 0x01) != 0,
                TurnLamp = (byte)((bytes[1] & 0x0C) >> 2),
                BrakingLamp = (bytes[1] & 0x10) != 0,
                Heartbeat = (byte)((bytes[6] & 0xF0) >> 4),
            };
        }

        public void SetHeartbeat(byte heartbeat)
        {
            // The full byte is stored, but ToBytes sends only its low 4 bits. As a struct, only
            // this variable changes.
            Heartbeat = heartbeat;
        }

        public override bool Equals(object obj)
        {
            if (obj is IoCmd)
            {
                var Cmd = (IoCmd)obj;
                return LampCtrl == Cmd.LampCtrl &&
                       Unlock == Cmd.Unlock &&
                       LowerBeamHeadlamp == Cmd.LowerBeamHeadlamp &&
                       TurnLamp == Cmd.TurnLamp &&
                       BrakingLamp == Cmd.BrakingLamp &&
                       Heartbeat == Cmd.Heartbeat;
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
            // The unchecked block lets the 17/23 multiply-and-add wrap on overflow instead of
            // throwing.
            unchecked
            {
                int result = 17;
                result = result * 23 + LampCtrl.GetHashCode();
                result = result * 23 + Unlock.GetHashCode();
                result = result * 23 + LowerBeamHeadlamp.GetHashCode();
                result = result * 23 + TurnLamp.GetHashCode();
                result = result * 23 + BrakingLamp.GetHashCode();
                result = result * 23 + Heartbeat.GetHashCode();
                return result;
            }
        }

        /// <summary>
        /// 控制指令的字符串表示。
        /// </summary>
        public override string ToString()
        {
            return $"LampCtrl: {LampCtrl}, Unlock: {Unlock}, LowerBeamHeadlamp: {LowerBeamHeadlamp}, TurnLamp: {TurnLamp}, BrakingLamp: {BrakingLamp}, Heartbeat: {Heartbeat}";
        }
    }
}
