/*
 * Converts between the controller's geometry and motion types and the flat arrays used by the
 * nonlinear optimiser. The optimiser's vector holds T+1 poses of three values (x, y, heading),
 * followed by T controls of two values (speed, steering). GetNMpcInitialState builds this vector,
 * and GetEstimatePoseArray and GetAckermanMotion read it back. Headings are unwrapped along the
 * path so that angle errors stay continuous. The two line-fitting helpers supply the slope and
 * intercept used by MpcParameter.GetDecentRatio.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Norvilin.Robobase.Geometry;
using Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype;
using Norvilin.Robobase.Component.Algorithm.LidarDetection.DataType;
using Norvilin.Robobase.Component.Algorithm.PathTracker.Mpc.DateType;
using static alglib;
using MathNet.Numerics.LinearAlgebra;
using TestKit;

// 添加 Pose2D 扩展方法的 using 
using Norvilin.Robobase.Component.Ext;

namespace Norvilin.Robobase.Component.Algorithm.PathTracker.Mpc.Tools
{
	public static class MpcUtils
	{
		/// <summary>
		/// For each index, the line equation of referPath[i] is evaluated at the position of
		/// estimatePath[i], which gives a signed value. The loop length comes from estimatePath, so
		/// referPath needs at least as many entries.
		/// </summary>
		public static double[] ComputeProjectionLengthToReferPath(Pose2D[] referPath, Pose2D[] estimatePath)
		{
			int n = estimatePath.Length;

			double[] distances = new double[n];

			for (int i = 0; i < n; i++)
			{
				(double A, double B, double C) = referPath[i].ConvertToLineEquation(false);

				// 计算投影长度
				double projectionLength = estimatePath[i].Position.X * A + estimatePath[i].Position.Y * B + C;

				distances[i] = projectionLength;
			}

			return distances;
		}

		/// <summary>
		/// 将 Pose2D[] 转换为数组存储
		/// </summary>
		/// <param name="referPath"></param>
		/// <returns></returns>
		public static double[] ConvertReferPathToArray(Pose2D[] referPath)
		{
			// The output is flat, three values per pose: [A0,B0,C0,A1,B1,C1,...].
			// NMpcMotionControl reads it as _referAbc[i*3+k] for i up to T, so the path must have
			// T+1 poses.
			List<double> data = new();
			foreach (Pose2D pose in referPath)
			{
				(double A, double B, double C) = pose.ConvertToLineEquation(false);
				data.Add(A);
				data.Add(B);
				data.Add(C);
			}

			return data.ToArray();
		}

		/// <summary>
		/// 根据当前位姿、参考路径位姿数组和猜测运动数组计算初始状态量 x0
		/// </summary>
		/// <param name="curPose">当前位姿</param>
		/// <param name="referPose">参考路径位姿数组</param>
		/// <param name="guessMotion">猜测控制量数组</param>
		/// <returns>初始状态量 x0 向量</returns>
		public static double[] GetNMpcInitialState(Pose2D curPose, Pose2D[] referPose,
			RobotAckermanMotion[] guessMotion)
		{
			// 检查猜测量和参考量长度是否匹配
			if (referPose.Length - 1 != guessMotion.Length)
			{
				Logger.Trace("猜测量和参考量长度不匹配");
				return null;
			}

			// These values must match the layout that GetEstimatePoseArray and GetAckermanMotion
			// use to read the vector back.
			int N = 3; // 状态量维度，这里固定为 3
			int M = 2; // 控制量维度，这里固定为 2
			int T = guessMotion.Length; // 预测步长等于控制量的个数

			int xDim = N * (T + 1);
			int uDim = M * T;
			// With T=2, xDim=9 and uDim=4, so the length is 13. The states occupy 0..8 and the
			// controls occupy 9..12.
			double[] x0 = new double[xDim + uDim];

			// 初始化状态量的第一个 3 个值为当前位姿
			x0[0] = curPose.Position.X;
			x0[1] = curPose.Position.Y;
			x0[2] = curPose.Direction;

			// 角度修正
			double[,] poseArray = DirectionComplement(curPose, referPose);
			for (int i = 0; i < T; i++)
			{
				x0[(i + 1) * N] = poseArray[i + 1, 0];
				x0[(i + 1) * N + 1] = poseArray[i + 1, 1];
				x0[(i + 1) * N + 2] = poseArray[i + 1, 2];
			}

			// 初始化控制量的值
			for (int i = 0; i < T; i++)
			{
				x0[xDim + i * M] = guessMotion[i].V;
				x0[xDim + i * M + 1] = guessMotion[i].Theta;
			}

			return x0;
		}

		/// <summary>
		/// 将障碍物列表转换为矩阵表示
		/// </summary>
		/// <param name="obstacles">障碍物数组</param>
		/// <returns>障碍物矩阵</returns>
		public static double[,] ObstacleToMatrix(GridObstacle[] obstacles)
		{
			// Each row is [x, y, radius]. NMpcMotionControl.Calculate counts obstacles as
			// Length/3, which depends on these three columns. An empty input gives a 0x3 array,
			// which means no obstacles.
			double[,] data = new double[obstacles.Count(), 3];

			int n = 0;
			foreach (GridObstacle obstacle in obstacles)
			{
				data[n, 0] = obstacle.Center.Position.X;
				data[n, 1] = obstacle.Center.Position.Y;
				data[n, 2] = obstacle.Radius;

				n++;
			}

			return data;
		}

		/// <summary>
		/// Each heading becomes the previous corrected heading plus MathExtend.AngleDifference to
		/// the raw heading. The corrections therefore chain pose to pose rather than being taken
		/// against initialPose alone. initialPose only seeds the angle; its position is not stored,
		/// and row i corresponds to poses[i].
		/// </summary>
		public static double[,] DirectionComplement(Pose2D initialPose, Pose2D[] poses)
		{
			double[,] data = new double[poses.Length, 3];            // 存储修正后的姿态

			double curAngle = initialPose.Direction;                 // 修正后的累积方向角
			int index = 0;
			foreach (Pose2D pose in poses)
			{
				double newAngle = AngleDePeriod(curAngle, pose.Direction);

				data[index, 0] = pose.Position.X;
				data[index, 1] = pose.Position.Y;
				data[index, 2] = newAngle;
				curAngle = newAngle;

				index++;
			}

			return data;
		}

		/// <summary>
		/// 将满足 RobotMotion 数组转换为矩阵表示
		/// </summary>
		/// <param name="motions"></param>
		/// <returns></returns>
		public static double[,] MotionToMatrix(RobotAckermanMotion[] motions)
		{
			int len = motions.Length;
			double[,] data = new double[len, 2];

			for (int i = 0; i < len; i++)
			{
				data[i, 0] = motions[i].V;
				data[i, 1] = motions[i].Theta;
			}

			return data;
		}

		/// <summary>
		/// 将单个 RobotMotion 控制量转换为数组表示
		/// </summary>
		/// <param name="motions"></param>
		/// <returns></returns>
		public static double[] MotionToMatrix(RobotAckermanMotion motions)
		{
			return new double[] { motions.V, motions.Theta };
		}

		/// <summary>
		/// Pose2D 转换为矩阵表示
		/// </summary>
		/// <param name="pose"></param>
		/// <returns></returns>
		public static double[] PoseToArray(Pose2D pose)
		{
			return new double[] { pose.Position.X, pose.Position.Y, pose.Direction };
		}

		/// <summary>
		/// 将给定一维数组转化为一个状态量数组
		/// </summary>
		/// <param name="x">数据数组</param>
		/// <param name="N">状态量长度</param>
		/// <param name="T">步长</param>
		/// <returns>Pose2D[]类型的状态量数组</returns>
		public static Pose2D[] GetEstimatePoseArray(double[] x, int N, int T)
		{
			// This is the inverse of the state part of GetNMpcInitialState: it reads T+1 triples
			// starting at index 0.
			return Enumerable.Range(0, T + 1).Select(t => new Pose2D(x[t * N], x[t * N + 1], x[t * N + 2])).ToArray();
		}

		/// <summary>
		/// 将给定一维数组转化为一个控制量数组
		/// </summary>
		/// <param name="x">数据数组</param>
		/// <param name="N">状态量长度</param>
		/// <param name="M">控制量长度</param>
		/// <param name="T">控制量总长度</param>
		/// <returns></returns>
		public static RobotAckermanMotion[] GetAckermanMotion(double[] x, int N, int M, int T)
		{
			// Controls start after the (T+1)*N state block. With T=2, N=3 and M=2, the pairs are
			// read from indices 9,10 and 11,12.
			return Enumerable.Range(0, T).Select(i => new RobotAckermanMotion(x[(T + 1) * N + i * M], x[(T + 1) * N + i * M + 1])).ToArray();
		}

		/// <summary>
		/// 计算猜测量中的平均前向速度
		/// </summary>
		/// <param name="motions">猜测量运动数组</param>
		/// <returns>猜测量平均前向速度</returns>
		public static double GetGuessMotionsAverageSpeed(RobotAckermanMotion[] motions)
		{
			// Enumerable.Average throws InvalidOperationException on an empty array.
			return motions.Average(motion => motion.V);
		}

		/// <summary>
		/// 创建一个猜测量运动数组
		/// </summary>
		/// <param name="t">步长</param>
		/// <param name="maxSpeed">速度</param>
		/// <returns>猜测量运动数组</returns>
		public static RobotAckermanMotion[] GetGuessAckermanMotionArray(int t, double maxSpeed)
		{
			return Enumerable.Range(0, t).Select(_ => new RobotAckermanMotion(maxSpeed, 0)).ToArray();
		}

		/// <summary>
		/// 生成距离数组
		/// </summary>
		/// <param name="t">距离数量</param>
		/// <param name="maxSpeed">前进速度（单位：米/秒）</param>
		/// <param name="deltaTime">时间间隔（单位：秒）</param>
		/// <returns></returns>
		public static double[] GetTargetDistanceArray(int t, double maxSpeed, double deltaTime)
		{
			// Each step is the distance covered in one interval; for example, 0.5 m/s * 0.1 s =
			// 0.05 m.
			return Enumerable.Range(0, t).Select(_ => maxSpeed * deltaTime).ToArray();
		}

		/// <summary>
		/// 将二维数组转换为矩阵形式
		/// </summary>
		/// <param name="array"></param>
		/// <returns></returns>
		public static Matrix<double> ConvertToMatrix(double[,] array)
		{
			return Matrix<double>.Build.DenseOfArray(array);
		}

		/// <summary>
		/// 展示优化信息
		/// </summary>
		/// <param name="x"></param>
		/// <param name="rep"></param>
		/// <param name="N"></param>
		/// <param name="M"></param>
		/// <param name="T"></param>
		public static void DisplayMinqpReport(double[] x, minqpreport rep, int N, int M, int T)
		{
			int xDim = N * (T + 1);
			int uDim = M * T;

			// 提取主优化变量部分
			double[] xOpt = x.Take(xDim).ToArray();
			// The vector is split using the same state-then-control layout as GetNMpcInitialState.
			// Each value is logged on its own Trace line.
			double[] uOpt = x.Skip(xDim).Take(uDim).ToArray();

			// 打印状态量
			Logger.Trace("状态量:");
			for (int t = 0; t <= T; t++)
			{
				Logger.Trace($"时间步 {t}: ");
				for (int i = 0; i < N; i++)
				{
					Logger.Trace($"{xOpt[t * N + i]:F3} ");
				}
			}

			// 打印控制量
			Logger.Trace("控制量:");
			for (int t = 0; t < T; t++)
			{
				Logger.Trace($"时间步 {t}: ");
				for (int i = 0; i < M; i++)
				{
					Logger.Trace($"{uOpt[t * M + i]:F3} ");
				}
			}

			// 打印优化报告
			Logger.Trace($"优化报告:");
			Logger.Trace($"收敛状态 (TerminationType): {rep.terminationtype}");
			Logger.Trace($"内部迭代次数 (InnerIterationsCount): {rep.inneriterationscount}");
			Logger.Trace($"外部迭代次数 (OuterIterationsCount): {rep.outeriterationscount}");
			Logger.Trace($"Cholesky 分解次数 (NCholesky): {rep.ncholesky}");
			Logger.Trace($"矩阵-向量乘积次数 (NMV): {rep.nmv}");
			Logger.Trace($"目标函数值 (F): {rep.f}");
		}

		/// <summary>
		///将 angle2 展开为与 angle1 连续的角度值
		/// </summary>
		/// <param name="angle1"></param>
		/// <param name="angle2"></param>
		/// <returns>angle1 加上两角之差</returns>
		public static double AngleDePeriod(double angle1, double angle2)
		{
			double diff = MathExtend.AngleDifference(angle1, angle2);
			// The result equals angle1 plus the difference, so it lies near angle1 rather than in
			// a fixed range.
			return angle1 + diff;
		}

		/// <summary>
		/// 计算两点之间的直线方程系数，并返回斜率和截距
		/// </summary>
		/// <param name="p1">第一个点</param>
		/// <param name="p2">第二个点</param>
		/// <returns>直线方程系数（斜率A和截距B）</returns>
		public static (double A, double B) VectorLinearRegression(Vector2 p1, Vector2 p2)
		{
			// 计算斜率 A 和截距 B
			if (Math.Abs(p1.X - p2.X) < 1e-6) // 垂直线的情况，避免除以 0
			{
				throw new InvalidOperationException("垂直线无法用 y = kx + b 表示");
			}

			// Vector2 components are float, so the slope and intercept are computed in single
			// precision and widened to double on return.
			float A = (p2.Y - p1.Y) / (p2.X - p1.X); // 斜率
			float B = p1.Y - A * p1.X; // 截距

			return (A, B);
		}

		/// <summary>
		/// 计算一组点的最小二乘线性回归直线方程系数（斜率和截距）
		/// </summary>
		/// <param name="points">点的集合</param>
		/// <returns>直线方程系数（斜率A和截距B）</returns>
		public static (double A, double B) VectorLinearRegression(IEnumerable<Vector2> points)
		{
			if (points == null)
			{
				throw new ArgumentNullException(nameof(points));
			}

			// 将输入数据转换为列表
			var pointList = points.ToList();

			int n = pointList.Count;
			if (n < 2)
			{
				throw new ArgumentException("至少需要两个点来进行线性回归");
			}

			// With exactly two points, the result is the exact line through them, so a vertical
			// pair throws from the two-point overload.
			if (n == 2)
			{
				// 如果只有两个点，直接解通过两点的直线方程
				return VectorLinearRegression(pointList[0], pointList[1]);
			}

			// 最小二乘法求解斜率 A 和截距 B
			double sumX = 0;
			double sumY = 0;
			double sumXY = 0;
			double sumXX = 0;

			foreach (var point in pointList)
			{
				sumX += point.X;
				sumY += point.Y;
				sumXY += point.X * point.Y;
				sumXX += point.X * point.X;
			}

			// The denominator is zero when all X values are equal. For the points (0,0), (1,1),
			// (2,3): n=3, ΣX=3, ΣY=4, ΣXY=7 and ΣXX=5, so the denominator is 15-9=6.
			double denominator = n * sumXX - sumX * sumX;
			if (Math.Abs(denominator) < 1e-10) // 防止分母为零
			{
				throw new InvalidOperationException("点过于接近，无法进行线性回归");
			}

			// Continuing the example, A=(21-12)/6=1.5 and B=(4*5-3*7)/6≈-0.167, which matches the
			// mean Y of 4/3 minus 1.5 times the mean X of 1.
			double A = (n * sumXY - sumX * sumY) / denominator; // 斜率
			double B = (sumY * sumXX - sumX * sumXY) / denominator; // 截距

			return (A, B);
		}
	}
}
