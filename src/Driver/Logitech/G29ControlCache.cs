/*
 * Holds the latest steering-wheel control state between event handling and output: held-button
 * flags, mode toggles for teach, reverse, emergency stop and camera control, and the analogue
 * turn, speed, speed-level and camera values. RobotControlData and CameraControlData package these
 * into chassis and pan-tilt command structures on each read. In reverse mode the speed is negated,
 * so a speed of 0.5 is sent as Vertical -0.5. Create gives the usable starting state, because a
 * default-constructed value leaves the speed level at 0 instead of 0.2.
 */
using Norvilin.Robobase.Component.Driver.Joystick;
using Norvilin.Robobase.Component.Driver.PantilCamera;
using Norvilin.Robobase.Geometry;
using MathNet.Spatial.Euclidean;


namespace Norvilin.Robobase.Component.Driver.Logitech
{
    /// <summary>
    /// This is a mutable struct. G29Controller holds it in a field, so its Reset and assignments
    /// change the stored value. A copy taken into a local or returned from a property would not
    /// carry changes back.
    /// </summary>
    public struct G29ControlCache
    {
        /// <summary>
        /// 底盘速度挡位默认值
        /// </summary>
        private const double DefaultRobotSpeedLevel = 0.2;

        /// <summary>
        /// L1按钮按下状态
        /// </summary>
        public bool ButtonL1Status;

        /// <summary>
        /// R1按钮按下状态
        /// </summary>
        public bool ButtonR1Status;

        /// <summary>
        /// 底盘教学状态
        /// </summary>
        public bool RobotRightStatus;

        /// <summary>
        /// 底盘倒车状态
        /// </summary>
        public bool RobotBackStatus;

        /// <summary>
        /// 底盘急停状态
        /// </summary>
        public bool RobotEmergencyStopStatus;

        /// <summary>
        /// 云台相机控制状态
        /// </summary>
        public bool CameraControlStatus;

        /// <summary>
        /// 底盘转向控制值
        /// </summary>
        public double RobotTurnControl;

        /// <summary>
        /// 底盘速度控制值
        /// </summary>
        public double RobotSpeedControl;

        /// <summary>
        /// 底盘速度挡位控制值
        /// </summary>
        public double RobotSpeedLevelControl;

        /// <summary>
        /// 云台水平控制值
        /// </summary>
        public double CameraHorizontalControl;

        /// <summary>
        /// 云台垂直控制值
        /// </summary>
        public double CameraVerticalControl;

        /// <summary>
        /// 底盘运动
        /// </summary>
        public JoystickChassisControl RobotControlData => new JoystickChassisControl
        {
            Vertical = RobotBackStatus ? -RobotSpeedControl : RobotSpeedControl,
            Horizontal = RobotTurnControl,
            SpeedLevel = RobotSpeedLevelControl
        };

        /// <summary>
        /// 云台相机控制
        /// </summary>
        public PantilCameraMotion CameraControlData => new PantilCameraMotion
        {
            Heading = CameraHorizontalControl,
            Pitch = CameraVerticalControl
        };

        public static G29ControlCache Create()
        {
            // new() zeroes every field, including RobotSpeedLevelControl, so Reset has to run to
            // bring the speed level up to its 0.2 default.
            var data = new G29ControlCache();
            data.Reset();

            return data;
        }

        /// <summary>
        /// With the 0.1 speed-level step in G29DataUtil, 0.2 is the third level of the 0..1 range.
        /// </summary>
        public void ResetRobotSpeedLevelControl()
        {
            RobotSpeedLevelControl = DefaultRobotSpeedLevel;
        }

        /// <summary>
        /// Clears every flag and analogue value to false or 0, except the speed level, which
        /// returns to 0.2. G29Controller calls this on enable and when the device is removed.
        /// </summary>
        public void Reset()
        {
            ButtonL1Status = false;
            ButtonR1Status = false;
            RobotEmergencyStopStatus = false;
            RobotRightStatus = false;
            RobotBackStatus = false;
            RobotTurnControl = 0;
            RobotSpeedControl = 0;
            ResetRobotSpeedLevelControl();

            CameraControlStatus = false;
            CameraHorizontalControl = 0;
            CameraVerticalControl = 0;
        }
    }
}
