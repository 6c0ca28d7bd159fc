/*
 * Holds the tuning values of the path-tracking controller: horizon length, chassis speed and
 * steering limits, acceleration limits and the distances at which the chassis starts to slow down.
 * The speed ratio is clamped on every write. MaxTargetSpeed and GetDecentRatio recompute from the
 * current fields on each read, so a change to MaxChassisVelocity or the ratio takes effect at
 * once.
 */
using System;
using MathNet.Numerics.LinearAlgebra;
using System.Numerics;

using Norvilin.Robobase.Component.Ext;
using Norvilin.Robobase.Component.Algorithm.PathTracker.Mpc.Tools;
using TestKit;


namespace Norvilin.Robobase.Component.Algorithm.PathTracker.Mpc.DateType
{
	public class MpcParameter
	{
		// 时间步长参数
		public int T = 20;

		// 底盘运动参数
		public double MaxChassisVelocity = 1.0; // 底盘最大运动速度
		/// <summary>
		/// Backing field of TargetSpeedRatio; write it only through the property so the clamp to
		/// 0..1 is applied.
		/// </summary>
		private double _targetSpeedRatio = 0.5;     // 底盘目标运动速度占比

		// 最小运动速度
		public double MinSpeed;

		// 底盘目标运动速度（目标速度占比 * 最大底盘速度）
		public double MaxTargetSpeed => MaxChassisVelocity * TargetSpeedRatio;

		// 角度最大值
		public double MaxSteer = Math.PI / 180.0 * 50;

		// 梯形加速度速度设定
		public double LinearAccelMax = 0.6;
		public double AngularAccelMax = 0.1;

		// 开始触发运动趋缓和最小限制制动的设定
		public double StartDecentDistance = 3.0; // 启动运动趋缓的距离阈值
		public double MinimumDecentDistance = 0.5; // 最小运动趋缓的距离阈值
		public double TargetSpeedRatio // 底盘目标运动速度占比，范围限制在 0 到 1
		{
			get => _targetSpeedRatio;
			set => _targetSpeedRatio = MathExtend.Clamp(value, 0.0, 1.0);
		}
		public double MinimumDecentRatio = 0.15F; // 最小速度衰减比例

		// 权重矩阵
		public Matrix<double> Q;       // 状态误差权重矩阵
		public Matrix<double> Qf;      // 终端状态误差权重矩阵
		public Matrix<double> R;       // 控制输入权重矩阵
		public Matrix<double> P;       // Riccati 方程中间矩阵
		public Matrix<double> COT;     // 协态矩阵
		public double[] Lambda;        // 状态权重数组

		/// <summary>
		/// 设置控制器参数
		/// </summary>
		public void SetParameters(int stepT, double startDecentDistance, double targetSpeedRatio)
		{
			T = stepT;
			StartDecentDistance = startDecentDistance;
			// Assigned through the property, not the backing field, so the value passed in is
			// clamped like any other write.
			TargetSpeedRatio = targetSpeedRatio;
		}

		/// <summary>
		/// 获取衰减比例
		/// </summary>
		/// <param name="currentDistance">当前到初始点距离</param>
		/// <returns>当前衰减比例</returns>
		public double GetDecentRatio(double currentDistance)
		{
			(double startDecentCoefficient, double startDecentIntercept) = MpcUtils.VectorLinearRegression(
																	new Vector2((Convert.ToSingle(StartDecentDistance)), (Convert.ToSingle(TargetSpeedRatio))),
																	new Vector2((Convert.ToSingle(MinimumDecentDistance)), (Convert.ToSingle(MinimumDecentRatio))));

			// A straight line is fitted through (StartDecentDistance, TargetSpeedRatio) and
			// (MinimumDecentDistance, MinimumDecentRatio), evaluated at currentDistance and
			// clamped between the two ratios. With the defaults the slope is
			// (0.15-0.5)/(0.5-3.0)=0.14 and the intercept is 0.5-0.14*3=0.08. At 1.5 m the result
			// is 0.29; at 5 m the line gives 0.78, which is clamped to 0.5. If the two distances
			// are within 1e-6 of each other, the fit throws InvalidOperationException.
			return MathExtend.Clamp(startDecentCoefficient * currentDistance + startDecentIntercept, MinimumDecentRatio, TargetSpeedRatio);
		}
	}
}
