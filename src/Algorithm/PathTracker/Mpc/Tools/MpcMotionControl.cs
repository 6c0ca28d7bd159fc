/*
 * Sets up a linearized model-predictive tracking problem and solves it as a dense quadratic
 * program with alglib's minqp solver. The decision vector holds T+1 state blocks of N values,
 * followed by T control blocks of M values, and every method indexes into that layout. The
 * constructor builds the fixed quadratic matrix H and the default bounds once, then hands H to a
 * solver state kept for the object's lifetime. Each Calculate call rebuilds the linear cost from
 * the reference path and guessed motions, relinearizes the dynamics from the current pose, pins
 * the first state to that pose through the bounds, solves, and unpacks poses and motions.
 */
using Norvilin.Robobase.Component.Algorithm.PathTracker.Mpc.DateType;
using Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype;
using Norvilin.Robobase.Geometry;
using MathNet.Numerics.LinearAlgebra;
using System;
using System.Linq;

namespace Norvilin.Robobase.Component.Algorithm.PathTracker.Mpc.Tools
{
    public class MpcMotionControl
    {
        private readonly MpcParameter _param;
        private readonly MpcAckermanModel _model;
        /// <summary>
        /// Length of the decision vector; for example, N = 3, M = 2 and T = 10 give 3 * 11 + 2 * 10
        /// = 53, with controls starting at index 33.
        /// </summary>
        public int varCount => MpcAckermanModel.N * (_param.T + 1) + MpcAckermanModel.M * _param.T;

        /// <summary>
        /// Built once in the constructor, so changing the Q, R, P, COT or Qf weights afterwards has
        /// no effect on the solver.
        /// </summary>
        private readonly double[,] H;
        /// <summary>
        /// Bound arrays shared by both UpdateBoundary overloads and sent to the solver on every
        /// Calculate; state entries stay infinite except block 0, which is pinned to the current
        /// pose.
        /// </summary>
        private readonly double[] bndl;
        private readonly double[] bndu;
        /// <summary>
        /// One solver state reused across calls; only the linear term, constraints and bounds are
        /// replaced per call.
        /// </summary>
        private readonly alglib.minqpstate state;

        /// <summary>
        /// _param must be assigned before the helper calls because varCount and both builders read
        /// it; with isupper true alglib reads only the upper triangle of H, so each symmetric pair
        /// is taken from its upper entry.
        /// </summary>
        public MpcMotionControl(MpcParameter param, MpcAckermanModel model)
        {
            _param = param;
            _model = model;
            //求解mpc问题的核心部分
            //目标函数：0.5 * (d * x) ^ T * H * (d * x) + g^T * x -> min

            //1.求H矩阵
            H = GetQuadradicCostMatrix();
            //2.求初始边界
            (bndl, bndu) = GenerateInitialBoundary();
            //3.生成mpc求解器
            alglib.minqpcreate(varCount, out state);
            //4.将H矩阵写入求解器
            alglib.minqpsetquadraticterm(state, H, isupper: true);
        }

        /// <summary>
        /// guessMotions needs at least T entries because both the linear term and the linearization
        /// read indices 0 to T-1; the outputs are filled from the solver result even when the
        /// return value is false.
        /// </summary>
        public bool Calculate(Pose2D[] refPath, Pose2D curPose, RobotAckermanMotion[] guessMotions,out Pose2D[] estimatePoses, out RobotAckermanMotion[] resultMotions)
        {
            //1.更新目标函数的g
            var g = GetLinearTermWithMotion(curPose, refPath,guessMotions);
            // The linear term mixes the reference-path pull on the states with a pull of each
            // control toward its guessed value.
            alglib.minqpsetlinearterm(state, g);
            //2.更新线性约束矩阵的系数，对于比当前时刻系数，需要进行线性化
            var (C, CT) = GetLinearConstraint(curPose, guessMotions);
            // The dynamics are linearized along a trajectory rolled forward from curPose with the
            // guessed motions, so the constraints change every call.
            alglib.minqpsetlc(state, C, CT);
            //3.更新变量的边界值，包括当前的初值和控制量的限制
            UpdateBoundary(curPose);
            // Passing the arrays on every call is what lets edits made by UpdateBoundary(maxSpeed,
            // maxSteer) between calls take effect here.
            alglib.minqpsetbc(state, bndl, bndu);
            //4.优化
            alglib.minqpsetalgodenseipm(state, 0);
            alglib.minqpoptimize(state);
            // The solution is laid out as x0..xT states, then u0..u(T-1) controls.
            alglib.minqpresults(state, out var x, out var report);
            //x即为求解的预测状态包括控制量，提取出来返回
            estimatePoses = Enumerable.Range(0, _param.T + 1)
                .Select(i => new Pose2D(x[i * MpcAckermanModel.N],
                x[i * MpcAckermanModel.N + 1], x[i * MpcAckermanModel.N + 2])).ToArray();
            // Control block i starts at N*(T+1) + i*M; its first entry is read as V and its second
            // as Theta.
            resultMotions = Enumerable.Range(0, _param.T)
                .Select(i => new RobotAckermanMotion(
                    x[MpcAckermanModel.N * (_param.T + 1) + i * MpcAckermanModel.M],
                    x[MpcAckermanModel.N * (_param.T + 1) + i * MpcAckermanModel.M + 1]
                    )).ToArray();
                
            // alglib reports success with a positive termination type; zero or negative values
            // mean the solve failed.
            return report.terminationtype > 0;
        }

        /// <summary>
        /// 构建二次规划问题中的H矩阵
        /// </summary>
        /// <returns></returns>
        private double[,] GetQuadradicCostMatrix()
        {
            //参考相关论文修改后的H矩阵计算方法
            var result = new double[varCount,varCount];
            // State block 0 gets no Q weight from the loop below, only this small diagonal; its
            // value is fixed anyway by the bounds set in UpdateBoundary(curPose).
            result[0, 0] = 0.001;
            result[1, 1] = 0.001;
            result[2, 2] = 0.001;
            // Q weights states 1 through T-1 and R weights every control; the last state block T
            // is weighted by Qf further down.
            for (int i = 0; i < _param.T; i++)
            {
                //构建状态误差的H阵
                if (i > 0)
                {
                    for (int j = 0; j < MpcAckermanModel.N; j++)
                    {
                        for (int k = 0; k < MpcAckermanModel.N; k++)
                        {
                            if (_param.Q[j, k] != 0)
                            { 
                                result[j + i * MpcAckermanModel.N, k + i * MpcAckermanModel.N] += _param.Q[j, k];
                            }
                        }
                    }
                }
                //构建控制量的耗费
                for (int j = 0; j < MpcAckermanModel.M; j++)
                {
                    for (int k = 0; k < MpcAckermanModel.M; k++)
                    {
                        if (_param.R[j, k] != 0)
                        {
                            result[MpcAckermanModel.N * (_param.T+1) + j + i * MpcAckermanModel.M, 
                                MpcAckermanModel.N * (_param.T + 1) + k + i * MpcAckermanModel.M] += _param.R[j, k];
                        }
                    }
                }
            }
            //构建控制量输入变化的耗费
            for (int i = 0; i < _param.T; i++)
            {
                // Expands the sum of (u_i - u_(i-1))^T P (u_i - u_(i-1)) into H; with T = 3, u0
                // and u2 get P, u1 gets 2P, and the neighbouring blocks get -P, which matches two
                // difference terms.
                if (i == 0)
                {
                    for (int j = 0; j < MpcAckermanModel.M; j++)
                    {
                        for (int k = 0; k < MpcAckermanModel.M; k++)
                        {
                            if (_param.P[j, k] != 0)
                            {
                                result[MpcAckermanModel.N * (_param.T + 1) + j, MpcAckermanModel.N * (_param.T + 1) + k] += _param.P[j, k];
                            }
                        }
                    }
                }
                else if (i < _param.T - 1)
                {
                    for (int j = 0; j < MpcAckermanModel.M; j++)
                    {
                        for (int k = 0; k < MpcAckermanModel.M; k++)
                        {
                            if (_param.P[j, k] != 0)
                            {
                                result[MpcAckermanModel.N * (_param.T + 1) + j + i * MpcAckermanModel.M, 
                                    MpcAckermanModel.N * (_param.T + 1) + k + i * MpcAckermanModel.M] += 2 * _param.P[j, k];
                                result[MpcAckermanModel.N * (_param.T + 1) + j + i * MpcAckermanModel.M, 
                                    MpcAckermanModel.N * (_param.T + 1) + k + (i - 1) * MpcAckermanModel.M] += -_param.P[j, k];
                                result[MpcAckermanModel.N * (_param.T + 1) + j + (i - 1) * MpcAckermanModel.M, 
                                    MpcAckermanModel.N * (_param.T + 1) + k + i * MpcAckermanModel.M] += -_param.P[j, k];
                            }
                        }
                    }
                }
                else if (i == _param.T - 1)
                {
                    for (int j = 0; j < MpcAckermanModel.M; j++)
                    {
                        for (int k = 0; k < MpcAckermanModel.M; k++)
                        {
                            if (_param.P[j, k] != 0)
                            {
                                result[MpcAckermanModel.N * (_param.T + 1) + j + i * MpcAckermanModel.M, 
                                    MpcAckermanModel.N * (_param.T + 1) + k + i * MpcAckermanModel.M] += _param.P[j, k];
                                result[MpcAckermanModel.N * (_param.T + 1) + j + i * MpcAckermanModel.M, 
                                    MpcAckermanModel.N * (_param.T + 1) + k + (i - 1) * MpcAckermanModel.M] += -_param.P[j, k];
                                result[MpcAckermanModel.N * (_param.T + 1) + j + (i - 1) * MpcAckermanModel.M, 
                                    MpcAckermanModel.N * (_param.T + 1) + k + i * MpcAckermanModel.M] += -_param.P[j, k];
                            }
                        }
                    }
                }
            }
            //计算速度代价
            for (int i = 0; i < _param.T; i++)
            {
                // Adds COT[i,0] to the diagonal of the second entry (the one unpacked as Theta) of
                // each control block, so COT needs at least T rows.
                result[MpcAckermanModel.N * (_param.T + 1) + 1 + i * MpcAckermanModel.M,
                        MpcAckermanModel.N * (_param.T + 1) + 1 + i * MpcAckermanModel.M] += _param.COT[i, 0];
            }
            //计算最终位置的偏差的耗费
            for (int i = 0; i < MpcAckermanModel.N; i++)
            {
                for (int j = 0; j < MpcAckermanModel.N; j++)
                {
                    if (_param.Qf[i, j] != 0)
                    {
                        // Terminal cost: Qf applies only to the final state block T.
                        result[i + _param.T * MpcAckermanModel.N, j + _param.T * MpcAckermanModel.N] += _param.Qf[i, j];
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// 计算每一时刻的线性项
        /// </summary>
        /// <param name="initialPose">表示机器人的初始状态</param>
        /// <param name="referPoses">用于跟踪的d轨迹点</param>
        /// <returns></returns>
        public double[] GetLinearTerm(Pose2D initialPose, Pose2D[] referPoses)
        {
            // Expanding 0.5 (x - r)^T Q (x - r) leaves a linear term -Q r, so each state entry
            // gets minus its diagonal weight times the reference value from deltaDirections; only
            // diagonal weights are used here, even if H has off-diagonal Q terms.
            var result = new double[varCount];
            //求出相对于参考路径每一个采样点的方向差值
            var deltaDirections = MpcUtils.DirectionComplement(initialPose, referPoses);
            //注意到除了最后状态的变量存在参考轨迹，中间的状态变量均为0。
            //前T-1时刻
            for (int i = 1; i < _param.T; i++)
            {
                // deltaDirections is read at rows 1 through T with three columns each, matching
                // state offsets 0, 1 and 2.
                result[i * MpcAckermanModel.N] = -_param.Q[0, 0] * deltaDirections[i, 0];
                result[i * MpcAckermanModel.N + 1] = -_param.Q[1, 1] * deltaDirections[i, 1];
                result[i * MpcAckermanModel.N + 2] = -_param.Q[2, 2] * deltaDirections[i, 2];
            }
            //最后一个时刻预测
            result[_param.T * MpcAckermanModel.N] = -_param.Qf[0, 0] * deltaDirections[_param.T, 0];
            result[_param.T * MpcAckermanModel.N + 1] = -_param.Qf[1, 1] * deltaDirections[_param.T, 1];
            result[_param.T * MpcAckermanModel.N + 2] = -_param.Qf[2, 2] * deltaDirections[_param.T, 2];
            return result;
        }

        /// <summary>
        /// Same state terms as GetLinearTerm, plus -R_jj times the guessed motion for every
        /// control, so together with R in H the cost pulls each control toward guessMotions[i].
        /// </summary>
        public double[] GetLinearTermWithMotion(Pose2D initialPose, Pose2D[] referPoses,RobotAckermanMotion[] guessMotions)
        {
            var result = new double[varCount];
            //求出相对于参考路径每一个采样点的方向差值
            var deltaDirections = MpcUtils.DirectionComplement(initialPose, referPoses);
            //注意到除了最后状态的变量存在参考轨迹，中间的状态变量均为0。
            //第0时刻
            result[MpcAckermanModel.N * (_param.T + 1)] = -_param.R[0, 0] * guessMotions[0].V;
            // The control of step 0 is handled outside the loop because the state loop starts at
            // 1.
            result[MpcAckermanModel.N * (_param.T + 1) + 1] = -_param.R[1, 1] * guessMotions[0].Theta;
            //前T-1时刻
            for (int i = 1; i < _param.T; i++)
            {
                result[i * MpcAckermanModel.N] = -_param.Q[0, 0] * deltaDirections[i, 0];
                result[i * MpcAckermanModel.N + 1] = -_param.Q[1, 1] * deltaDirections[i, 1];
                result[i * MpcAckermanModel.N + 2] = -_param.Q[2, 2] * deltaDirections[i, 2];
                //结合线性项
                result[MpcAckermanModel.N * (_param.T + 1) + i * MpcAckermanModel.M ] = - _param.R[0, 0] * guessMotions[i].V;
                // The second control entry is paired with guessMotions[i].Theta, matching the way
                // Calculate unpacks results.
                result[MpcAckermanModel.N * (_param.T + 1) + i * MpcAckermanModel.M + 1] = - _param.R[1, 1] * guessMotions[i].Theta;
            }
            //最后一个时刻预测
            result[_param.T * MpcAckermanModel.N] = -_param.Qf[0, 0] * deltaDirections[_param.T, 0];
            result[_param.T * MpcAckermanModel.N + 1] = -_param.Qf[1, 1] * deltaDirections[_param.T, 1];
            result[_param.T * MpcAckermanModel.N + 2] = -_param.Qf[2, 2] * deltaDirections[_param.T, 2];
            return result;
        }
        /// <summary>
        /// 生成线性约束矩阵
        /// </summary>
        /// <param name="InitialPose"></param>
        /// <param name="guessMotions"></param>
        /// <returns></returns>
        public (double[,], int[]) GetLinearConstraint(Pose2D InitialPose, RobotAckermanMotion[] guessMotions)
        {
            //分为三类，一类是预测的模型约束，一类是限制速度和转向的约束，一类是限制速度的变化和转向的变化
            var rows1 = MpcAckermanModel.N * _param.T;
            // Two one-sided rows per adjacent control pair, for T-1 pairs; T = 1 leaves only the
            // dynamics rows.
            var rows2 = 2 * (_param.T - 1);
            var rows3 = 2 * (_param.T - 1);
            var rows = rows1 + rows2 + rows3;
            // The extra last column holds each row's right-hand side, as minqpsetlc expects.
            var result = new double[rows, varCount + 1];
            // Per-row sense for minqpsetlc: 0 means equality, -1 means less-or-equal, and 1 means
            // greater-or-equal.
            var flag = new int[rows];
            //1.预测模型约束
            MathNet.Numerics.LinearAlgebra.Matrix<double> currentState = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.DenseOfArray(new double[,]{
                {InitialPose.Position.X },
                {InitialPose.Position.Y },
                {InitialPose.Direction }});
            // Each step writes N rows expressing x(i+1) - A x(i) - B u(i) = C, with A, B and C
            // linearized at the rolled-forward state and the guessed control for step i.
            for (int i = 0; i < _param.T; i++)
            {
                MathNet.Numerics.LinearAlgebra.Matrix<double> currentU = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.DenseOfArray(new double[,]
                {
                    {guessMotions[i].V},
                    {guessMotions[i].Theta}
                });
                //2.通过模型差分方程获得下一个状态的线性化的差分方程
                var ABC = _model.GetLinearModel(currentState, currentU);
                // The state is advanced with the linear model before the rows are filled, so step
                // i+1 is linearized at the predicted state, not at a solved one.
                var A = ABC.Item1;
                var B = ABC.Item2;
                var C = ABC.Item3;
                //3.转换为目标函数需要的方式,x k+1 = Ax k + Bu + C 转换为目标函数可以得到的约束，从状态量t=1开始，t=0是初始状态，已知为常数
                currentState = A * currentState + B * currentU + C;
                for (int j = 0; j < MpcAckermanModel.N; j++)
                {
                    //将A放到对应的x-1位置
                    for (int k = 0; k < MpcAckermanModel.N; k++)
                    {
                        // -A goes under state block i and the identity under block i+1, which
                        // links consecutive states; block 0 is then fixed by the bounds.
                        result[j + i * MpcAckermanModel.N, k + i * MpcAckermanModel.N] = -A[j, k];
                        result[j + i * MpcAckermanModel.N, k + (i + 1) * MpcAckermanModel.N] = (j == k) ? 1 : 0;
                    }
                    //将B放到对应的uk位置
                    for (int k = 0; k < MpcAckermanModel.M; k++)
                    {
                        result[j + i * MpcAckermanModel.N, k + MpcAckermanModel.N * (_param.T + 1) + i * MpcAckermanModel.M] = -B[j, k];
                    }
                    //最终转换为目标函数中可用的形式
                    result[j + i * MpcAckermanModel.N, varCount] = C[j, 0];
                    // Dynamics rows are equalities.
                    flag[j + i * MpcAckermanModel.N] = 0;
                }
            }
            //2.速度和转向的约束
            int k1 = rows1;
            // The per-step change limit is DeltaTime times the acceleration limit.
            var interval = _model.DeltaTime;
            //取一个时刻的速度差，得到时间为dt的平均速度差，目前的约束是相邻两个时刻的平均加速度应该小于指定值
            //2.1.速度的约束
            for (int i = 1; i < _param.T; i++)
            {
                //count down
                result[k1, MpcAckermanModel.N * (_param.T + 1) + i * MpcAckermanModel.M] = 1;
                result[k1,  MpcAckermanModel.N * (_param.T + 1) + (i - 1) * MpcAckermanModel.M] = -1;
                // Upper limit on the speed change: with DeltaTime 0.1 and LinearAccelMax 2, u_i.V
                // - u_(i-1).V must be at most 0.2.
                result[k1, varCount] = interval * _param.LinearAccelMax;
                // Less-or-equal row.
                flag[k1] = -1;
                k1++;
                //count up
                result[k1, MpcAckermanModel.N * (_param.T + 1) + i * MpcAckermanModel.M] = 1;
                result[k1, MpcAckermanModel.N * (_param.T + 1) + (i - 1) * MpcAckermanModel.M] = -1;
                result[k1, varCount] = -interval * _param.LinearAccelMax;
                // Greater-or-equal row against the negated limit, so together the two rows bound
                // the change in both directions.
                flag[k1] = 1;
                k1++;
            }
            //2.2.转向的约束
            for (int i = 1; i < _param.T; i++)
            {
                //count down
                result[k1, MpcAckermanModel.N * (_param.T + 1) + i * MpcAckermanModel.M + 1] = 1;
                result[k1, MpcAckermanModel.N * (_param.T + 1) + (i - 1) * MpcAckermanModel.M + 1] = -1;
                // Same pair of rows for the second control entry, using AngularAccelMax.
                result[k1, varCount] = interval * _param.AngularAccelMax;
                flag[k1] = -1;
                k1++;
                //count up
                result[k1, MpcAckermanModel.N * (_param.T + 1) + i * MpcAckermanModel.M + 1] = 1;
                result[k1, MpcAckermanModel.N * (_param.T + 1) + (i - 1) * MpcAckermanModel.M+1] = -1;
                result[k1, varCount] = -interval * _param.AngularAccelMax;
                flag[k1] = 1;
                k1++;
            }

            return (result, flag);
        }
        /// <summary>
        /// 生成初始的边界
        /// </summary>
        /// <returns></returns>
        public (double[] bndl, double[] bndu) GenerateInitialBoundary()
        {
            // Every variable starts unbounded; only control entries get finite limits, and state
            // block 0 is pinned later per call.
            var bndl = new double[varCount];
            var bndu = new double[varCount];
            for (int i = 0; i < varCount; i++)
            {
                bndl[i] = Double.NegativeInfinity;
                bndu[i] = Double.PositiveInfinity;
            }
            //u为二阶范数，对速度和角速度的限制正好满足要求
            for (int i = 0; i < _param.T; i++)
            {
                // Speed is bounded by MinSpeed and MaxTargetSpeed, and the second control by a
                // symmetric range of plus or minus MaxSteer.
                bndl[MpcAckermanModel.N * (_param.T + 1) + i * MpcAckermanModel.M] = _param.MinSpeed;
                bndu[MpcAckermanModel.N * (_param.T + 1) + i * MpcAckermanModel.M] = _param.MaxTargetSpeed;

                bndl[MpcAckermanModel.N * (_param.T + 1) + i * MpcAckermanModel.M + 1] = -_param.MaxSteer;
                bndu[MpcAckermanModel.N * (_param.T + 1) + i * MpcAckermanModel.M + 1] = _param.MaxSteer;
            }
            return (bndl, bndu);
        }


        /// <summary>
        /// Overwrites only the speed upper bound and the steering range for all steps; the speed
        /// lower bound keeps MinSpeed.
        /// </summary>
        public void UpdateBoundary(double maxSpeed, double maxSteer)
        {
            for (int i = 0; i < _param.T; i++)
            {
                bndu[MpcAckermanModel.N * (_param.T + 1) + i * MpcAckermanModel.M] = maxSpeed;

                bndl[MpcAckermanModel.N * (_param.T + 1) + i * MpcAckermanModel.M + 1] = -maxSteer;
                bndu[MpcAckermanModel.N * (_param.T + 1) + i * MpcAckermanModel.M + 1] = maxSteer;
            }
        }

        /// <summary>
        /// 对当前状态进行更新，在每次求解之前需要调用。
        /// </summary>
        /// <param name="curPose"></param>
        public void UpdateBoundary(Pose2D curPose)
        {
            // Setting lower and upper to the same value fixes state block 0 at the current pose,
            // which is how the measured pose enters the dynamics rows.
            bndl[0] = curPose.Position.X;
            bndu[0] = curPose.Position.X;

            bndl[1] = curPose.Position.Y;
            bndu[1] = curPose.Position.Y;

            bndl[2] = curPose.Direction;
            bndu[2] = curPose.Direction;
        }
    }
}
