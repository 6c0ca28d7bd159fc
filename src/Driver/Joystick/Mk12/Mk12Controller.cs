/*
 * Decodes each Mk12 remote frame into chassis and pan-tilt camera commands, and drops the whole
 * frame when its State is nonzero. Emergency stop, release and control right are sent only when
 * they change, compared with values kept from the previous frame. The speed level and the drive
 * command go out on every accepted frame. The camera recenter trigger fires on any change of its
 * value, and a new camera target is sent only when heading or pitch moves by more than 0.01.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Driver.Joystick.Mk12.DataType;
using Norvilin.Robobase.Component.Driver.PantilCamera;

namespace Norvilin.Robobase.Component.Driver.Joystick.Mk12
{
    [Serializable]
    public class Mk12Controller : BaseComponent
    {
        public InputPort<Stamp<Mk12Data>> InputData = new InputPort<Stamp<Mk12Data>>();

        public OutputPort<Stamp<JoystickChassisControl>> OutputControl = new OutputPort<Stamp<JoystickChassisControl>>();
        public OutputPort<Stamp<JoystickChassisEmerge>> OutputEmergency = new OutputPort<Stamp<JoystickChassisEmerge>>();
        public OutputPort<Stamp<JoystickChassisRight>> OutputRight = new OutputPort<Stamp<JoystickChassisRight>>();
        
        public OutputPort<Stamp<double>> OutputSpeedLevel = new OutputPort<Stamp<double>>();

        public OutputPort<Stamp<PantilCameraTarget>> OutputPantilTarget = new OutputPort<Stamp<PantilCameraTarget>>();
        public OutputPort<Stamp<Trigger>> OutputPantilCenter = new OutputPort<Stamp<Trigger>>();
        
        /// <summary>
        /// Previous-frame values used for edge detection. They start at zero and false, so a first
        /// frame with a nonzero emerge value sends a stop, a first frame with a nonzero release
        /// value sends a release, and right equal to 1 takes control.
        /// </summary>
        private int _lastEmerge;
        private int _lastRelease;
        private bool _lastHasControl;

        /// <summary>
        /// Camera values from the last frame that produced output. Heading and pitch are stored
        /// only when a target is sent, so drift below 0.01 per frame adds up until it crosses the
        /// threshold.
        /// </summary>
        private int _lastPantilCenter;
        private double _lastPantilHeading;
        private double _lastPantilPitch;
        
        public override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            var request = await InputData.ReadAsync(cancellationToken);
            var data = request.Data;

            #region 解析底盘遥控数据

            // A nonzero State skips the camera part too and leaves every remembered value
            // untouched.
            if (data.State != 0)
            {
                return;
            }

            var emergency = data.GetEmerge();
            // Any change of the emerge value, in either direction, sends a stop; a change of the
            // release value sends a release only in a frame where the emerge value holds.
            var emergeChanged = _lastEmerge != emergency;
            if (emergeChanged)
            {
                //急停
                await OutputEmergency.WriteAsync(StampFactory.Make(new JoystickChassisEmerge(true)), cancellationToken);
            }

            _lastEmerge = emergency;

            var release = data.GetRelease();
            if (_lastRelease != release && !emergeChanged)
            {
                //释放急停
                await OutputEmergency.WriteAsync(StampFactory.Make(new JoystickChassisEmerge(false)), cancellationToken);
            }

            // Stored even when the release was suppressed by a stop in the same frame, so that
            // release change is consumed and not acted on later.
            _lastRelease = release;

            var right = data.GetRight();
            // A right value of exactly 1 means control and any other value means released. The
            // flag makes each transition send exactly one message.
            if (_lastHasControl && right != 1)
            {
                //主控权释放
                await OutputRight.WriteAsync(StampFactory.Make(new JoystickChassisRight(false)), cancellationToken);
                _lastHasControl = false;
            }
            else if (!_lastHasControl && right == 1)
            {
                //主控权获取
                await OutputRight.WriteAsync(StampFactory.Make(new JoystickChassisRight(true)), cancellationToken);
                _lastHasControl = true;
            }

            const double defaultValue = 1.0 / 3;
            // An input of -1 gives 1/3, 0 gives 2/3 and 1 gives 1.0, which is the top of the 0 to
            // 1 range of JoystickChassisControl.SpeedLevel.
            var speedLevel = (data.GetSpeedLevel() + 1.0) / 3.0 + defaultValue;

            await OutputSpeedLevel.WriteAsync(StampFactory.Make(speedLevel), cancellationToken);

            //控制量
            var control = new JoystickChassisControl(data.GetVertical(), data.GetHorizon(), speedLevel);
            // The drive command is sent every frame even when it is unchanged, and it carries the
            // same speed level just published.
            await OutputControl.WriteAsync(StampFactory.Make(control), cancellationToken);
            #endregion
            
            #region 解析云台遥控数据

            var pantilCenter = data.GetCameraBackCenter();
            // Any change of the center value, in either direction, sends one trigger, so a value
            // that rises and falls back produces two triggers.
            if (_lastPantilCenter != pantilCenter)
            {
                await OutputPantilCenter.WriteAsync(StampFactory.Make(new Trigger()), cancellationToken);
                _lastPantilCenter = pantilCenter;
            }
            
            var pantilHeading = data.GetCameraHeading();
            var pantilPitch = data.GetCameraPitch();
            // Either axis moving past 0.01 resends both, and both stored values are refreshed
            // together.
            if (Math.Abs(pantilHeading - _lastPantilHeading) > 0.01 ||
                Math.Abs(pantilPitch- _lastPantilPitch) > 0.01)
            {
                // Inputs are scaled by the camera limits; for example, a heading of 0.5 becomes
                // half of PantilCameraUtils.MaxHeading. The middle target component is fixed at 0.
                var heading = pantilHeading * PantilCameraUtils.MaxHeading;
                var pitch = pantilPitch * PantilCameraUtils.MaxPitch;
                var target = new PantilCameraTarget(heading, 0, pitch);
                await OutputPantilTarget.WriteAsync(StampFactory.Make(target), cancellationToken);
                _lastPantilHeading = pantilHeading;
                _lastPantilPitch = pantilPitch;
            }
            #endregion
        }
    }
}
