/*
 * Holds the MPC path tracker's tuning values as public fields with defaults, plus properties
 * derived from them. The target speed comes from the chassis limit times a clamped ratio. The safe
 * road edges are the boundaries scaled by BoundaryVerifyFactor, with the right side negative
 * (defaults give 1.9 and -1.9). The search step counts come from T. GetDecentRatio maps a
 * remaining distance to a speed ratio that falls linearly between two distances, and ToString
 * prints every value, derived ones included. Derived properties are recomputed on each read, so
 * field edits show up immediately.
 */
using System;
using System.ComponentModel;
using System.Numerics;
using System.Text;
using Norvilin.Robobase.Component.Algorithm.PathTracker.Mpc.Tools;
using Norvilin.Robobase.Component.Coordinate.Frenet;

namespace Norvilin.Robobase.Component.Algorithm.PathTracker.Mpc.DateType
{
    [Serializable]
    public class NMpcParameter
    {
        public int N = 3;

        public int M = 2;

        /// <summary>
        /// BoundarySkipStep is ceil(T/3) + 1 and ObstacleSkipStep is ceil(T/4), so the default 20
        /// yields 8 and 5.
        /// </summary>
        public int T = 20;

        public double DT = 0.2;

        /// <summary>
        /// 车长
        /// </summary>
        public double L = 600.0 / 1000;

        /// <summary>
        /// 路径偏差权重
        /// </summary>
        public double PosWeight = 1.0;

        /// <summary>
        /// 角度偏差权重
        /// </summary>
        public double AngleWeight = 1.0;

        /// <summary>
        /// 终态路径权重
        /// </summary>
        public double FinalPosWeight = 1.0;

        /// <summary>
        /// 终态角度权重
        /// </summary>
        public double FinalAngleWeight = 1.0;

        /// <summary>
        /// 车辆的控制权重
        /// </summary>
        public double ControlWeight = 1.0;

        /// <summary>
        /// 控制量增量的权重
        /// </summary>
        public double DeltaControlWeight = 1.0;

        /// <summary>
        /// relax变量权重
        /// </summary>
        public double SigmaWeight = 1.0;

        /// <summary>
        /// 靠近障碍物的惩罚权重
        /// </summary>
        public double AvoidWeight = 0.3;

        /// <summary>
        /// 最低行驶速度
        /// </summary>
        public double MinSpeed = 0.0;

        /// <summary>
        /// 最大转角
        /// </summary>
        public double MaxSteer = 0.8726646259971648;

        /// <summary>
        /// 线加速度限制
        /// </summary>
        public double LinearAccelMax = 0.6;

        /// <summary>
        /// 角加速度限制
        /// </summary>
        public double AngularAccelMax = 0.1;

        /// <summary>
        /// 最大线速度
        /// </summary>
        public double MaxChassisVelocity = 1.0;

        /// <summary>
        /// Recomputed on each read; the defaults 1.0 × 0.5 give 0.5.
        /// </summary>
        public double MaxTargetSpeed => MaxChassisVelocity * TargetSpeedRatio;

        /// <summary>
        /// The initialiser writes the backing field directly, so only later assignments through
        /// TargetSpeedRatio are clamped.
        /// </summary>
        private double _targetSpeedRatio = 0.5;

        /// <summary>
        /// 目标速度系数
        /// </summary>
        public double TargetSpeedRatio
        {
            get => _targetSpeedRatio;
            // Out-of-range ratios are pinned to [0, 1]: 1.4 becomes 1 and -0.2 becomes 0.
            set => _targetSpeedRatio = MathExtend.Clamp(value, 0, 1);
        }

        /// <summary>
        /// 开始减速的距离
        /// </summary>
        public double StartDecentDistance = 3.0;

        /// <summary>
        /// 减速到最低的距离
        /// </summary>
        public double MinimumDecentDistance = 0.5;

        /// <summary>
        /// 最低速系数
        /// </summary>
        public double MinimumDecentRatio = 0.15f;

        /// <summary>
        /// 边界寻找步数
        /// </summary>
        public int BoundarySkipStep => (int)Math.Ceiling(T / 3.0) + 1;

        /// <summary>
        /// 道路左边界
        /// </summary>
        public double LeftBoundary = 2.0;

        /// <summary>
        /// 道路右边界
        /// </summary>
        public double RightBoundary = 2.0;

        /// <summary>
        /// 边界安全系数
        /// </summary>
        public double BoundaryVerifyFactor = 0.95;

        /// <summary>
        /// 边界安全距离（与机器人的物理大小无关）
        /// </summary>
        public double SafeMargin = 0.5;

        /// <summary>
        /// 安全的左边界
        /// </summary>
        public double LeftSafeBoundary => LeftBoundary * BoundaryVerifyFactor;

        /// <summary>
        /// 安全的右边界
        /// </summary>
        public double RightSafeBoundary => -RightBoundary * BoundaryVerifyFactor;

        /// <summary>
        /// 障碍寻找步数
        /// </summary>
        public int ObstacleSkipStep => (int)Math.Ceiling(T / 4.0);

        /// <summary>
        /// The two points (StartDecentDistance, TargetSpeedRatio) and (MinimumDecentDistance,
        /// MinimumDecentRatio) are passed through single precision to
        /// MpcUtils.VectorLinearRegression on every call, so edits to those fields take effect at
        /// once.
        /// </summary>
        public double GetDecentRatio(double currentDistance)
        {
            //速度衰减梯形计算（用于到点减速）
            var (ka, kb) =
                MpcUtils.VectorLinearRegression(new Vector2(Convert.ToSingle(StartDecentDistance),
                                                            Convert.ToSingle(TargetSpeedRatio)),
                                                new Vector2(Convert.ToSingle(MinimumDecentDistance),
                                                            Convert.ToSingle(MinimumDecentRatio)));

            // Taking ka and kb as the slope and intercept of the line through those points, the
            // defaults (3, 0.5) and (0.5, 0.15) give 0.14·d + 0.08. So d = 1.5 yields 0.29, while
            // d = 5 clamps to 0.5 and d = 0.2 clamps to 0.15.
            return MathExtend.Clamp(ka * currentDistance + kb, MinimumDecentRatio, TargetSpeedRatio);
        }

        /// <summary>
        /// Writes a header line and then one "Name: value" line per setting; the TargetSpeedRatio
        /// line also carries MaxTargetSpeed.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();

            sb.AppendLine("=== NMpcParameter ===");
            sb.AppendLine($"N: {N}");
            sb.AppendLine($"M: {M}");
            sb.AppendLine($"T: {T}");
            sb.AppendLine($"DT: {DT}");
            sb.AppendLine($"L: {L}");
            sb.AppendLine($"PosWeight: {PosWeight}");
            sb.AppendLine($"AngleWeight: {AngleWeight}");
            sb.AppendLine($"FinalPosWeight: {FinalPosWeight}");
            sb.AppendLine($"FinalAngleWeight: {FinalAngleWeight}");
            sb.AppendLine($"ControlWeight: {ControlWeight}");
            sb.AppendLine($"DeltaControlWeight: {DeltaControlWeight}");
            sb.AppendLine($"SigmaWeight: {SigmaWeight}");
            sb.AppendLine($"AvoidWeight: {AvoidWeight}");
            sb.AppendLine($"MinSpeed: {MinSpeed}");
            sb.AppendLine($"MaxSteer: {MaxSteer}");
            sb.AppendLine($"LinearAccelMax: {LinearAccelMax}");
            sb.AppendLine($"AngularAccelMax: {AngularAccelMax}");
            sb.AppendLine($"MaxChassisVelocity: {MaxChassisVelocity}");
            sb.AppendLine($"TargetSpeedRatio: {TargetSpeedRatio} (MaxTargetSpeed: {MaxTargetSpeed})");
            sb.AppendLine($"StartDecentDistance: {StartDecentDistance}");
            sb.AppendLine($"MinimumDecentDistance: {MinimumDecentDistance}");
            sb.AppendLine($"MinimumDecentRatio: {MinimumDecentRatio}");
            sb.AppendLine($"BoundarySkipStep: {BoundarySkipStep}");
            sb.AppendLine($"LeftBoundary: { LeftBoundary}");
            sb.AppendLine($"RightBoundary: {RightBoundary}");
            sb.AppendLine($"BoundaryVerifyFactor: {BoundaryVerifyFactor}");
            sb.AppendLine($"LeftSafeBoundary: {LeftSafeBoundary}");
            sb.AppendLine($"RightSafeBoundary: {RightSafeBoundary}");
            sb.AppendLine($"ObstacleSkipStep: {ObstacleSkipStep}");
            sb.AppendLine($"SafeMargin: {SafeMargin}");
            return sb.ToString();
        }
    }
}
