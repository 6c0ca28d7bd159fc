/*
 * Turns joystick frames into Ackerman motion commands once the chassis limits are known. Each
 * ExecuteAsync call waits on both input ports and reads exactly one message from whichever becomes
 * readable first. A parameter message replaces the stored limits. A joystick frame is scaled by
 * those limits and written twice: once wrapped in an MCU control message, and once as a plain
 * motion stamp.
 */
using Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype;
using Norvilin.Robobase.Component.Driver.Joystick;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Norvilin.Robobase.Component.Driver.ChassisComponent.AckermanModel
{
    [Serializable]
    public class AckermanJoystickMotionController : BaseComponent
    {
        public InputPort<Stamp<JoystickChassisControl>>
            InputJoystickControl =
                new InputPort<Stamp<JoystickChassisControl>>();

        public InputPort<Stamp<RobotAckermanParameters>>
            InputRobotParam = new InputPort<Stamp<RobotAckermanParameters>>();

        public OutputPort<Stamp<IAcMessage>>
            OutputMcuMsg = new OutputPort<Stamp<IAcMessage>>();

        public OutputPort<Stamp<RobotAckermanMotion>>
            OutputJoystickMotion = new OutputPort<Stamp<RobotAckermanMotion>>();

        /// <summary>
        /// Holds the latest parameter set received. It is null until the first one arrives, and
        /// each later message replaces it whole.
        /// </summary>
        private RobotAckermanParameters _parameters;

        public override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            var recJoystickTask = InputJoystickControl.WaitToReadAsync(cancellationToken);
            var recRobotParamTask = InputRobotParam.WaitToReadAsync(cancellationToken);

            // Only the port whose wait finished first is read in this call. The other wait task is
            // left unawaited, and a fresh pair of waits is created on the next call.
            var task = await Task.WhenAny(recJoystickTask, recRobotParamTask);
            if (task == recRobotParamTask)
            {
                Stamp<RobotAckermanParameters> robotAckermanParameter =
                    await InputRobotParam.ReadAsync(cancellationToken);
                _parameters = robotAckermanParameter.Data;
            }
            else if (task == recJoystickTask)
            {
                Stamp<JoystickChassisControl> joystickControl =
                    await InputJoystickControl.ReadAsync(cancellationToken);
                // Joystick frames that arrive before a complete parameter set are still read and
                // then dropped, so no motion is sent without speed and steer limits.
                if (_parameters == null || !_parameters.IsComplete)
                {
                    return;
                }
                JoystickChassisControl control = joystickControl.Data;
                // Speed is Vertical scaled by MaxSpeed and the speed level, and steer is
                // Horizontal scaled by MaxSteer. For example, Vertical 0.5 with MaxSpeed 2 and
                // SpeedLevel 0.5 gives V 0.5, and Horizontal -1 with MaxSteer 0.6 gives Theta
                // -0.6.
                var motion = new RobotAckermanMotion(control.Vertical * _parameters.MaxSpeed * control.SpeedLevel, control.Horizontal * _parameters.MaxSteer);
                await OutputMcuMsg.WriteAsync(
                    StampFactory.Make(
                        new McuMsg<RobotAckermanMotion>(
                            McuMsgType.AckermanMotionCtrl,
                            new RobotAckermanMotion(motion.V, motion.Theta, _parameters.MaxSpeed, _parameters.MaxSteer)
                        ) as IAcMessage
                    ), cancellationToken
                );
                // The MCU message carries the speed as a fraction of MaxSpeed; the joystick motion
                // output keeps it in m/s.
                await OutputJoystickMotion.WriteAsync(StampFactory.Make(motion), cancellationToken);
            }
        }
    }
}
