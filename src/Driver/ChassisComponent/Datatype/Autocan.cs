/*
 * Holds the byte constants of the Autocan frame protocol: the header, data and checksum sizes, the
 * checksum index range, a start byte, frequency, state and emergency bytes, and type and command
 * codes for Ecu, AckermanVcu, DifferenceVcu and Tcu. The same command values recur across units;
 * 0x01, for example, appears in all four. A code alone therefore does not name its unit.
 */
namespace Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype
{
    public static class Autocan
    {
        //帧头至少5个字节 最多8个字节
        public const int HeadLength = 5;

        /// <summary>
        /// CrcDataEndIdx (13) equals HeadLength + DataLength (5 + 8), and CrcReqEndIdx (5) equals
        /// HeadLength. Resizing either length means updating those indices too.
        /// </summary>
        public const int DataLength = 8;

        public const int CrcLength = 1;

        //参与校验范围 不包括帧头
        public const int CrcStartIdx = 1;

        //请求消息参与校验范围
        public const int CrcReqEndIdx = 5;

        //数据帧参与校验范围
        public const int CrcDataEndIdx = 13;

        public const byte StartFmx = 0xfe;

        //频次
        public const byte EveryType = 0x3f;
        public const byte EveryIndex = 0x0f;
        public const byte State = 0x80;

        //突然停止消息为最高优先级
        public const byte Emerge = 0xff;
        

        /// <summary>
        /// Ecu and Tcu share one layout: target at 0x01, current value at 0x11, and the two
        /// timeouts at 0x21 and 0x22.
        /// </summary>
        public static class Ecu
        {
            public const byte Type = 0x11;

            public const byte CurrentSpeed = 0x11;

            public const byte TargetSpeed = 0x01;

            public const byte TargetTimeout = 0x21;

            public const byte CurrentTimeout = 0x22;

            //电机编号
            public class Node
            {
                /// <summary>
                /// Left is 0x01 and Right is 0x00. Node is a non-static class, unlike its siblings,
                /// but it holds only constants.
                /// </summary>
                public const byte Left = 0x01;
                public const byte Right = 0x00;
            }
        }

        public static class AckermanVcu
        {
            public const byte Type = 0x10;

            public const byte MotionCtrl = 0x01;

            public const byte ResetOdom = 0x02;

            public const byte SetBreak = 0x03;

            public const byte BatteryPercent = 0x11;

            public const byte RemainSec = 0x12;

            public const byte RemainCapacity = 0x13;

            public const byte BatteryVoltage = 0x14;

            public const byte BatteryCurrent = 0x15;

            public const byte GamepadData = 0x16;

            public const byte HardEmergency = 0x17;

            public const byte SoftEmergency = 0x18;

            public const byte GamepadEmergency = 0x19;

            public const byte MaxSpeed = 0x1a;

            public const byte MaxSteer = 0x1b;

            public const byte RobotWidth = 0x1c;

            public const byte RobotLength = 0x1d;

            public const byte WheelRadius = 0x1e;

            public const byte CtrlPeriod = 0x1f;

            public const byte VelFeedback = 0x20;

            public const byte OdomXy = 0x21;

            public const byte OdomTheta = 0x22;

            public const byte ControllerMonitor = 0x23;

            public const byte CtrlTimeout = 0x24;
        }

        /// <summary>
        /// Uses AckermanVcu's command codes, except that 0x1b is MaxOmega instead of MaxSteer. It
        /// defines no RobotLength (0x1d), ControllerMonitor or CtrlTimeout.
        /// </summary>
        public static class DifferenceVcu
        {
            public const byte Type = 0x20; //差分底盘控制器 电机控制器

            public const byte MotionCtrl = 0x01;

            public const byte ResetOdom = 0x02;

            public const byte SetBreak = 0x03;

            public const byte BatteryPercent = 0x11;

            public const byte RemainSec = 0x12;

            public const byte RemainCapacity = 0x13;

            public const byte BatteryVoltage = 0x14;

            public const byte BatteryCurrent = 0x15;

            public const byte GamepadData = 0x16;

            public const byte HardEmergency = 0x17;

            public const byte SoftEmergency = 0x18;

            public const byte GamepadEmergency = 0x19;

            public const byte MaxSpeed = 0x1a;

            public const byte MaxOmega = 0x1b;

            public const byte RobotWidth = 0x1c;

            public const byte WheelRadius = 0x1e;

            public const byte CtrlPeriod = 0x1f;

            public const byte VelFeedback = 0x20;

            public const byte OdomXy = 0x21;

            public const byte OdomTheta = 0x22;
        }

        public enum NodeState : byte
        {
            /// <summary>
            /// Stop reuses Emerge, so the stop state byte and the emergency byte are both 0xff.
            /// </summary>
            Stop = Emerge,
            Running = 0x10
        }

        /// <summary>
        /// Backed by sbyte so that error codes can be negative: -1 for error, -2 for timeout.
        /// </summary>
        public enum RtResult : sbyte
        {
            RtOk = 0,
            RtError = -1,
            RtTimeout = -2
        }

        /// <summary>
        /// Besides the Ecu-style codes, adds motor-stuck and left/right limit reach and release
        /// events at 0x23 to 0x27.
        /// </summary>
        public static class Tcu
        {
            public const byte Type = 0x12;
            public const byte TargetPosition = 0x01;
            public const byte CurrentPosition = 0x11;
            public const byte TargetTimeout = 0x21;
            public const byte CurrentTimeout = 0x22;

            public const byte MotorStuck = 0x23;
            public const byte ReachLeftLimit = 0x24;
            public const byte ReleaseLeftLimit = 0x25;
            public const byte ReachRightLimit = 0x26;
            public const byte ReleaseRightLimit = 0x27;
        }
    }
}
