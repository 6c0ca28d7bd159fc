/*
 * Converts decoded chassis feedback into generic robot motion, parameter and battery messages. The
 * first ExecuteAsync call waits half a second and publishes the configured robot parameters once.
 * Every later call serves one of three feedback inputs. Velocity frames are forwarded at most once
 * per VelocityFeedbackMs, and state-of-charge frames only update a shared battery record. BMS
 * frames fill in voltage, current and remaining capacity, then publish that record at most once
 * per BatteryFeedbackMs, carrying the latest SOC seen so far.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype;
using Norvilin.Robobase.Component.Driver.WellanixChassis.DataType;

namespace Norvilin.Robobase.Component.Driver.WellanixChassis
{
    [Serializable]
    public class WellanixFeedBacker : BaseComponent
    {
        public InputPort<Stamp<CtrlFb>> InputCtrlFb = new InputPort<Stamp<CtrlFb>>();
        public InputPort<Stamp<BmsFb>> InputBmsFb = new InputPort<Stamp<BmsFb>>();
        public InputPort<Stamp<BmsFlagFb>> InputBmsFlagFb = new InputPort<Stamp<BmsFlagFb>>();

        public OutputPort<Stamp<RobotDifferenceMotion>> OutputRobotMotion =
            new OutputPort<Stamp<RobotDifferenceMotion>>();

        public OutputPort<Stamp<RobotDifferenceParameters>> OutputRobotParameters =
            new OutputPort<Stamp<RobotDifferenceParameters>>();

        public OutputPort<Stamp<RobotBatteryInfo>> OutputRobotBatteryInfo =
            new OutputPort<Stamp<RobotBatteryInfo>>();


        /// <summary>
        /// Read from properties in OnEnable; the required RobotParameters is what the first
        /// ExecuteAsync call publishes.
        /// </summary>
        private RobotDifferenceParameters _robotParam;
        private bool _isSendParam;
        /// <summary>
        /// Intervals in milliseconds; these defaults apply when the optional properties are absent.
        /// </summary>
        private int _batteryFeedbackMs = 1000;
        private int _velocityFeedbackMs = 50;
        /// <summary>
        /// Timestamps of the last publish start at 0, so the first frame of each kind passes its
        /// throttle check as long as the clock reads more than the interval.
        /// </summary>
        private long _lastBmsFbTime;
        /// <summary>
        /// One battery record filled from both BMS and BMS-flag frames; it is created once here and
        /// reused for every publish.
        /// </summary>
        private RobotBatteryInfo _batteryInfo;
        private long _lastReceiveTime;
        private long _lastVelocityFeedbackTime;

        public WellanixFeedBacker()
        {
            Constraints.Add(new Constraint
            {
                PropertyName = "RobotParameters",
                PropertyType = typeof(RobotDifferenceParameters),
                Required = true
            });
            Constraints.Add(new Constraint
            {
                PropertyName = "BatteryFeedbackMs",
                PropertyType = typeof(int),
                Required = false
            });
            Constraints.Add(new Constraint
            {
                PropertyName = "VelocityFeedbackMs",
                PropertyType = typeof(int),
                Required = false
            });
            _batteryInfo = new RobotBatteryInfo();
        }

        protected override void OnEnable()
        {
            _robotParam = (RobotDifferenceParameters)GetProperty("RobotParameters");
            var batteryFeedbackMs = GetProperty("BatteryFeedbackMs");
            if (batteryFeedbackMs != null)
            {
                _batteryFeedbackMs = (int)batteryFeedbackMs;
            }

            var velocityFeedbackMs = GetProperty("VelocityFeedbackMs");
            if (velocityFeedbackMs != null)
            {
                _velocityFeedbackMs = (int)velocityFeedbackMs;
            }
        }

        public override async Task ExecuteAsync(CancellationToken token)
        {
            if (!_isSendParam)
            {
                // The delay is not given the token, so cancellation cannot cut this half second
                // short.
                await Task.Delay(500);
                await OutputRobotParameters.WriteAsync(StampFactory.Make(_robotParam), token);
                _isSendParam = true;
                return;
            }

            var recCtrlFbTask = InputCtrlFb.WaitToReadAsync(token);
            var recBmsFbTask = InputBmsFb.WaitToReadAsync(token);
            var recBmsFlagFbTask = InputBmsFlagFb.WaitToReadAsync(token);
            var completedTask = await Task.WhenAny(recCtrlFbTask, recBmsFbTask, recBmsFlagFbTask);
            if (completedTask == recCtrlFbTask)
            {
                var fb = await InputCtrlFb.ReadAsync(token);
                
                // Throttle: with the default 50 ms and frames every 20 ms, the frames at +20 and
                // +40 ms are skipped and the one at +60 ms is published, so about every third
                // frame goes out.
                if (Time.GetTimeInMilliSeconds() - _lastVelocityFeedbackTime > _velocityFeedbackMs)
                {
                    // ZAngular is converted from degrees to radians, e.g. 90 becomes about 1.571;
                    // XLinear passes through unchanged.
                    var videlocity = new RobotDifferenceMotion(fb.Data.XLinear, fb.Data.ZAngular * (Math.PI / 180));
                    await OutputRobotMotion.WriteAsync(StampFactory.Make(videlocity), token);
                    _lastVelocityFeedbackTime = Time.GetTimeInMilliSeconds();
                }
            }

            if (completedTask == recBmsFlagFbTask)
            {
                var fb = await InputBmsFlagFb.ReadAsync(token);
                // SOC is only stored; it goes out with the next BMS frame that passes the battery
                // throttle.
                _batteryInfo.BatteryPercent = fb.Data.SOC;
            }

            if (completedTask == recBmsFbTask)
            {
                var fb = await InputBmsFb.ReadAsync(token);

                if (Time.GetTimeInMilliSeconds() - _lastBmsFbTime > _batteryFeedbackMs)
                {
                    _batteryInfo.BatteryVoltage = fb.Data.Voltage;
                    _batteryInfo.BatteryCurrent = fb.Data.Current;
                    // Remaining capacity is scaled by 1000 and truncated, e.g. 12.3456 gives
                    // 12345.
                    _batteryInfo.RemainMAh = (int)(fb.Data.RemainingCapacity * 1000);
                    await OutputRobotBatteryInfo.WriteAsync(StampFactory.Make(_batteryInfo), token);
                    _lastBmsFbTime = Time.GetTimeInMilliSeconds();
                }
            }
        }
    }
}
