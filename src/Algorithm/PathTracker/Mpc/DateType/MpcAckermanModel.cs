using System;
using MathNet.Numerics.LinearAlgebra;

namespace Norvilin.Robobase.Component.Algorithm.PathTracker.Mpc.DateType
{
	/// <summary>
	/// Linearised discrete kinematic bicycle model with state x, y, θ and control v, φ, using
	/// forward Euler at DeltaTime.
	/// </summary>
	public class MpcAckermanModel
	{
		public double DeltaTime = 0.1;

		public double CarLength = 0.6;

		/// <summary>
		/// Static dimensions are shared by all instances. N counts the state entries and M counts
		/// the control entries.
		/// </summary>
		public static int N = 3;

		public static int M = 2;

		public MpcAckermanModel(double deltaT)
		{
			DeltaTime = deltaT;
		}

		public MpcAckermanModel(double deltaT, double carLength)
		{
			DeltaTime = deltaT;
			CarLength = carLength;
		}

		public void UpdateCarLength(double carLength)
		{
			CarLength = carLength;
		}

		/// <summary>
		/// 计算状态量的线化模型中的离散状态空间矩阵
		/// </summary>
		/// <returns></returns>
		public (Matrix<double>, Matrix<double>, Matrix<double>) GetLinearModel(Matrix<double> x_bar, Matrix<double> u_bar)
		{
			// 提取线性点的状态值
			double x = x_bar[0, 0];         // 当前位置的 x 坐标
			double y = x_bar[1, 0];         // 当前位置的 y 坐标
			double theta = x_bar[2, 0];     // 当前航向角 theta

			// 提取控制输入
			double v = u_bar[0, 0];         // 当前线速度 v
			double phi = u_bar[1, 0];       // 当前转角 phi

			// 生成 Jacobian 矩阵 A'
			Matrix<double> A_d = Matrix<double>.Build.Dense(3, 3); // 初始化 3x3 的状态矩阵
			A_d[0, 2] = -v * Math.Sin(theta);  // ∂f1/∂θ：位置增量对航向角的导数
			A_d[1, 2] = v * Math.Cos(theta);  // ∂f2/∂θ：位置增量对航向角的导数

			// 使用离散差分公式计算 A
			Matrix<double> A = Matrix<double>.Build.DenseIdentity(3) + DeltaTime * A_d;

			// 生成 Jacobian 矩阵 B'
			Matrix<double> B_d = Matrix<double>.Build.Dense(3, 2); // 初始化 3x2 的输入矩阵
			B_d[0, 0] = Math.Cos(theta);       // ∂f1/∂v：位置增量对线速度的导数
			B_d[1, 0] = Math.Sin(theta);       // ∂f2/∂v：位置增量对线速度的导数
			B_d[2, 0] = Math.Tan(phi) / CarLength; // ∂f3/∂v：航向角对线速度的导数
			// Uses d(tan φ)/dφ = 1/cos²φ, which becomes undefined as φ approaches ±π/2.
			B_d[2, 1] = v / (CarLength * Math.Pow(Math.Cos(phi), 2));  // ∂f3/∂φ：航向角对转角的导数

			// 使用离散差分公式计算 B
			Matrix<double> B = DeltaTime * B_d;

			// 生成非线性状态方程向量 f(x, u)
			Vector<double> f = Vector<double>.Build.Dense(new[]
			{
			v * Math.Cos(theta),                // 非线性位置增量：dx/dt
			v * Math.Sin(theta),                // 非线性位置增量：dy/dt
			v * Math.Tan(phi) / CarLength     // 非线性航向增量：dθ/dt
			});

			// 计算 C_t'
			Matrix<double> C_t_ = Matrix<double>.Build.Dense(3, 1); // 初始化 3x1 矩阵
			for (int i = 0; i < 3; i++)
			{
				// Affine offset dt*(f - A_d*x̄ - B_d*ū), so that A*x + B*u + C reproduces the
				// Euler step x̄ + dt*f exactly at the linearisation point.
				C_t_[i, 0] = DeltaTime * (f[i] - (A_d[i, 0] * x + A_d[i, 1] * y + A_d[i, 2] * theta) - (B_d[i, 0] * v + B_d[i, 1] * phi));
			}

			return (A, B, C_t_);
		}
	}
}
