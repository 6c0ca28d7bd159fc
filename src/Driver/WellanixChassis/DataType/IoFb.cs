/*
 * Packs and unpacks the chassis I/O feedback frame. Bytes 0 and 1 hold the same lamp and unlock
 * bits as the I/O command, and EStop, JoypadCtrl, ChargeState and HandCharge take bits 0–3 of byte
 * 5. The heartbeat's low 4 bits fill byte 6's high nibble. ToBytes sets byte 7 to the XOR of bytes
 * 0–6 once all other bytes are filled. FromBytes reads only bytes 0, 1, 5 and 6.
 */
using Norvilin.Robobase.Component.Driver.WellanixChassis.Utils;

namespace Norvilin.Robobase.Component.Driver.WellanixChassis.DataType
{
    /// <summary>
    /// 底盘I/O反馈指令，周期：200ms；ID：415554287
    /// 底盘发送给上层
    /// </summary>
    public struct IoFb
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
        /// <summary>
        /// 急停 
        /// </summary>
        public bool EStop;

        /// <summary>
        /// 手柄控制
        /// </summary>
        public bool JoypadCtrl;
        /// <summary>
        /// 充电
        /// </summary>
        public bool ChargeState;
        /// <summary>
        /// 充电枪充电
        /// </summary>
        public bool HandCharge;

        public byte Heartbeat;
        /// <summary>
        /// 将开关量控制指令转换为CAN数据域（8个字节）。
        /// </summary>
        /// <returns>8个字节的CAN数据域。</returns>
        public byte[] ToBytes()
        {
            byte[] bytes = new byte[8];

            bytes[0] = (byte)((LampCtrl ? 1 : 0) | (Unlock ? 1 << 1 : 0));

            // TurnLamp is shifted without a mask, so only values 0–3 keep it out of bit 4, the
            // BrakingLamp bit. Example: the right lamp (2) alone gives 0x08.
            bytes[1] = (byte)((LowerBeamHeadlamp ? 1 : 0) | TurnLamp << 2 | (BrakingLamp ? 1 << 4 : 0));

            // Example: EStop and ChargeState set give 0x01 | 0x04 = 0x05. Bits 4–7 of byte 5 stay
            // zero.
            bytes[5] = (byte)((EStop ? 1 : 0) | (JoypadCtrl ? 1 << 1 : 0) | (ChargeState ? 1 << 2 : 0) | (HandCharge ? 1 << 3 : 0));

            bytes[6] = (byte)((Heartbeat & 0x0F) << 4);

            // This must follow every field write, because it XORs the finished bytes 0–6.
            bytes[7] = WellanixUtils.CalculateXorChecksum(bytes);

            return bytes;
        }

        /// <summary>
        /// 将CAN数据域（8个字节）转换为开关量控制指令。
        /// </summary>
        /// <param name="bytes">8个字节的CAN数据域。</param>
        public static IoFb FromBytes(byte[] bytes)
        {

            // No checksum or length check is made, so the array must hold at least 7 bytes. The
            // 0x0C mask keeps TurnLamp within 0–3.
            return new IoFb()
            {
                LampCtrl = (bytes[0] & 0x01) != 0,
                Unlock = (bytes[0] & 0x02) != 0,
                LowerBeamHeadlamp = (bytes[1] & 0x01) != 0,
                TurnLamp = (byte)((bytes[1] & 0x0C) >> 2),
                BrakingLamp = (bytes[1] & 0x10) != 0,
                EStop = (bytes[5] & 0x01) != 0,
                JoypadCtrl = (bytes[5] & 0x02) != 0,
                ChargeState = (bytes[5] & 0x04) != 0,
                HandCharge = (bytes[5] & 0x08) != 0,
                Heartbeat = (byte)((bytes[6] & 0xF0) >> 4),
            };
        }

        public void SetHeartbeat(byte heartbeat)
        {
            // The whole byte is stored, but only its low 4 bits survive ToBytes. As a struct, only
            // this variable changes.
            Heartbeat = heartbeat;
        }

        public override bool Equals(object obj)
        {
            if (obj is IoFb)
            {
                var Fb = (IoFb)obj;
                // All ten fields must match exactly, since none are floats that would need a
                // tolerance.
                return LampCtrl == Fb.LampCtrl &&
                       Unlock == Fb.Unlock &&
                       LowerBeamHeadlamp == Fb.LowerBeamHeadlamp &&
                       TurnLamp == Fb.TurnLamp &&
                       BrakingLamp == Fb.BrakingLamp &&
                       EStop == Fb.EStop &&
                       JoypadCtrl == Fb.JoypadCtrl &&
                       ChargeState == Fb.ChargeState &&
                       HandCharge == Fb.HandCharge &&
                       Heartbeat == Fb.Heartbeat;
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
            // The field hashes are combined with XOR, which does not depend on field order.
            return LampCtrl.GetHashCode() ^ Unlock.GetHashCode() ^ LowerBeamHeadlamp.GetHashCode() ^
                   TurnLamp.GetHashCode() ^ BrakingLamp.GetHashCode() ^ EStop.GetHashCode() ^
                   JoypadCtrl.GetHashCode() ^ ChargeState.GetHashCode() ^ HandCharge.GetHashCode() ^
                   Heartbeat.GetHashCode();
        }

        /// <summary>
        /// 控制指令的字符串表示。
        /// </summary>
        public override string ToString()
        {
            return $"LampCtrl: {LampCtrl}, Unlock: {Unlock}, LowerBeamHeadlamp: {LowerBeamHeadlamp}, TurnLamp: {TurnLamp}, BrakingLamp: {BrakingLamp}, EStop: {EStop}, JoypadCtrl: {JoypadCtrl}, ChargeState: {ChargeState}, HandCharge: {HandCharge}, Heartbeat: {Heartbeat}";
        }
    }
}
