/*
 * Converts between the chassis message structs and the generic RobotDifferenceMotion and
 * RobotBatteryInfo types. Angular speed is held in degrees on the chassis side and in radians on
 * the generic side.
 */
using Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype;
using Norvilin.Robobase.Component.Driver.WellanixChassis.DataType;
using System;

namespace Norvilin.Robobase.Component.Driver.WellanixChassis.Utils
{
    public static class WellanixFactory
    {
        public static CtrlCmd MakeDifferenceCmd(double v, double w)
        {
            // Always uses gear 0x06 and sets YLinear to zero. The heartbeat is left at 0.
            return new CtrlCmd()
            {
                Gear = 0x06,
                XLinear = (float)v,
                YLinear = 0,
                ZAngular = (float)w
            };
        }

        /// <summary>
        /// 底盘控制指令转成统一格式
        /// </summary>
        public static RobotDifferenceMotion ToRobotMotion(this CtrlCmd cmd)
        {
            // Converts degrees to radians, so 90 °/s becomes about 1.5708 rad/s.
            return new RobotDifferenceMotion(cmd.XLinear, cmd.ZAngular * Math.PI / 180);
        }

        public static CtrlFb ToCtrlFb(this RobotDifferenceMotion motion)
        {
            // Converts radians back to degrees with a fixed gear of 0x06. YLinear and Heartbeat
            // stay zero.
            return new CtrlFb()
            {
                Gear = 0x06,
                XLinear = motion.V,
                ZAngular = Convert.ToSingle(motion.W * 180 / Math.PI)
            };
        }

        public static BmsFb ToBmsFb(this RobotBatteryInfo batteryInfo)
        {
            // RemainMAh is divided by 1000, so 25000 becomes 25.
            return new BmsFb()
            {
                Voltage = batteryInfo.BatteryVoltage,
                Current = batteryInfo.BatteryCurrent,
                RemainingCapacity = batteryInfo.RemainMAh / 1000f
            };
        }

        public static BmsFlagFb ToBmsFlagFb(this RobotBatteryInfo batteryInfo)
        {
            // The explicit byte cast carries the percentage over unchanged only when it lies
            // within 0–255.
            return new BmsFlagFb()
            {
                SOC = (byte)batteryInfo.BatteryPercent
            };
        }
    }
}
