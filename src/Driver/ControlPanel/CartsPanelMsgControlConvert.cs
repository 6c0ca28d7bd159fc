using System;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Driver.Joystick;

namespace Norvilin.Robobase.Component.Driver.ControlPanel
{
    /// <summary>
    /// Turns panel frames into chassis commands. The two levers drive like a tank: their mean is the
    /// forward command and their difference the turn, and a difference under TurnMinDiff counts as
    /// straight. Backward reverses the forward command, Stop holds the chassis still, and the
    /// speed-limit lever (zero while its zero button is held) sets the speed level. The panel holds
    /// the control right while it is out of auto mode.
    /// </summary>
    [Serializable]
    public class CartsPanelMsgControlConvert : BaseComponent
    {
        public InputPort<Stamp<CartsPanelMsg>> InputControlPanelMsg = new InputPort<Stamp<CartsPanelMsg>>();

        public OutputPort<Stamp<JoystickChassisControl>> OutputControl = new OutputPort<Stamp<JoystickChassisControl>>();
        public OutputPort<Stamp<JoystickChassisRight>> OutputRight = new OutputPort<Stamp<JoystickChassisRight>>();

        private int _throttleMax;
        private int _speedThrottleMax;
        private int _outputIntervalMs;
        private int _turnMinDiff;
        private long _lastOutputTime;
        private bool? _lastHasRight;

        public CartsPanelMsgControlConvert()
        {
            foreach (var name in new[] { "LeftRightThrottleMax", "SpeedThrottleMax", "OutputInterval", "TurnMinDiff" })
            {
                Constraints.Add(new Constraint
                {
                    Type = ConstraintType.Property,
                    PropertyName = name,
                    PropertyType = typeof(int),
                    Required = true
                });
            }
        }

        protected override void OnEnable()
        {
            _throttleMax = (int)GetProperty("LeftRightThrottleMax");
            _speedThrottleMax = (int)GetProperty("SpeedThrottleMax");
            _outputIntervalMs = (int)GetProperty("OutputInterval");
            _turnMinDiff = (int)GetProperty("TurnMinDiff");
            _lastOutputTime = 0;
            _lastHasRight = null;
        }

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var msg = (await InputControlPanelMsg.ReadAsync(token)).Data;

            // The right is sent on a change only.
            var hasRight = !msg.AutoMode;
            if (_lastHasRight != hasRight)
            {
                _lastHasRight = hasRight;
                await OutputRight.WriteAsync(StampFactory.Make(new JoystickChassisRight(hasRight)), token);
            }

            // Commands go out at most once per OutputInterval; frames in between are dropped.
            var now = Time.GetTimeInMilliSeconds();
            if (now - _lastOutputTime < _outputIntervalMs)
            {
                return;
            }

            _lastOutputTime = now;

            var vertical = 0.0;
            var horizontal = 0.0;
            if (!msg.BtnStop)
            {
                vertical = (msg.LeftThrottle + msg.RightThrottle) / 2.0 / _throttleMax;
                if (msg.Backward)
                {
                    vertical = -vertical;
                }

                var diff = msg.RightThrottle - msg.LeftThrottle;
                if (Math.Abs(diff) >= _turnMinDiff)
                {
                    horizontal = (double)diff / _throttleMax;
                }
            }

            var speedLevel = msg.BtnSpeedLimitZero ? 0.0 : (double)msg.SpeedLimitThrottle / _speedThrottleMax;
            var control = new JoystickChassisControl(vertical, horizontal, speedLevel);
            await OutputControl.WriteAsync(StampFactory.Make(control), token);
        }
    }
}
