using System;
using Norvilin.Robobase.Component.Algorithm.PathTracker.Mpc.DateType;
using static alglib;
using MathNet.Numerics.LinearAlgebra;

namespace Norvilin.Robobase.Component.Algorithm.PathTracker.Mpc.Tools
{
	/// <summary>
	/// 非线性控制器类
	/// </summary>
	public class NMpcMotionControl
	{
		private double[] _bndl;          // 边界下限
		private double[] _bndu;          // 边界上限
		private minnlcstate _state;       // 优化状态
		private double[,] _xRef;               // 参考路径
		private NMpcParameter _param;           // 参数
		private double[] _nLower;
		private double[] _nUpper;
		private double[] _scale;

		/// <summary>
		/// Stays zero until Calculate runs, so the constructor sizes the constraint bounds with no
		/// obstacle rows.
		/// </summary>
		private int _obstacleNum;                 // 施加的方向距离约束
		private double[,] _obstacles;             // 障碍物列表

		/// <summary>
		/// Must be set before Calculate, with at least 3*(T+1) entries, because the boundary
		/// constraints index it per step.
		/// </summary>
		private double[] _referAbc;

		/// <summary>
		/// 优化变量的个数
		/// </summary>
		public int varCount => _param.N * (_param.T + 1) + _param.M * _param.T;

		/// <summary>
		/// 更新Abc参数
		/// </summary>
		/// <param name="abc"></param>
		public void UpdateReferAbc(double[] abc)
		{
			_referAbc = abc;
		}

		/// <summary>
		/// 非线性控制器类构造函数
		/// </summary>
		/// <param name="param">参数实例</param>
		public NMpcMotionControl(NMpcParameter param)
		{
			_param = param;
			(_bndl, _bndu) = GenerateInitialBoundary();
			// Bounds are also rebuilt in Calculate once the obstacle count is known. This call
			// only gives a valid initial size.
			SetConstraintsBoundary(_obstacleNum);

			// 初始化尺度矩阵
			_scale = new double[varCount];
			int i;
			for (i = 0; i < _param.T + 1; i++)
			{
				_scale[i * _param.N] = 1;
				_scale[i * _param.N + 1] = 1;
				_scale[i * _param.N + 2] = 1;
			}
			for (i = 0; i < _param.T; i++)
			{
				_scale[_param.N * (_param.T + 1) + i * _param.M] = 1;
				_scale[_param.N * (_param.T + 1) + i * _param.M + 1] = 1;
			}
		}

		/// <summary>
		/// 设置不等式约束边际
		/// </summary>
		/// <param name="obstacleNum">障碍物</param>
		public void SetConstraintsBoundary(int obstacleNum)
		{
			// Only T*N dynamics equalities are written by the callback, yet (T+1)*N slots are
			// reserved here. The bound order must match the fi row order: dynamics, then
			// acceleration, then lane, then obstacles.
			int bndNum1 = (_param.T + 1) * _param.N;                // 状态量运动学等式约束数
			// Four rows for each adjacent control pair: speed up, speed down, steer up and steer
			// down, for steps 1 through T-1.
			int bndNum2 = 4 * (_param.T - 1);                       // 控制量梯形规划约束数
			int bndNum3 = _param.T + 1 - _param.BoundarySkipStep;   // 左右边界约束数
			int bndNum4 = obstacleNum * (_param.T - _param.ObstacleSkipStep);     // 障碍物约束数

			_nLower = new double[bndNum1 + bndNum2 + bndNum3 + bndNum4];                     // 不等式的约束下边界初始化
			_nUpper = new double[bndNum1 + bndNum2 + bndNum3 + bndNum4];                     // 不等式的约束上边界初始化

			// 状态量运动学等式约束
			int index = 0;
			int i;
			for (i = 0; i < bndNum1; i++)
			{
				_nLower[index + i] = 0;
				_nUpper[index + i] = 0;
			}
			index += bndNum1;

			// 控制量加速度约束
			for (i = 0; i < bndNum2; i++)
			{
				// The rows are written as the change minus the limit, so an upper bound of 0 means
				// the change stays within the limit times DT.
				_nLower[index + i] = double.NegativeInfinity;
				_nUpper[index + i] = 0;
			}
			index += bndNum2;

			// 将左右边界约束添加到约束列表中（通过范围约束进行添加）
			for (i = 0; i < bndNum3; i++)
			{
				// The lane row is a product of the two edge margins, and it is non-negative when
				// the point lies between the edges or outside both.
				_nLower[index + i] = 0;
				_nUpper[index + i] = double.PositiveInfinity;
			}
			index += bndNum3;

			// 将方向距离约束添加到约束列表中
			for (int i1 = 0; i1 < obstacleNum; i1++)
			{
				for (int i2 = _param.ObstacleSkipStep; i2 < _param.T; i2++)
				{
					_nLower[index + i1 * (_param.T - _param.ObstacleSkipStep) +
							(i2 - _param.ObstacleSkipStep)] = 0;
					_nUpper[index + i1 * (_param.T - _param.ObstacleSkipStep) +
							(i2 - _param.ObstacleSkipStep)] = double.PositiveInfinity;
				}
			}
		}

		/// <summary>
		/// 非线性控制器计算函数
		/// </summary>
		/// <param name="curPose">当前状态 </param>
		/// <param name="refPath">参考状态 </param>
		/// <param name="xInitial">初始猜测状态</param>
		/// <param name="obstacles">障碍物矩阵</param>
		/// <param name="xOpt">优化后状态</param>
		/// <param name="rep">优化后报告</param>
		/// <returns></returns>
		public bool Calculate(double[] curPose, double[,] refPath, double[] xInitial, double[,] obstacles, out double[] xOpt, out minnlcreport rep)
		{
			_obstacleNum = 0;

			if (obstacles != null)
			{
				// Each obstacle row has 3 columns, so the element count divided by 3 gives the
				// number of rows.
				_obstacleNum = obstacles.Length / 3;
				_obstacles = obstacles;
			}

			SetConstraintsBoundary(_obstacleNum);

			// 1. 初始化优化状态
			minnlccreate(varCount, xInitial, out _state);

			// 2. 设置优化选项
			minnlcsetcond(_state, 0.0001, 10);
			minnlcsetscale(_state, _scale);
			minnlcsetalgosqp(_state);
			minnlcsetnlc2(_state, _nLower, _nUpper);

			// Must run before minnlcsetbc because it writes into the same _bndl and _bndu arrays.
			// Pinning the first pose to the current pose makes state 0 a constant.
			FixInitialPose(curPose);
			minnlcsetbc(_state, _bndl, _bndu);

			// 设置参考路径
			_xRef = refPath;

			// 3. 执行优化
			minnlcoptimize(_state, FvecCallbackWithJacobi, null, null);

			// 4. 获取优化结果
			minnlcresults(_state, out xOpt, out rep);

			return rep.terminationtype > 0;
		}

		/// <summary>
		/// 生成初始边界值
		/// </summary>
		/// <returns></returns>
		public (double[] Bndl, double[] Bndu) GenerateInitialBoundary()
		{
			// 初始化上界和下界数组
			double[] bndl = new double[varCount];
			double[] bndu = new double[varCount];

			// 所有值都初始化为 None（表示无边界）
			for (int i = 0; i < varCount; i++)
			{
				bndl[i] = double.NegativeInfinity; // 设置下界为负无穷
				bndu[i] = double.PositiveInfinity; // 设置上界为正无穷
			}

			// 根据约束条件进行边界赋值
			for (int i = 0; i < _param.T; i++)
			{
				// Bounds apply only to control slots, and the state slots stay unbounded apart
				// from the pinned initial pose.
				bndl[_param.N * (_param.T + 1) + i * _param.M] = _param.MinSpeed; // 负前进速度
				bndu[_param.N * (_param.T + 1) + i * _param.M] = _param.MaxTargetSpeed; // 目标线速度

				bndl[_param.N * (_param.T + 1) + i * _param.M + 1] = -_param.MaxSteer; // 负转向角
				bndu[_param.N * (_param.T + 1) + i * _param.M + 1] = _param.MaxSteer; // 正转向角
			}

			return (bndl, bndu);
		}

		/// <summary>
		/// 固定起始位姿
		/// </summary>
		/// <param name="curPose">当前位姿</param>
		public void FixInitialPose(double[] curPose)
		{
			for (int i = 0; i < 3; i++)
			{
				_bndl[i] = curPose[i];
				_bndu[i] = curPose[i];
			}
		}

		/// <summary>
		/// 根据速度来调节上下边界限制
		/// </summary>
		/// <param name="maxSpeed">最大速度</param>
		/// <param name="maxSteer">最大转向角</param>
		public void UpdateMaxSpeed(double maxSpeed, double maxSteer)
		{
			// Changes take effect at the next Calculate, since that call passes these arrays to
			// the solver.
			for (int i = 0; i < _param.T; i++)
			{
				_bndl[_param.N * (_param.T + 1) + i * _param.M] = _param.MinSpeed; // 负前进速度
				_bndu[_param.N * (_param.T + 1) + i * _param.M] = maxSpeed; // 目标线速度

				_bndl[_param.N * (_param.T + 1) + i * _param.M + 1] = -maxSteer; // 负转向角
				_bndu[_param.N * (_param.T + 1) + i * _param.M + 1] = maxSteer; // 正转向角
			}
		}

		/// <summary>
		/// 回调函数，用于实现非线性优化模型及其雅可比矩阵
		/// </summary>
		/// <param name="z">优化变量，包括状态量 x 和控制量 u 的拼接</param>
		/// <param name="fi">目标函数及约束函数值的输出数组</param>
		/// <param name="jac">雅可比矩阵的输出</param>
		/// <param name="obj">附加的用户参数（未使用）</param>
		private void FvecCallbackWithJacobi(double[] z, double[] fi, double[,] jac, object obj)
		{
			// 1. 初始化 fi（目标函数和约束函数值）
			for (int i = 0; i < fi.Length; i++)
			{
				fi[i] = 0; // 将目标函数和约束函数输出值清零
			}

			// 初始化 jac（雅可比矩阵）
			for (int i = 0; i < jac.GetLength(0); i++)
			{
				for (int j = 0; j < jac.GetLength(1); j++)
				{
					jac[i, j] = 0; // 将雅可比矩阵清零
				}
			}

			// 目标函数：以x的第一行为初始量，接下来将其作为常数项处理
			// 2. 计算目标函数输出值和雅可比矩阵
			double cost = 0.0;

			// 累加 1 到 T-1 时刻的状态偏差
			for (int i = 1; i < _param.T; i++)
			{
				// 计算当前状态 x_t 和参考状态 x_ref 的偏差
				double e_x = z[i * _param.N] - _xRef[i, 0];
				double e_y = z[i * _param.N + 1] - _xRef[i, 1];
				double e_theta = z[i * _param.N + 2] - _xRef[i, 2];

				// 累加目标函数值：状态偏差的平方差
				cost += _param.PosWeight * e_x * e_x + _param.PosWeight * e_y * e_y + _param.AngleWeight * e_theta * e_theta;

				// 雅可比矩阵赋值：目标函数对状态量的偏导数
				jac[0, i * _param.N] += 2 * _param.PosWeight * e_x; // 目标函数对 x 的偏导
				jac[0, i * _param.N + 1] += 2 * _param.PosWeight * e_y; // 目标函数对 y 的偏导
				jac[0, i * _param.N + 2] += 2 * _param.AngleWeight * e_theta; // 目标函数对 θ 的偏导
			}

			// 计算运动控制量（速度和转角）的平方差和累计计算
			for (int i = 0; i < _param.T - 1; i++)
			{
				int baseIndex = (_param.T + 1) * _param.N + i * _param.M; // 控制量的基准索引

				// 当前时刻的速度 v_t 和转角 θ_t
				double vt = z[baseIndex];
				double thetaT = z[baseIndex + 1];

				// 累加到目标函数值中：控制量的平方差
				cost += _param.ControlWeight * vt * vt + _param.SigmaWeight * thetaT * thetaT;

				// 雅可比矩阵赋值：目标函数对控制量的偏导数
				jac[0, baseIndex] += 2 * _param.ControlWeight * vt; // 目标函数对 v_t 的偏导
				jac[0, baseIndex + 1] += 2 * _param.SigmaWeight * thetaT; // 目标函数对 θ_t 的偏导
			}

			// 计算控制量增量的平方差，并考虑权重
			for (int i = 0; i < _param.T - 1; i++)
			{
				int currentIndex = (_param.T + 1) * _param.N + i * _param.M; // 当前时刻的控制量索引
				int nextIndex = (_param.T + 1) * _param.N + (i + 1) * _param.M; // 下一时刻的控制量索引

				// 当前控制量和下一个控制量的差值
				double v_diff = z[currentIndex] - z[nextIndex];
				double theta_diff = z[currentIndex + 1] - z[nextIndex + 1];

				// 累加到目标函数值中：控制量增量的平方差
				cost += _param.DeltaControlWeight * v_diff * v_diff + _param.DeltaControlWeight * theta_diff * theta_diff;

				// 雅可比矩阵赋值：目标函数对控制量增量的偏导数
				jac[0, currentIndex] += 2 * _param.DeltaControlWeight * v_diff; // 目标函数对当前 v 的偏导
				jac[0, nextIndex] -= 2 * _param.DeltaControlWeight * v_diff; // 目标函数对下一个时刻 v 的偏导
				jac[0, currentIndex + 1] += 2 * _param.DeltaControlWeight * theta_diff; // 目标函数对当前 θ 的偏导
				jac[0, nextIndex + 1] -= 2 * _param.DeltaControlWeight * theta_diff; // 目标函数对下一个时刻 θ 的偏导
			}

			// 计算末状态约束（与参考状态的偏差）
			{
				// 末状态偏差
				double e_x = z[_param.T * _param.N] - _xRef[_param.T, 0];
				double e_y = z[_param.T * _param.N + 1] - _xRef[_param.T, 1];
				double e_theta = z[_param.T * _param.N + 2] - _xRef[_param.T, 2];

				// 添加到目标函数值中：末状态的偏差平方
				cost += _param.FinalPosWeight * e_x * e_x + _param.FinalPosWeight * e_y * e_y + _param.FinalAngleWeight * e_theta * e_theta;

				// 雅可比矩阵赋值：目标函数对末状态量的偏导数
				jac[0, _param.T * _param.N] += 2 * _param.FinalPosWeight * e_x; // 目标函数对末状态 x 的偏导
				jac[0, _param.T * _param.N + 1] += 2 * _param.FinalPosWeight * e_y; // 目标函数对末状态 y 的偏导
				jac[0, _param.T * _param.N + 2] += 2 * _param.FinalAngleWeight * e_theta; // 目标函数对末状态 θ 的偏导
			}

			// 设置目标函数的输出值
			fi[0] = cost;

			// 阿克曼等速运动约束等式添加
			for (int i = 0; i < _param.T; i++)
			{
				int currentXIndex = i * _param.N; // 当前状态索引
				int currentUIndex = (_param.T + 1) * _param.N + i * _param.M; // 当前控制量索引

				// 当前状态量和控制量
				double x_t = z[currentXIndex];
				double y_t = z[currentXIndex + 1];
				double theta_t = z[currentXIndex + 2];

				double v_t = z[currentUIndex];
				double sigma_t = z[currentUIndex + 1];

				// 下一时刻状态量
				double next_x = z[(i + 1) * _param.N];
				double next_y = z[(i + 1) * _param.N + 1];
				double next_theta = z[(i + 1) * _param.N + 2];

				// 预测误差
				double predictedX = x_t + v_t * Math.Cos(theta_t) * _param.DT; // x 预测
				double predictedY = y_t + v_t * Math.Sin(theta_t) * _param.DT; // y 预测
				double predictedTheta = theta_t + v_t * Math.Tan(sigma_t) * _param.DT / _param.L; // theta 预测

				// 设置约束函数值：当前状态量与预测状态量的误差
				fi[1 + i * _param.N] = next_x - predictedX; // x 的约束误差
				fi[1 + i * _param.N + 1] = next_y - predictedY; // y 的约束误差
				fi[1 + i * _param.N + 2] = next_theta - predictedTheta; // theta 的约束误差

				// 更新雅可比矩阵
				jac[1 + i * _param.N, (i + 1) * _param.N] = 1; // x 对下一个时刻状态 x 的偏导
				jac[1 + i * _param.N, currentXIndex] = -1; // x 对当前时刻状态 x 的偏导
				jac[1 + i * _param.N, currentXIndex + 2] = v_t * Math.Sin(theta_t) * _param.DT; // x 对 theta 的偏导

				jac[1 + i * _param.N, currentUIndex] = -Math.Cos(theta_t) * _param.DT; // x 对 v 的偏导

				jac[1 + i * _param.N + 1, (i + 1) * _param.N + 1] = 1; // y 对下一个时刻状态 y 的偏导
				jac[1 + i * _param.N + 1, currentXIndex + 1] = -1; // y 对当前时刻状态 y 的偏导
				jac[1 + i * _param.N + 1, currentXIndex + 2] = -v_t * Math.Cos(theta_t) * _param.DT; // y 对 theta 的偏导
				jac[1 + i * _param.N + 1, currentUIndex] = -Math.Sin(theta_t) * _param.DT; // y 对 v 的偏导

				jac[1 + i * _param.N + 2, (i + 1) * _param.N + 2] = 1; // theta 对下一个时刻状态 theta 的偏导
				jac[1 + i * _param.N + 2, currentXIndex + 2] = -1; // theta 对当前时刻状态 theta 的偏导
				jac[1 + i * _param.N + 2, currentUIndex] = -Math.Tan(sigma_t) * _param.DT / _param.L; // theta 对 v 的偏导
				// Derivative of tan is 1 + tan², so the gradient grows without bound as steering
				// approaches ±π/2.
				jac[1 + i * _param.N + 2, currentUIndex + 1] = -v_t * (1 + Math.Tan(sigma_t) * Math.Tan(sigma_t)) * _param.DT / _param.L; // theta 对 sigma 的偏导
			}

			// Offset 1 skips the cost row, and (T+1)*N skips the reserved dynamics rows, including
			// the N that are never written.
			int index = 1 + (_param.T + 1) * _param.N;

			System.Func<int, int> FuncVIndex = t => (_param.T + 1) * _param.N + t * _param.M;
			System.Func<int, int> FuncThetaAccelIndex = t => (_param.T + 1) * _param.N + t * _param.M + 1;

			// 运动控制量（速度和角度）的梯形规划约束
			for (int i = 1; i < _param.T; i++)
			{
				// 线速度梯形规划约束
				double curVel = z[FuncVIndex(i)];
				double lastVel = z[FuncVIndex(i - 1)];

				fi[index] = curVel - lastVel - _param.LinearAccelMax * _param.DT; // 前向约束
				jac[index, FuncVIndex(i)] = 1;
				jac[index, FuncVIndex(i - 1)] = -1;
				index++;

				fi[index] = lastVel - curVel - _param.LinearAccelMax * _param.DT; // 反向约束
				jac[index, FuncVIndex(i)] = -1;
				jac[index, FuncVIndex(i - 1)] = 1;
				index++;

				// 角速度梯形规划约束
				double curAngularVel = z[FuncThetaAccelIndex(i)];
				double lastAngularVel = z[FuncThetaAccelIndex(i - 1)];

				fi[index] = curAngularVel - lastAngularVel - _param.AngularAccelMax * _param.DT; // 前向约束
				jac[index, FuncThetaAccelIndex(i)] = 1;
				jac[index, FuncThetaAccelIndex(i - 1)] = -1;
				index++;

				fi[index] = lastAngularVel - curAngularVel - _param.AngularAccelMax * _param.DT; // 反向约束
				jac[index, FuncThetaAccelIndex(i)] = -1;
				jac[index, FuncThetaAccelIndex(i - 1)] = 1;
				index++;
			}

			int boundaryIndex = index; // 记录边界约束的起始位置

			// 3.6. TEB 约束部分（左右边界约束）
			for (int i = _param.BoundarySkipStep; i < _param.T + 1; i++) // 跳过前 BoundarySkipStep 步
			{
				// 提取当前状态的局部系数
				double a = _referAbc[i * 3 + 0];
				double b = _referAbc[i * 3 + 1];
				double c = _referAbc[i * 3 + 2];

				// 状态量的 x 和 y 坐标
				int posIndex = i * _param.N;
				double posX = z[posIndex];
				double posY = z[posIndex + 1];

				// 计算左右边界约束
				double leftBound = _param.LeftBoundary - (a * posX + b * posY + c); // 左边界约束
				// With s = a*x + b*y + c, the product is LeftBoundary*RightBoundary +
				// (LeftBoundary-RightBoundary)*s - s². The gradient assigned below is the
				// derivative of the whole product.
				double rightBound = _param.RightBoundary + (a * posX + b * posY + c); // 右边界约束

				// 将边界约束加入约束函数
				fi[boundaryIndex] = leftBound * rightBound; // 左右边界约束的误差乘积

				// 更新雅可比矩阵（梯度计算）
				jac[boundaryIndex, posIndex] = (_param.LeftBoundary - _param.RightBoundary - 2 * (a * posX + b * posY + c)) * a; // 对状态量 x 的梯度
				jac[boundaryIndex, posIndex + 1] = (_param.LeftBoundary - _param.RightBoundary - 2 * (a * posX + b * posY + c)) * b; // 对状态量 y 的梯度

				// 更新边界约束索引
				boundaryIndex++;
			}

			// 3.4 . 添加障碍物约束
			for (int i = 0; i < _obstacleNum; i++) // 遍历所有障碍物
			{
				double obstacleX = _obstacles[i, 0]; // 障碍物中心点 x 坐标
				double obstacleY = _obstacles[i, 1]; // 障碍物中心点 y 坐标
				double radius = _obstacles[i, 2] + _param.SafeMargin; // 障碍物半径 + 安全边际
				// boundaryIndex is just past the lane rows at this point, so the obstacle rows
				// follow them directly, T - ObstacleSkipStep rows per obstacle.
				int obstacleBaseIndex = boundaryIndex + i * (_param.T - _param.ObstacleSkipStep); // 当前障碍物约束的起始位置

				// 遍历时间步长内的状态量
				for (int j = _param.ObstacleSkipStep; j < _param.T; j++) // 从第 ObstacleSkipStep 个时刻开始
				{
					int curIndex = j * _param.N;
					double curX = z[curIndex];
					double curY = z[curIndex + 1];

					int nextIndex = (j + 1) * _param.N;
					double nextX = z[nextIndex];
					double nextY = z[nextIndex + 1];

					// 计算当前和下一个状态点到障碍物中心的距离平方减去半径的平方差
					double dist1 = ((curX - obstacleX) * (curX - obstacleX) + (curY - obstacleY) * (curY - obstacleY)) - radius * radius; // 当前到障碍物的距离误差
					double dist2 = ((nextX - obstacleX) * (nextX - obstacleX) + (nextY - obstacleY) * (nextY - obstacleY)) - radius * radius; // 下一个点到障碍物的距离误差

					// 计算障碍物约束
					int constraintIndex = obstacleBaseIndex + (j - _param.ObstacleSkipStep); // 确保每个障碍物的约束独立存储
					// With h the squared distance minus r², the row is h_next -
					// (1-AvoidWeight)*h_cur ≥ 0. This is a discrete barrier in which h may shrink
					// by at most that factor in each step.
					fi[constraintIndex] = dist2 - dist1 + _param.AvoidWeight * dist1; // 添加约束，鼓励更远离障碍物

					// 更新雅可比矩阵（梯度计算）
					double dxNext = 2 * (nextX - obstacleX); // 对下一个状态 x 的梯度
					double dyNext = 2 * (nextY - obstacleY); // 对下一个状态 y 的梯度
					double dxCur = 2 * (curX - obstacleX); // 对当前状态 x 的梯度
					double dyCur = 2 * (curY - obstacleY); // 对当前状态 y 的梯度

					// 更新雅可比矩阵
					jac[constraintIndex, nextIndex] = dxNext; // fi[index] 对下一个状态 x 的偏导
					jac[constraintIndex, nextIndex + 1] = dyNext; // fi[index] 对下一个状态 y 的偏导
					jac[constraintIndex, curIndex] = (_param.AvoidWeight - 1) * dxCur; // fi[index] 对当前状态 x 的偏导
					jac[constraintIndex, curIndex + 1] = (_param.AvoidWeight - 1) * dyCur; // fi[index] 对当前状态 y 的偏导
				}
			}
		}
	}
}
