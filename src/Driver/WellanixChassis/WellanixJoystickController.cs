/*
 * Turns joystick stick positions into a differential-drive velocity command for the chassis. Each
 * call serves either a robot-parameter message, which is stored, or a joystick sample, which is
 * dropped until parameters have arrived. A sample yields a linear velocity and an angular velocity
 * in radians per second. Both are published as a motion message, and the angular part is converted
 * to degrees for the chassis command.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype;
using Norvilin.Robobase.Component.Driver.Joystick;
using Norvilin.Robobase.Component.Driver.WellanixChassis.DataType;
using Norvilin.Robobase.Component.Driver.WellanixChassis.Utils;

namespace Norvilin.Robobase.Component.Driver.WellanixChassis
{
    [Serializable]
    public class WellanixJoystickController : BaseComponent
    {
        public InputPort<Stamp<JoystickChassisControl>> InputJoystickControl =
            new InputPort<Stamp<JoystickChassisControl>>();

        public InputPort<Stamp<RobotDifferenceParameters>> InputRobotParam =
            new InputPort<Stamp<RobotDifferenceParameters>>();

        public OutputPort<Stamp<CtrlCmd>> OutputCtrlCmd = new OutputPort<Stamp<CtrlCmd>>();

        public OutputPort<Stamp<RobotDifferenceMotion>> OutputJoystickMotion =
            new OutputPort<Stamp<RobotDifferenceMotion>>();

        private RobotDifferenceParameters _parameters;

        public override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            var recJoystickTask = InputJoystickControl.WaitToReadAsync(cancellationToken);
            var recRobotParamTask = InputRobotParam.WaitToReadAsync(cancellationToken);
            var completedTask = await Task.WhenAny(recJoystickTask, recRobotParamTask);
            if (completedTask == recRobotParamTask)
            {
                var readParam = await InputRobotParam.ReadAsync(cancellationToken);
                _parameters = readParam.Data;
                return;
            }

            if (completedTask == recJoystickTask)
            {
                var readJs = await InputJoystickControl.ReadAsync(cancellationToken);
                if (_parameters == null)
                {
                    return;
                }

                var jsValue = readJs.Data;
                var v = jsValue.Vertical * _parameters.MaxLinearVelocity * jsValue.SpeedLevel;
                // Reversing flips the turn direction. At v = 0 this picks -1, but wMax is then 0,
                // so w is 0 either way.
                var towards = v > 0 ? 1 : -1;
                var radius = _parameters.RobotWidth / 2;
                // Turning is capped by v divided by half the width, so the stick alone cannot spin
                // the robot in place. Example: Vertical 0.5, MaxLinearVelocity 1, SpeedLevel 1 and
                // RobotWidth 0.6 give v = 0.5 and 0.5 / 0.3 ≈ 1.67. With MaxAngularVelocity 1 the
                // cap is 1, so Horizontal 0.5 gives w = 0.5 rad/s, sent as about 28.6 degrees.
                var wMax = Math.Min(Math.Abs(v / radius), _parameters.MaxAngularVelocity);
                var w = towards * jsValue.Horizontal * wMax;
                var wheelMotion = new RobotDifferenceMotion(v, w);
                await OutputJoystickMotion.WriteAsync(StampFactory.Make(wheelMotion), cancellationToken);
                var cmd = WellanixFactory.MakeDifferenceCmd(v, w * (180 / Math.PI));
                await OutputCtrlCmd.WriteAsync(StampFactory.Make(cmd), cancellationToken);
            }
        }
    }
}
