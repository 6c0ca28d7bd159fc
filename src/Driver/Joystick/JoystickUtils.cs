/*
 * Turns a joystick chassis command into an Ackermann motion of speed and steering, scaled by the
 * robot's maximum speed and maximum steering.
 */
using Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype;

namespace Norvilin.Robobase.Component.Driver.Joystick
{
    public static class JoystickUtils
    {
        /// <returns>期望的机器人运动。</returns>
        public static RobotAckermanMotion JoystickChassisControlToRobotMotion(JoystickChassisControl control,
            RobotAckermanParameters robotAckermanParam)
        {
            // SpeedLevel 0..1 maps to 20%..100% of MaxSpeed. For example, level 0.5 gives
            // 0.8*0.5+0.2 = 0.6, so full forward Vertical 1 yields 0.6 × MaxSpeed. Steering
            // ignores the level.
            var scaledRatio = 0.8f * control.SpeedLevel + 0.2;
            var vel = control.Vertical * scaledRatio * robotAckermanParam.MaxSpeed;
            var steer = control.Horizontal * robotAckermanParam.MaxSteer;
            return new RobotAckermanMotion(vel, steer);
        }
    }
}
