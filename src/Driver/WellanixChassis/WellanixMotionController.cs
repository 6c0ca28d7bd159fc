/*
 * Clamps requested differential-drive motion to the robot's limits and keeps resending the
 * resulting chassis command on a timer. ExecuteAsync either stores robot parameters or turns a
 * target motion into a new last command. A timer started in OnEnable fires every SendIntervalMs
 * and writes that command's data under a new stamp. It does so only while parameters are known and
 * the command's own stamp is no older than TimeoutMs. The timer callback and ExecuteAsync share
 * _parameters and _lastCtrlCmd.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype;
using Norvilin.Robobase.Component.Driver.WellanixChassis.DataType;
using Norvilin.Robobase.Component.Driver.WellanixChassis.Utils;

namespace Norvilin.Robobase.Component.Driver.WellanixChassis
{
    [Serializable]
    public class WellanixMotionController : BaseComponent
    {
        public InputPort<Stamp<RobotDifferenceMotion>> InputTargetMotion =
            new InputPort<Stamp<RobotDifferenceMotion>>();

        public InputPort<Stamp<RobotDifferenceParameters>> InputRobotParam =
            new InputPort<Stamp<RobotDifferenceParameters>>();

        public OutputPort<Stamp<CtrlCmd>> OutputCtrlCmd = new OutputPort<Stamp<CtrlCmd>>();
        private RobotDifferenceParameters _parameters;
        private int _sendIntervalMs = 20;
        private int _timeoutMs = 500;
        private System.Threading.Timer _timer;
        /// <summary>
        /// Its stamp records when the command was made; the timer resends only the data, so this
        /// original time keeps driving the timeout.
        /// </summary>
        private Stamp<CtrlCmd> _lastCtrlCmd;

        public WellanixMotionController()
        {
            Constraints.Add(new Constraint { PropertyName = "SendIntervalMs", PropertyType = typeof(int), Required = true });
            Constraints.Add(new Constraint { PropertyName = "TimeoutMs", PropertyType = typeof(int), Required = true });
        }

        protected override void OnEnable()
        {
            var sendIntervalMs = GetProperty("SendIntervalMs");
            if (sendIntervalMs != null)
            {
                _sendIntervalMs = (int)sendIntervalMs;
            }

            _timeoutMs = (int)GetProperty("TimeoutMs");
            // A due time of 0 starts the ticks at once; they do nothing until parameters arrive.
            _timer = new Timer(CtrlCmdSender, null, 0, _sendIntervalMs);
            // A zero-velocity command stamped at enable, so the timer has a command to check
            // before any target arrives; it expires after TimeoutMs like any other.
            _lastCtrlCmd = StampFactory.Make(WellanixFactory.MakeDifferenceCmd(0, 0));
        }

        protected override void OnDisable()
        {
            _timer.Dispose();
        }

        private void CtrlCmdSender(object state)
        {
            if (_parameters == null)
            {
                return;
            }

            // Timeout example: with a 20 ms interval and a 500 ms timeout, a command is resent
            // about 25 times after its last update, then output stops until a new target arrives.
            if (Time.GetTimeInMilliSeconds() - _lastCtrlCmd.BornTime > _timeoutMs)
            {
                return;
            }

            OutputCtrlCmd.WriteAsync(StampFactory.Make(_lastCtrlCmd.Data), CancellationToken.None);
        }

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var recMotionTask = InputTargetMotion.WaitToReadAsync(token);
            var recRobotParamTask = InputRobotParam.WaitToReadAsync(token);
            var completedTask = await Task.WhenAny(recMotionTask, recRobotParamTask);
            if (completedTask == recRobotParamTask)
            {
                var readParam = await InputRobotParam.ReadAsync(token);
                _parameters = readParam.Data;
                return;
            }

            if (completedTask == recMotionTask)
            {
                var readMotion = await InputTargetMotion.ReadAsync(token);
                var motion = readMotion.Data;
                // Target motions that arrive before parameters are read and discarded, not kept
                // for later.
                if (_parameters == null)
                {
                    return;
                }

                // Clamp
                var vConstrain = (float)MathExtend.Clamp(
                    motion.V,
                    -_parameters.MaxLinearVelocity,
                    _parameters.MaxLinearVelocity);
                var wConstrain = (float)MathExtend.Clamp(
                    motion.W,
                    -_parameters.MaxAngularVelocity,
                    _parameters.MaxAngularVelocity);
                // Angular velocity is clamped in radians per second, then converted to degrees for
                // the chassis. For example, a request of 2.0 with MaxAngularVelocity 1.0 becomes
                // 1.0 and is sent as about 57.3. Both values pass through float before the command
                // is built.
                _lastCtrlCmd = StampFactory.Make(WellanixFactory.MakeDifferenceCmd(vConstrain, wConstrain * (180 / Math.PI)));
            }
        }
    }
}
