/*
 * Converts raw G29 short axis readings into normalized control values using paired source and
 * target ranges, and steps the speed level. Steering applies a ±2000 dead zone that returns
 * exactly 0, saturates beyond ±30000, and rescales the band in between. The control range runs
 * from 1 to -1, so the sign of the result is set by that range's From and To. The accelerator
 * range is built from 30000 to -30000 and mapped onto 0 to 1. The speed level moves over 11 levels
 * from 0 to 1 in steps of (1 - 0) / (11 - 1) = 0.1.
 */
namespace Norvilin.Robobase.Component.Driver.Logitech
{
    public static class G29DataUtil
    {
        /// <summary>
        /// 方向盘中间死区范围
        /// </summary>
        public static readonly ShortRange SteeringWheelCenterDeadRange = new ShortRange(-2000, 2000);

        /// <summary>
        /// 方向盘边界有效范围
        /// </summary>
        public static readonly ShortRange SteeringWheelBoundValidRange = new ShortRange(-30000, 30000);

        /// <summary>
        /// 方向盘设备数据范围
        /// </summary>
        public static readonly ShortRange SteeringWheelDeviceDataRange = new ShortRange(short.MinValue, short.MaxValue);

        /// <summary>
        /// 方向盘控制数据范围
        /// </summary>
        public static readonly DoubleRange SteeringWheelControlDataRange = new DoubleRange(1, -1);

        /// <summary>
        /// 踏板设备数据范围
        /// </summary>
        public static readonly ShortRange PedalDeviceDataRange = new ShortRange(short.MaxValue, short.MinValue);

        /// <summary>
        /// 油门设备有效范围
        /// </summary>
        public static readonly ShortRange AcceleratorDeviceValidRange = new ShortRange(30000, -30000);

        /// <summary>
        /// 油门控制数据范围
        /// </summary>
        public static readonly DoubleRange AcceleratorControlDataRange = new DoubleRange(0, 1);

        /// <summary>
        /// 速度挡位设备数据范围
        /// </summary>
        public static readonly ShortRange SpeedLevelDataRange = new ShortRange(0, 10);

        /// <summary>
        /// 速度挡位数量
        /// </summary>
        public static int SpeedLevelCount => SpeedLevelDataRange.Max - SpeedLevelDataRange.Min + 1;

        /// <summary>
        /// 速度挡位控制数据范围
        /// </summary>
        public static readonly DoubleRange SpeedLevelControlDataRange = new DoubleRange(0, 1);

        /// <summary>
        /// 速度挡位控制数据变化阶梯
        /// </summary>
        public static double SpeedLevelControlDataStep => (SpeedLevelControlDataRange.To - SpeedLevelControlDataRange.From) / (SpeedLevelCount - 1);

        /// <summary>
        /// 映射方向盘设备数据到控制范围
        /// </summary>
        /// <param name="steeringWheelData">方向盘设备数据</param>
        /// <returns>方向盘控制数据</returns>
        public static double MapSteeringWheelDataToControl(short steeringWheelData)
        {
            // The order of checks matters. The dead-zone test comes first so that small readings
            // return exactly 0. The saturation tests run next so that readings beyond the bound
            // never reach the rescaling. A reading reported as before the bound range returns From
            // (1), and one reported as after it returns To (-1).
            if (SteeringWheelCenterDeadRange.IsInRange(steeringWheelData)) return 0;
            if (SteeringWheelBoundValidRange.IsBeforeRange(steeringWheelData)) return SteeringWheelControlDataRange.From;

            if (SteeringWheelBoundValidRange.IsAfterRange(steeringWheelData)) return SteeringWheelControlDataRange.To;

            // The band between the dead-zone edge and the bound on the From side is mapped onto
            // 0..1, which is the From value of the control range.
            if (SteeringWheelCenterDeadRange.IsBeforeRange(steeringWheelData))
            {
                var srcRange = new ShortRange(SteeringWheelCenterDeadRange.From, SteeringWheelBoundValidRange.From);
                var targetRange = new DoubleRange(0, SteeringWheelControlDataRange.From);

                return RangeExt.ToRange(srcRange, steeringWheelData, targetRange);
            }

            // The band on the To side is mapped onto 0..-1, so the two sides of the wheel give
            // control values of opposite sign.
            if (SteeringWheelCenterDeadRange.IsAfterRange(steeringWheelData))
            {
                var srcRange = new ShortRange(SteeringWheelCenterDeadRange.To, SteeringWheelBoundValidRange.To);
                var targetRange = new DoubleRange(0, SteeringWheelControlDataRange.To);

                return RangeExt.ToRange(srcRange, steeringWheelData, targetRange);
            }
            
            // This is the fallback when none of the range checks matched, and it returns no turn.
            return 0;
        }

        /// <summary>
        /// 映射油门设备数据到控制范围
        /// </summary>
        /// <param name="acceleratorData">油门设备数据</param>
        /// <returns>油门控制数据</returns>
        public static double MapAcceleratorDataToControl(short acceleratorData)
        {
            // Readings outside the valid range are clamped: on the From side to 0 (From of
            // AcceleratorControlDataRange) and on the To side to 1. Everything in between goes to
            // RangeExt.ToRange, with the 30000 end paired with 0 and the -30000 end paired with 1.
            if (AcceleratorDeviceValidRange.IsBeforeRange(acceleratorData)) return AcceleratorControlDataRange.From;
            if (AcceleratorDeviceValidRange.IsAfterRange(acceleratorData)) return AcceleratorControlDataRange.To;

            return RangeExt.ToRange(AcceleratorDeviceValidRange, acceleratorData, AcceleratorControlDataRange);
        }

        /// <summary>
        /// 修整方向盘数据
        /// </summary>
        /// <param name="data">方向盘原始数据</param>
        /// <returns>方向盘修整数据</returns>
        public static short FixSteeringWheelData(short data)
        {
            // Uses the same dead zone and bound as MapSteeringWheelDataToControl but stays in
            // short device units. It branches on Min and Max, so by sign, rather than on From and
            // To. Readings past the bound saturate to short.MinValue or short.MaxValue.
            if (SteeringWheelCenterDeadRange.IsInRange(data)) return 0;
            if (SteeringWheelBoundValidRange.IsLessThanRange(data)) return SteeringWheelDeviceDataRange.Min;
            if (SteeringWheelBoundValidRange.IsGreaterThanRange(data)) return SteeringWheelDeviceDataRange.Max;

            // The band between a dead-zone edge and the bound is stretched from 0 out to full
            // device scale. This way the output covers the whole short range again after the dead
            // zone is removed.
            if (SteeringWheelCenterDeadRange.IsLessThanRange(data))
            {
                var srcRange = new ShortRange(SteeringWheelCenterDeadRange.Min, SteeringWheelBoundValidRange.Min);
                var targetRange = new ShortRange(0, SteeringWheelDeviceDataRange.Min);

                return RangeExt.ToRange(srcRange, data, targetRange);
            }

            if (SteeringWheelCenterDeadRange.IsGreaterThanRange(data))
            {
                var srcRange = new ShortRange(SteeringWheelCenterDeadRange.Max, SteeringWheelBoundValidRange.Max);
                var targetRange = new ShortRange(0, SteeringWheelDeviceDataRange.Max);

                return RangeExt.ToRange(srcRange, data, targetRange);
            }

            // This is the fallback when no branch matched, and it returns the reading unchanged.
            return data;
        }

        /// <summary>
        /// 速度级别向上
        /// </summary>
        /// <param name="speedLevel">当前速度级别</param>
        /// <returns>速度级别</returns>
        public static double RobotSpeedLevelUp(double speedLevel)
        {
            // Starting from 0.9, one step gives 1.0, which is still inside the range. The next
            // step gives 1.1, which is after the range and returns To = 1. Values are not snapped
            // to the 0.1 grid, so they carry floating-point rounding from repeated steps.
            speedLevel += SpeedLevelControlDataStep;
            if (SpeedLevelControlDataRange.IsAfterRange(speedLevel)) return SpeedLevelControlDataRange.To;

            return speedLevel;
        }

        /// <summary>
        /// 速度级别向下
        /// </summary>
        /// <param name="speedLevel">当前速度级别</param>
        /// <returns>速度级别</returns>
        public static double RobotSpeedLevelDown(double speedLevel)
        {
            // Starting from 0.0, one step down gives -0.1, which is before the range and returns
            // From = 0. With the default 0.2, two presses reach 0.
            speedLevel -= SpeedLevelControlDataStep;
            if (SpeedLevelControlDataRange.IsBeforeRange(speedLevel)) return SpeedLevelControlDataRange.From;

            return speedLevel;
        }
    }
}
