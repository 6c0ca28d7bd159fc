// ReSharper disable InconsistentNaming

namespace Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype
{
    /// <summary>
    /// Values run contiguously from 0 to 26. Inserting a member anywhere but the end renumbers
    /// every later member.
    /// </summary>
    public enum McuMsgType
    {
        StateReq = 0,

        SoftEmergencySet = 1,

        ResetOdom = 2,

        SetBrake = 3,

        BatteryPercentReq = 4,

        RemainSecReq = 5,

        RemainMAhReq = 6,

        BatteryVoltageReq = 7,

        BatteryCurrentReq = 8,

        EmergencyButtonReq = 9,

        MaxLinearVelocityReq = 10,

        MaxAngularVelocityReq = 11,

        MaxSteerReq = 12,

        RobotWidthReq = 13,

        RobotLengthReq = 14,

        WheelRadiusReq = 15,

        CtrlPeriodReq = 16,

        SoftEmergencyReq = 17,

        GamepadEmergencyReq = 18,

        OdomXY = 19,

        OdomTheta = 20,

        CtrlTimeout = 21,

        CtrlMonitor = 22,

        /// <summary>
        /// The four motion members are split by chassis kind, Ackerman (23, 24) and Difference (25,
        /// 26), each with a control and a feedback entry.
        /// </summary>
        AckermanMotionCtrl = 23, //阿克曼底盘控制器 运动控制

        AckermanMotionFeedback = 24, //阿克曼底盘控制器 运动反馈

        DifferenceMotionCtrl = 25, //差分底盘控制器 运动控制

        DifferenceMotionFeedback = 26 //差分底盘控制器 运动反馈
    }
}
