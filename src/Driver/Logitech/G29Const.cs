namespace Norvilin.Robobase.Component.Driver.Logitech
{
    /// <summary>
    /// Logitech G29 操纵杆常量值
    /// </summary>
    public static class G29Const
    {
        /// <summary>
        /// 设备名称
        /// </summary>
        public const string DeviceName = "G29 Driving Force Racing Wheel";

        /// <summary>
        /// 设备厂商ID
        /// </summary>
        public const ushort VendorId = 0x046d;
        /// <summary>
        /// 设备产品ID （PS3模式）
        /// </summary>
        public const ushort ProductIdPS3 = 0xc24f;
        /// <summary>
        /// 设备产品ID （PS4模式）
        /// </summary>
        public const ushort ProductIdPS4 = 0xc260;

        /// <summary>
        /// 默认的十字键值
        /// </summary>
        public const byte DefaultHat = (byte)G29HatEnum.Off;
    }

    /// <summary>
    /// 操纵轴类型
    /// </summary>
    public enum G29AxisEnum : byte
    {
        /// <summary>
        /// 方向盘
        /// </summary>
        SteeringWheel = 0,
        /// <summary>
        /// 离合
        /// </summary>
        Clutch = 1,
        /// <summary>
        /// 刹车
        /// </summary>
        Brake = 3,
        /// <summary>
        /// 油门
        /// </summary>
        Accelerator = 2
    }

    /// <summary>
    /// 极值数据行解决方案
    /// </summary>
    public enum RangeDataDirection
    {
        /// <summary>
        /// 从最小向最大变化
        /// </summary>
        MinToMax,
        /// <summary>
        /// 从最大向最小变化
        /// </summary>
        MaxToMin
    }

    /// <summary>
    /// 操纵杆的USB模式
    /// </summary>
    public enum G29ModeEnum
    {
        /// <summary>
        /// PS3模式
        /// </summary>
        PS3 = 0,
        /// <summary>
        /// PS4模式
        /// </summary>
        PS4
    }

    /// <summary>
    /// USB状态
    /// </summary>
    public enum G29UsbStatus
    {
        /// <summary>
        /// Zero means On in all three status enums, so a default-initialised field reads as On.
        /// </summary>
        On = 0,
        Off = 1
    }

    /// <summary>
    /// 功率状态
    /// </summary>
    public enum G29PowerStatus
    {
        /// <summary>
        /// Same ordering as the USB status: 0 is On, 1 is Off.
        /// </summary>
        On = 0,
        Off = 1
    }

    /// <summary>
    /// 力反馈状态
    /// </summary>
    public enum G29HapticStatus
    {
        /// <summary>
        /// Same ordering again; Off is 1, not 0.
        /// </summary>
        On = 0,
        Off = 1
    }
}
