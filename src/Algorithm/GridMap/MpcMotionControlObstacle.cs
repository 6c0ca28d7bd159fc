/*
 * Builds and solves, once per control cycle, a quadratic program that plans T+1 poses and T
 * speed/steering commands for an Ackermann-type vehicle with ALGLIB's QP solver. The decision
 * vector holds the poses first, then the control pairs, then 2·T non-negative slack variables. The
 * constructor fixes the quadratic cost and default bounds and keeps one solver state. Each
 * Calculate call rebuilds the linear cost, the linearized model, rate-limit and corridor rows,
 * pins the first pose to the current pose and solves. UpdateBoundary(maxSpeed, maxSteer) edits the
 * stored bounds that later Calculate calls pass on.
 */
using System;
using System.Linq;
using Norvilin.Robobase.Component.Algorithm.LidarDetection.DataType;
using Norvilin.Robobase.Component.Algorithm.PathTracker.Mpc.DateType;
using Norvilin.Robobase.Component.Algorithm.PathTracker.Mpc.Tools;
using Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype;
using Norvilin.Robobase.Component.Ext;
using Norvilin.Robobase.Geometry;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;

namespace Norvilin.Robobase.Component.Algorithm.GridMap
{
    /// <summary>
    /// 阿克曼运动学模型约束下的MPC最优化问题求解器。
    /// 使用的软件包为ALGLIB
    /// </summary>
    public class MpcMotionControlObstacle
    {
        /// <summary>
        /// 构造器
        /// </summary>
        /// <param name="param">MPC参数</param>
        /// <param name="model">MPC运动模型</param>
        public MpcMotionControlObstacle(MpcParameter param, MpcAckermanModel model)
        {
            // _param must be set before GetQuadradicCostMatrix and GenerateInitialBoundary run,
            // because varCount reads _param.T; H, bndl, bndu and the solver state are all sized
            // from T as it is here, so T must not change afterwards.
            _param = param;
            _model = model;
            //计算二次项系数矩阵H
            H = GetQuadradicCostMatrix();

            //计算Boundary
            var boundaries = GenerateInitialBoundary();
            bndl = boundaries.Item1;
            bndu = boundaries.Item2;
            //创建MPC优化存储器
            alglib.minqpcreate(varCount, out state);
            //设置QP二次项系数矩阵
            //优化计算量，少计算下三角矩阵（冗余）
            alglib.minqpsetquadraticterm(state, H, true);


        }

        /// <summary>
        /// 超出boundary之后，对于拉格朗日函数的增项系数。
        /// </summary>
        private double _lambdaBoundary = 100;
        /// <summary>
        /// 执行一次MPC问题的求解
        /// </summary>
        /// <param name="refPath">参考路径</param>
        /// <param name="curPose">当前位置</param>
        /// <param name="guessMotions">对控制量的猜测值</param>
        /// <param name="passAreas">各预测点的可通行区域</param>
        /// <param name="estimatePoses">输出的预估值</param>
        /// <param name="resultMotions">输出的优化得到的控制量</param>
        public bool Calculate(Pose2D[] refPath, Pose2D curPose, RobotAckermanMotion[] guessMotions, PassArea[] passAreas, out Pose2D[] estimatePoses, out RobotAckermanMotion[] resultMotions)
        {
            // guessMotions and passAreas are read at indexes up to T-1, so each needs at least T
            // entries.
            double[] x; //优化结果数组
            //计算线性项
            var b = GetLinearTermWithMotion(curPose, refPath, guessMotions);
            //设置优化问题的线性项
            alglib.minqpsetlinearterm(state, b);

            //设置优化问题的线性约束矩阵以及约束边界范围
            var linearConstraint = GetLinearConstraint(curPose, guessMotions, passAreas);
            // Rebuilt on every call because the linearization follows the current pose and guessed
            // motions, and the corridor lines come from passAreas.
            double[,] c = linearConstraint.Item1;
            int[] ct = linearConstraint.Item2;
            alglib.minqpsetlc(state, c, ct);

            //更新BoundaryCondition的值
            UpdateBoundary(curPose);

            //设置优化问题的BoundaryCondition
            alglib.minqpsetbc(state, bndl, bndu);

            //设置优化算法参数
            alglib.minqpsetalgodenseipm(state, 0);
            //执行优化过程
            alglib.minqpoptimize(state);

            //获取优化结果
            alglib.minqpreport report;
            // ALGLIB minimizes 0.5·x'Hx + b'x under the bounds and linear rows; x comes back in
            // the layout varCount describes.
            alglib.minqpresults(state, out x, out report);

            //整理结果
            estimatePoses = Enumerable.Range(0, _param.T + 1)
                .Select(i =>
                    new Pose2D(x[i * MpcAckermanModel.N], x[i * MpcAckermanModel.N + 1], x[i * MpcAckermanModel.N + 2]))
                .ToArray();
            // Controls start right after the T+1 poses; with N of 3 and T of 10, control i starts
            // at 33 + i·M. Slack values after the controls are not returned.
            resultMotions = Enumerable.Range(0, _param.T)
                .Select(i => new RobotAckermanMotion(x[MpcAckermanModel.N * (_param.T + 1) +
                                                        i * MpcAckermanModel.M],
                    x[MpcAckermanModel.N * (_param.T + 1) +
                      i * MpcAckermanModel.M + 1]))
                .ToArray();
            // A positive ALGLIB termination type means the solver converged; the out arrays are
            // filled either way, so callers should check this result before using them.
            return report.terminationtype > 0;
        }


        /// <summary>
        /// 计算优化问题表达式中的线性项
        /// </summary>
        /// <param name="initialPose">起始点</param>
        /// <param name="referPoses">参考输入序列</param>
        /// <param name="guessMotions">猜测的控制量序列</param>
        /// <returns></returns>
        public double[] GetLinearTermWithMotion(Pose2D initialPose, Pose2D[] referPoses, RobotAckermanMotion[] guessMotions)
        {
            // With ALGLIB's 0.5·x'Hx + b'x form, a linear entry of -Q·e next to a diagonal Q in H
            // makes that term minimal at e, so each state is pulled toward its row of the error
            // table and each control toward its guessed motion. Only the diagonals of Q, Qf and R
            // are used here, while H takes their full blocks.
            double[] result = new double[varCount];
            // Row i of errors is the target for state i; rows 1..T are read, so the table needs at
            // least T+1 rows. State 0 gets no term because its bounds pin it to the current pose.
            var errors = MpcUtils.DirectionComplement(initialPose, referPoses);
            //初始的Motion对最终结果的影响
            result[MpcAckermanModel.N * (_param.T + 1) + 0] = -_param.R[0, 0] * guessMotions[0].V;
            result[MpcAckermanModel.N * (_param.T + 1) + 1] = -_param.R[1, 1] * guessMotions[0].Theta;
            // Steps 1..T-1 use Q for the state and R for the control; step T uses Qf below and has
            // no control, and control 0 was set above.
            for (int i = 1; i < _param.T; i++)
            {
                result[i * MpcAckermanModel.N + 0] = -_param.Q[0, 0] * errors[i, 0];
                result[i * MpcAckermanModel.N + 1] = -_param.Q[1, 1] * errors[i, 1];
                result[i * MpcAckermanModel.N + 2] = -_param.Q[2, 2] * errors[i, 2];
                result[MpcAckermanModel.N * (_param.T + 1) + i * MpcAckermanModel.M + 0] = -_param.R[0, 0] * guessMotions[i].V;
                result[MpcAckermanModel.N * (_param.T + 1) + i * MpcAckermanModel.M + 1] = -_param.R[1, 1] * guessMotions[i].Theta;
            }

            //终端误差
            result[_param.T * MpcAckermanModel.N + 0] = -_param.Qf[0, 0] * errors[_param.T, 0];
            result[_param.T * MpcAckermanModel.N + 1] = -_param.Qf[1, 1] * errors[_param.T, 1];
            result[_param.T * MpcAckermanModel.N + 2] = -_param.Qf[2, 2] * errors[_param.T, 2];

            // Slack entries keep a zero linear term, so only their quadratic weight in H acts on
            // them.
            return result;
        }

        /// <summary>
        /// 计算优化问题表达式中的线性约束项
        /// </summary>
        /// <param name="guessMotions">猜测得到的控制量序列</param>
        /// <returns>第一项为线性约束矩阵，第二项为对应的约束条件（与0相比较的符号码）</returns>
        public (double[,], int[]) GetLinearConstraint(Pose2D InitialPose, RobotAckermanMotion[] guessMotions, PassArea[] passAreas)
        {
            //预测模型约束数量
            int modelConstraintRowCnt = MpcAckermanModel.N * _param.T;
            //速度变化约束数量
            int boundaryConstraintRowCnt = 2 * (_param.T - 1);
            //角度变化约束数量
            int limitationConstraintRowCnt = 2 * (_param.T - 1);
            //可通行区域边界约束数量
            int laserConstraintRowCnt = 4 * (_param.T);

            // ALGLIB reads each row as coefficients over all variables plus the right side in the
            // extra last column, with a complement below 0 meaning ≤, 0 meaning = and above 0
            // meaning ≥. Rows are laid out as model rows, speed-change rows, steering-change rows,
            // then corridor rows.
            int rowCount = modelConstraintRowCnt + boundaryConstraintRowCnt + limitationConstraintRowCnt + laserConstraintRowCnt;
            double[,] result = new double[rowCount, varCount + 1];
            int[] complement = new int[rowCount];

            //线性化的初始状态为当前位置
            Matrix<double> initialVector = DenseMatrix.OfArray(new double[,] { { InitialPose.Position.X }, { InitialPose.Position.Y }, { InitialPose.Direction } });

            // The guessed motions are propagated from the current pose through the linear model,
            // so step i is linearized around the nominal state reached by the first i guessed
            // motions, not around the solver's own prediction.
            for (int i = 0; i < _param.T; i++)
            {
                var controlVector = DenseMatrix.OfArray(new double[,] {
                    {guessMotions[i].V }, {guessMotions[i].Theta }
                });
                // GetLinearModel must see the state before the next line advances it; swapping
                // these lines would linearize each step one state too late.
                var (linearA, linearB, linearO) = _model.GetLinearModel(initialVector, controlVector);
                initialVector = linearA * initialVector + linearB * controlVector + linearO;
                //预估模型约束均为等式约束
                for (int k = 0; k < MpcAckermanModel.N; k++)
                {
                    //拟合的预估模型
                    for (int j = 0; j < MpcAckermanModel.N; j++)
                    {
                        // Each model row encodes x_{i+1}[k] - A[k,·]·x_i - B[k,·]·u_i = O[k], the
                        // step x_{i+1} = A·x_i + B·u_i + O written as an equality over the
                        // decision vector.
                        result[i * MpcAckermanModel.N + k, j + i * MpcAckermanModel.N] = -linearA[k, j];
                        result[i * MpcAckermanModel.N + k, j + (i + 1) * MpcAckermanModel.N] = k == j ? 1 : 0;
                    }
                    for (int j = 0; j < MpcAckermanModel.M; j++)
                    {
                        result[i * MpcAckermanModel.N + k, MpcAckermanModel.N * (_param.T + 1) + j + i * MpcAckermanModel.M] = -linearB[k, j];
                    }
                    result[i * MpcAckermanModel.N + k, varCount] = linearO[k, 0];
                    complement[i * MpcAckermanModel.N + k] = 0;
                }
            }

            //各预测点之间的速度，角度变化约束，a<=x1-x0<=b
            int boundaryRow0 = modelConstraintRowCnt;
            double interval = _model.DeltaTime;
            // Each pair bounds u_i - u_{i-1} for speed from both sides: with an interval of 0.1
            // and LinearAccelMax of 2, speed may change by at most 0.2 between neighbouring steps.
            // The loop fills exactly 2·(T-1) rows, matching boundaryConstraintRowCnt.
            for (int i = 1; i < _param.T; i++)
            {
                //速度变化上限
                result[boundaryRow0, MpcAckermanModel.N * (_param.T + 1) + (i) * MpcAckermanModel.M + 0] = 1;
                result[boundaryRow0, MpcAckermanModel.N * (_param.T + 1) + (i - 1) * MpcAckermanModel.M + 0] = -1;
                result[boundaryRow0, varCount] = interval * _param.LinearAccelMax;
                complement[boundaryRow0] = -1;
                boundaryRow0++;
                //速度变化下限
                result[boundaryRow0, MpcAckermanModel.N * (_param.T + 1) + (i) * MpcAckermanModel.M + 0] = 1;
                result[boundaryRow0, MpcAckermanModel.N * (_param.T + 1) + (i - 1) * MpcAckermanModel.M + 0] = -1;
                result[boundaryRow0, varCount] = -interval * _param.LinearAccelMax;
                complement[boundaryRow0] = 1;
                boundaryRow0++;
            }
            // Same pattern for the second control component with AngularAccelMax, filling
            // limitationConstraintRowCnt rows and continuing where boundaryRow0 stopped.
            for (int i = 1; i < _param.T; i++)
            {
                //角度变化上限
                result[boundaryRow0, MpcAckermanModel.N * (_param.T + 1) + (i) * MpcAckermanModel.M + 1] = 1;
                result[boundaryRow0, MpcAckermanModel.N * (_param.T + 1) + (i - 1) * MpcAckermanModel.M + 1] = -1;
                result[boundaryRow0, varCount] = interval * _param.AngularAccelMax;
                complement[boundaryRow0] = -1;
                boundaryRow0++;
                //角度变化下限
                result[boundaryRow0, MpcAckermanModel.N * (_param.T + 1) + (i) * MpcAckermanModel.M + 1] = 1;
                result[boundaryRow0, MpcAckermanModel.N * (_param.T + 1) + (i - 1) * MpcAckermanModel.M + 1] = -1;
                result[boundaryRow0, varCount] = -interval * _param.AngularAccelMax;
                complement[boundaryRow0] = 1;
                boundaryRow0++;
            }

            // Only steps T/2..T-1 get corridor rows, two each; with T of 10 that is steps 5 to 9,
            // filling 10 of the 40 reserved rows. The leftover rows keep zero coefficients, zero
            // right side and type 0, so they only state 0 = 0.
            int laserConstraintRow0 = boundaryRow0;
            for (int i = _param.T / 2; i < _param.T; i++)
            {
                //左边界约束
                var (a, b, c) = passAreas[i].LeftBoundary.ConvertToLineEquation(true);
                // Left row: a·x_i + b·y_i - s ≤ c, using the first slack of pair i-1; since slacks
                // are bounded below by 0 and weighted by _lambdaBoundary in H, the pose may cross
                // the line, but only at a cost.
                result[laserConstraintRow0, i * MpcAckermanModel.N] = a;
                result[laserConstraintRow0, i * MpcAckermanModel.N + 1] = b;
                result[laserConstraintRow0, MpcAckermanModel.N * (_param.T + 1) + (_param.T) * MpcAckermanModel.M + (i - 1) * 2] = -1;
                result[laserConstraintRow0, varCount] = c;
                complement[laserConstraintRow0] = -1;
                //右边界约束
                var (a0, b0, c0) = passAreas[i].RightBoundary.ConvertToLineEquation(true);
                // Right row: a0·x_i + b0·y_i + s' ≥ c0, the mirror of the left row, using the
                // second slack of the same pair.
                result[laserConstraintRow0 + 1, i * MpcAckermanModel.N] = a0;
                result[laserConstraintRow0 + 1, i * MpcAckermanModel.N + 1] = b0;
                result[laserConstraintRow0 + 1, MpcAckermanModel.N * (_param.T + 1) + (_param.T) * MpcAckermanModel.M + (i - 1) * 2 + 1] = 1;
                result[laserConstraintRow0 + 1, varCount] = c0;
                complement[laserConstraintRow0 + 1] = 1;

                laserConstraintRow0 += 2;

            }
            return (result, complement);
        }



        /// <summary>
        /// 构造二次项的系数矩阵
        /// </summary>
        /// <returns></returns>
        private double[,] GetQuadradicCostMatrix()
        {
            // H is filled as a full symmetric matrix, but the constructor hands it to ALGLIB with
            // isupper set, so only entries on or above the diagonal are read.
            double[,] result = new double[varCount, varCount];

            //防止矩阵奇异
            result[0, 0] = 0.001;
            result[1, 1] = 0.001;
            result[2, 2] = 0.001;

            ////////////////////////前T项累加
            for (int i = 0; i < _param.T; i++)
            {
                // State 0 is pinned by equal bounds, so it gets no Q block; the 0.001 above keeps
                // its diagonal nonzero instead.
                if (i > 0)//起始位置为已知;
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

                for (int j = 0; j < MpcAckermanModel.M; j++)
                {
                    for (int k = 0; k < MpcAckermanModel.M; k++)
                    {
                        if (_param.R[j, k] != 0)
                        {
                            result[MpcAckermanModel.N * (_param.T + 1) + j + i * MpcAckermanModel.M, MpcAckermanModel.N * (_param.T + 1) + k + i * MpcAckermanModel.M] += _param.R[j, k];
                        }
                    }
                }
            }

            //////////////////////////////软件约束项累加
            for (int i = 0; i < _param.T; i++)
            {
                // These branches add the sum over i = 1..T-1 of (u_i - u_{i-1})'·P·(u_i -
                // u_{i-1}): expanded, that is P on the first and last control, 2P on those between
                // and -P between neighbours. For example with T of 3, u0 and u2 get P and u1 gets
                // 2P.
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
                else if (i < (_param.T - 1))
                {
                    for (int j = 0; j < MpcAckermanModel.M; j++)
                    {
                        for (int k = 0; k < MpcAckermanModel.M; k++)
                        {
                            if (_param.P[j, k] != 0)
                            {
                                result[MpcAckermanModel.N * (_param.T + 1) + j + i * MpcAckermanModel.M, MpcAckermanModel.N * (_param.T + 1) + k + i * MpcAckermanModel.M] += 2 * _param.P[j, k];
                                result[MpcAckermanModel.N * (_param.T + 1) + j + i * MpcAckermanModel.M, MpcAckermanModel.N * (_param.T + 1) + k + (i - 1) * MpcAckermanModel.M] -= _param.P[j, k];
                                result[MpcAckermanModel.N * (_param.T + 1) + j + (i - 1) * MpcAckermanModel.M, MpcAckermanModel.N * (_param.T + 1) + k + i * MpcAckermanModel.M] -= _param.P[j, k];
                            }
                        }
                    }
                }
                else if (i == (_param.T - 1))
                {
                    for (int j = 0; j < MpcAckermanModel.M; j++)
                    {
                        for (int k = 0; k < MpcAckermanModel.M; k++)
                        {
                            if (_param.P[j, k] != 0)
                            {
                                result[MpcAckermanModel.N * (_param.T + 1) + j + (i) * MpcAckermanModel.M, MpcAckermanModel.N * (_param.T + 1) + k + i * MpcAckermanModel.M] += _param.P[j, k];
                                result[MpcAckermanModel.N * (_param.T + 1) + j + (i) * MpcAckermanModel.M, MpcAckermanModel.N * (_param.T + 1) + k + (i - 1) * MpcAckermanModel.M] -= _param.P[j, k];
                                result[MpcAckermanModel.N * (_param.T + 1) + j + (i - 1) * MpcAckermanModel.M, MpcAckermanModel.N * (_param.T + 1) + k + i * MpcAckermanModel.M] -= _param.P[j, k];

                            }
                        }
                    }
                }
            }


            // COT adds a per-step weight on the squared second control component, the one bounded
            // by MaxSteer, with no linear term; COT needs at least T rows.
            for (int i = 0; i < _param.T; i++)
            {
                result[MpcAckermanModel.N * (_param.T + 1) + (1) + i * MpcAckermanModel.M, MpcAckermanModel.N * (_param.T + 1) + (1) + i * MpcAckermanModel.M] += _param.COT[i, 0];
            }

            //终端项
            for (int i = 0; i < MpcAckermanModel.N; i++)
            {
                for (int j = 0; j < MpcAckermanModel.N; j++)
                {
                    if (_param.Qf[i, j] != 0)
                    {
                        result[i + _param.T * MpcAckermanModel.N, j + _param.T * MpcAckermanModel.N] += _param.Qf[i, j];
                    }
                }
            }

            //使用拉格朗日方法计算的扰动量，其权重设置
            for (int i = 0; i < _param.T; i++)
            {
                // Every slack gets diagonal weight _lambdaBoundary, a cost of 50·s² under ALGLIB's
                // 0.5 factor. Pairs that appear in no corridor row still get this weight, so the
                // solver leaves them at their lower bound 0.
                result[MpcAckermanModel.N * (_param.T + 1) + MpcAckermanModel.M * _param.T + i * 2, MpcAckermanModel.N * (_param.T + 1) + MpcAckermanModel.M * _param.T + i * 2] += _lambdaBoundary;
                result[MpcAckermanModel.N * (_param.T + 1) + MpcAckermanModel.M * _param.T + i * 2 + 1, MpcAckermanModel.N * (_param.T + 1) + MpcAckermanModel.M * _param.T + i * 2 + 1] += _lambdaBoundary;
            }
            return result;
        }

        /// <summary>
        /// 得到默认的BoundaryCondition项
        /// </summary>
        /// <returns>第一项为左边界，第二项为右边界</returns>
        public (double[], double[]) GenerateInitialBoundary()
        {
            // Every variable starts unbounded; poses stay free except pose 0, which
            // UpdateBoundary(Pose2D) pins on each Calculate.
            double[] resultLeft = new double[varCount];
            double[] resultRight = new double[varCount];

            for (int i = 0; i < varCount; i++)
            {
                resultLeft[i] = double.NegativeInfinity;
                resultRight[i] = double.PositiveInfinity;
            }

            //控制量上下限边界
            for (int i = 0; i < _param.T; i++)
            {
                // Speed ranges over [MinSpeed, MaxTargetSpeed] and the second component over
                // ±MaxSteer at every step.
                resultLeft[MpcAckermanModel.N * (_param.T + 1) + i * MpcAckermanModel.M] = _param.MinSpeed;
                resultRight[MpcAckermanModel.N * (_param.T + 1) + i * MpcAckermanModel.M] = _param.MaxTargetSpeed;
                resultLeft[MpcAckermanModel.N * (_param.T + 1) + i * MpcAckermanModel.M + 1] = -_param.MaxSteer;
                resultRight[MpcAckermanModel.N * (_param.T + 1) + i * MpcAckermanModel.M + 1] = _param.MaxSteer;
            }

            //路由上障碍物对应的solver拉格朗日增项系数
            for (int i = 0; i < _param.T; i++)
            {
                // Slacks get lower bound 0 and keep an infinite upper bound, so they can only
                // relax corridor rows, never tighten them.
                resultLeft[MpcAckermanModel.N * (_param.T + 1) + MpcAckermanModel.M * _param.T + i * 2] = 0;
                resultLeft[MpcAckermanModel.N * (_param.T + 1) + MpcAckermanModel.M * _param.T + i * 2 + 1] = 0;
            }
            return (resultLeft, resultRight);
        }

        /// <summary>
        /// 更新控制量的上下限
        /// </summary>
        /// <param name="maxSpeed"></param>
        /// <param name="maxSteer"></param>
        public void UpdateBoundary(double maxSpeed, double maxSteer)
        {
            // Only the speed upper bound and both steering bounds change; the speed lower bound
            // keeps MinSpeed. The values stay in bndu and bndl and reach the solver at the next
            // Calculate, which passes them through minqpsetbc.
            for (int i = 0; i < _param.T; i++)
            {
                bndu[MpcAckermanModel.N * (_param.T + 1) + i * MpcAckermanModel.M] = maxSpeed;
                bndl[MpcAckermanModel.N * (_param.T + 1) + i * MpcAckermanModel.M + 1] = -maxSteer;
                bndu[MpcAckermanModel.N * (_param.T + 1) + i * MpcAckermanModel.M + 1] = maxSteer;
            }
        }

        /// <summary>
        /// 将初始状态固定为当前位置
        /// </summary>
        /// <param name="curPose"></param>
        public void UpdateBoundary(Pose2D curPose)
        {
            // Equal lower and upper bounds fix x, y and heading of pose 0 to the current pose,
            // which is why the cost puts no Q term on it.
            bndl[0] = curPose.Position.X;
            bndu[0] = curPose.Position.X;
            bndl[1] = curPose.Position.Y;
            bndu[1] = curPose.Position.Y;
            bndl[2] = curPose.Direction;
            bndu[2] = curPose.Direction;
        }
        private MpcParameter _param;
        private MpcAckermanModel _model;

        /// <summary>
        /// Computed once in the constructor from _param; nothing here recomputes it, so cost
        /// weights changed in _param later are not reflected in H.
        /// </summary>
        private double[,] H;
        /// <summary>
        /// N·(T+1) pose entries, then M·T controls, then 2·T slacks; with N of 3, M of 2 and T of
        /// 10 that is 33 + 20 + 20 = 73 variables. Recomputed from _param.T on every read.
        /// </summary>
        public int varCount => MpcAckermanModel.N * (_param.T + 1) + MpcAckermanModel.M * _param.T + 2 * _param.T;

        //优化问题的BoundaryCondition初值
        private double[] bndl;
        /// <summary>
        /// Kept across calls; Calculate pins entries 0..2 and passes both arrays to the solver each
        /// time.
        /// </summary>
        private double[] bndu;

        //优化算法存储器
        alglib.minqpstate state;
    }
}
