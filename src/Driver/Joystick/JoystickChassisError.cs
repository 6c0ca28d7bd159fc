using Norvilin.Robobase.Component.Driver.DataType;

namespace Norvilin.Robobase.Component.Driver.Joystick
{
    /// <summary>
    /// Starts at 0 with no explicit values, so inserting a member renumbers every later one.
    /// </summary>
    public enum JoystickChassisError
    {
        /// <summary>
        /// 运动学数据丢失
        /// </summary>
        NoRobotParam,
        /// <summary>
        /// 未获取控制权
        /// </summary>
        NoControlRight
    }
}
