namespace Norvilin.Robobase.Component.Driver.Logitech
{
    /// <summary>
    /// G29操纵杆设备 通用事件接口 - 用于类型分类
    /// </summary>
    public interface IG29Event
    {}

    /// <summary>
    /// 设备插入事件
    /// </summary>
    public struct G29DeviceAddEvent : IG29Event
    {
        /// <summary>
        /// Tells which USB mode was seen when the device was plugged in, PS3 or PS4.
        /// </summary>
        public G29ModeEnum Mode;
    }

    /// <summary>
    /// 设备移除事件
    /// </summary>
    public struct G29DeviceRemoveEvent : IG29Event
    {
    }

    /// <summary>
    /// 按键按下事件
    /// </summary>
    public struct G29ButtonDownEvent : IG29Event
    {
        public G29ButtonEnum Button;
    }

    /// <summary>
    /// 按键松开事件
    /// </summary>
    public struct G29ButtonUpEvent : IG29Event
    {
        /// <summary>
        /// The release event uses the same button enum as the press event.
        /// </summary>
        public G29ButtonEnum Button;
    }

    /// <summary>
    /// 十字键事件
    /// </summary>
    public struct G29HatEvent : IG29Event
    {
        /// <summary>
        /// Holds one hat state; the diagonals are combinations of direction bits.
        /// </summary>
        public G29HatEnum Hat;
    }

    /// <summary>
    /// 轴事件
    /// </summary>
    public struct G29AxisEvent : IG29Event
    {
        /// <summary>
        /// Value is a signed 16-bit reading for the axis named here.
        /// </summary>
        public G29AxisEnum Axis;
        public short Value;
    }
}
