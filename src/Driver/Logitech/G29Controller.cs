/*
 * Turns G29 steering-wheel events into chassis and pan-tilt camera commands. Each ExecuteAsync
 * call reads one event and updates the shared _controlCache. Discrete changes (the teach toggle,
 * emergency stop and camera centering) are written to their ports at once, while analogue axis and
 * hat input only update the cache. TimerTaskAsync writes the continuous camera and chassis
 * commands from the cache, but only while their modes are on. The cache is reset on enable and on
 * device removal, so toggles do not survive either.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Driver.Joystick;
using Norvilin.Robobase.Component.Driver.PantilCamera;
using Norvilin.Robobase.Component.Tools.TimeComponent;

namespace Norvilin.Robobase.Component.Driver.Logitech
{
    [System.Serializable]
    public class G29Controller : BaseTimerComponent
    {
        /// <summary>
        /// A single input carries every G29 event type. ExecuteAsync dispatches on the runtime type
        /// of each event.
        /// </summary>
        public InputPort<Stamp<IG29Event>> InputG29Event = new InputPort<Stamp<IG29Event>>();

        public OutputPort<Stamp<JoystickChassisControl>> OutputRobotControl = new OutputPort<Stamp<JoystickChassisControl>>();
        public OutputPort<Stamp<JoystickChassisEmerge>> OutputRobotEmergencyStop = new OutputPort<Stamp<JoystickChassisEmerge>>();
        public OutputPort<Stamp<JoystickChassisRight>> OutputRobotRight = new OutputPort<Stamp<JoystickChassisRight>>();
        public OutputPort<Stamp<PantilCameraMotion>> OutputCameraControl = new OutputPort<Stamp<PantilCameraMotion>>();
        public OutputPort<Stamp<PantilCameraCenter>> OutputCameraCenter = new OutputPort<Stamp<PantilCameraCenter>>();

        /// <summary>
        /// 控制缓存
        /// </summary>
        private G29ControlCache _controlCache = G29ControlCache.Create();

        /// <summary>
        /// The reset runs before base.OnEnable, so the cache is already clean when the base
        /// enabling logic runs.
        /// </summary>
        protected override void OnEnable()
        {
            _controlCache.Reset();

            base.OnEnable();
        }

        /// <summary>
        /// Camera motion is written only while the hat is held, and chassis motion only while teach
        /// mode is on. When either flag turns off, this method simply stops writing that output and
        /// sends no zero command.
        /// </summary>
        protected override async Task TimerTaskAsync(CancellationToken cancellationToken)
        {
            if (_controlCache.CameraControlStatus)
            {
                await OutputCameraControl.WriteAsync(StampFactory.Make(_controlCache.CameraControlData), cancellationToken);
            }

            if (_controlCache.RobotRightStatus)
            {
                // 这里会发出大量数据，单独写出
                await OutputRobotControl.WriteAsync(StampFactory.Make(_controlCache.RobotControlData), cancellationToken);

            }
        }

        public override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            // With a single task, WhenAny completes when that task does, so the branch below runs
            // once an event is available to read.
            var g29EventTask = InputG29Event.WaitToReadAsync(cancellationToken);
            var task = await Task.WhenAny(g29EventTask);

            if (task == g29EventTask)
            {
                // Reads exactly one event per call, so a burst of events is handled across several
                // calls.
                var g29Event = (await InputG29Event.ReadAsync(cancellationToken)).Data;

                if (g29Event is G29ButtonDownEvent buttonDownEvent)
                {
                    switch (buttonDownEvent.Button)
                    {
                        case G29ButtonEnum.Cross:
                            // X 教学
                            _controlCache.RobotRightStatus = !_controlCache.RobotRightStatus;
                            var jr = new JoystickChassisRight(_controlCache.RobotRightStatus);
                            await OutputRobotRight.WriteAsync(StampFactory.Make(jr), cancellationToken);
                            break;

                        case G29ButtonEnum.Circle:
                            // 相机回中
                            var event1 = new PantilCameraCenter();
                            await OutputCameraCenter.WriteAsync(StampFactory.Make(event1), cancellationToken);
                            break;

                        case G29ButtonEnum.Triangle:
                            // 倒车
                            _controlCache.RobotBackStatus = !_controlCache.RobotBackStatus;
                            if (_controlCache.RobotBackStatus)
                            {
                                _controlCache.ResetRobotSpeedLevelControl();
                            }

                            break;

                        case G29ButtonEnum.L1:
                            // 急停
                            _controlCache.ButtonL1Status = true;
                            _controlCache.RobotEmergencyStopStatus = !_controlCache.ButtonR1Status;
                            if (_controlCache.RobotEmergencyStopStatus)
                            {
                                _controlCache.ResetRobotSpeedLevelControl();
                            }

                            var l1Emerge = new JoystickChassisEmerge(_controlCache.RobotEmergencyStopStatus);
                            Logger.Info(l1Emerge.IsEmerge);
                            await OutputRobotEmergencyStop.WriteAsync(StampFactory.Make(l1Emerge), cancellationToken);

                            break;

                        case G29ButtonEnum.R1:
                            // 急停
                            _controlCache.ButtonR1Status = true;
                            _controlCache.RobotEmergencyStopStatus = !_controlCache.ButtonL1Status;
                            var r1Emerge = new JoystickChassisEmerge(_controlCache.RobotEmergencyStopStatus);
                            await OutputRobotEmergencyStop.WriteAsync(StampFactory.Make(r1Emerge), cancellationToken);
                            break;

                        case G29ButtonEnum.R3:
                            // 底盘加速
                            _controlCache.RobotSpeedLevelControl = G29DataUtil.RobotSpeedLevelUp(_controlCache.RobotSpeedLevelControl);
                            break;

                        case G29ButtonEnum.L3:
                            // 底盘减速
                            _controlCache.RobotSpeedLevelControl = G29DataUtil.RobotSpeedLevelDown(_controlCache.RobotSpeedLevelControl);
                            break;
                    } // end switch
                }
                else if (g29Event is G29ButtonUpEvent buttonUpEvent)
                {
                    // Button-up events only clear the held flags for L1 and R1, which the chord
                    // logic above reads. Other releases are ignored.
                    switch (buttonUpEvent.Button)
                    {
                        case G29ButtonEnum.L1:
                            _controlCache.ButtonL1Status = false;
                            break;

                        case G29ButtonEnum.R1:
                            _controlCache.ButtonR1Status = false;
                            break;
                    }
                }
                else if (g29Event is G29HatEvent hatEvent)
                {
                    // Hat 云台相机控制
                    var status = hatEvent.Hat;
                    // Off turns camera output off, while any other hat value turns it on. The
                    // directions are taken from the flags: Left gives 1 and Right gives -1
                    // horizontally, Up gives 1 and Down gives -1 vertically. A value carrying both
                    // Up and Left flags gives heading 1 and pitch 1. If both Left and Right are
                    // set, Left is checked first and wins.
                    if (status == G29HatEnum.Off)
                    {
                        _controlCache.CameraControlStatus = false;
                    }

                    _controlCache.CameraHorizontalControl = status.HasFlag(G29HatEnum.Left) ? 1 : status.HasFlag(G29HatEnum.Right) ? -1 : 0;
                    _controlCache.CameraVerticalControl = status.HasFlag(G29HatEnum.Up) ? 1 : status.HasFlag(G29HatEnum.Down) ? -1 : 0;

                    if (status != G29HatEnum.Off)
                    {
                        _controlCache.CameraControlStatus = true;
                    }
                }
                else if (g29Event is G29DeviceAddEvent)
                {
                    // 设备上线
                }
                else if (g29Event is G29DeviceRemoveEvent)
                {
                    // 设备下线
                    _controlCache.CameraControlStatus = false;
                    // The teach state is saved before Reset clears it, so a teach-off message is
                    // sent only when teach mode was actually on. Other outputs get no message on
                    // removal.
                    var wasRight = _controlCache.RobotRightStatus;
                    _controlCache.Reset();
                    if (wasRight)
                    {
                        var jrOff = new JoystickChassisRight(false);
                        await OutputRobotRight.WriteAsync(StampFactory.Make(jrOff), cancellationToken);
                    }
                }
                else if (g29Event is G29AxisEvent axisEvent)
                {
                    // 轴数据
                    switch (axisEvent.Axis)
                    {
                        case G29AxisEnum.SteeringWheel:
                            // 操作方向盘
                            {
                                // The raw wheel reading goes through a dead zone and saturation
                                // before it becomes the turn value. TimerTaskAsync sends it only
                                // while teach mode is on.
                                _controlCache.RobotTurnControl = G29DataUtil.MapSteeringWheelDataToControl(axisEvent.Value);
                            }
                            break;

                        case G29AxisEnum.Accelerator:
                            // 踩下油门
                            {
                                var acceleratorEvent = axisEvent;
                                // Only the accelerator axis drives speed. Axis values not listed
                                // in this switch are ignored.
                                _controlCache.RobotSpeedControl = G29DataUtil.MapAcceleratorDataToControl(acceleratorEvent.Value);
                            }
                            break;
                    }
                }
            }
        }
    }
}
