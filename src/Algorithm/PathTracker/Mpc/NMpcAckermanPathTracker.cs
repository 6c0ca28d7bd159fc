/*
 * Runs a nonlinear MPC path tracker for an Ackermann (car-like) robot, with each ExecuteAsync call
 * handling whichever input arrives first. Parameter, path, index, obstacle-map and tracking-signal
 * messages only update shared fields. A pose message runs one control cycle, which needs a
 * parameter set, tracking switched on, a path and an index of at least zero. The cycle builds
 * reference poses along the path, warm-starts the solver from the previous solution, and adds up
 * to five nearby obstacles from a region around the reference. It then solves and publishes a
 * motion command, or a zero command when the predicted poses drift outside the safe lateral band.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Linq;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Algorithm.GridMap.Tools;
using Norvilin.Robobase.Component.Algorithm.LidarDetection.DataType;
using Norvilin.Robobase.Component.Algorithm.LidarDetection.Tools.Discrete;
using Norvilin.Robobase.Component.Algorithm.PathTracker.Mpc.DateType;
using Norvilin.Robobase.Component.Algorithm.PathTracker.Mpc.Tools;
using Norvilin.Robobase.Component.Coordinate.Frenet;
using Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype;
using Norvilin.Robobase.Geometry;

namespace Norvilin.Robobase.Component.Algorithm.PathTracker.Mpc
{
    [Serializable]
    public class NMpcAckermanPathTracker : BaseComponent
    {
        public InputPort<Stamp<NMpcParameter>> InputNMpcParameter = new InputPort<Stamp<NMpcParameter>>();
        public InputPort<Stamp<bool>> InputTrackSignal = new InputPort<Stamp<bool>>();
        public InputPort<Stamp<Pose2D[]>> InputTargetPath = new InputPort<Stamp<Pose2D[]>>();
        public InputPort<Stamp<double>> InputTrackIndex = new InputPort<Stamp<double>>();
        public InputPort<Stamp<GridMap2D>> InputObstacleMap = new InputPort<Stamp<GridMap2D>>();
        public InputPort<Stamp<Pose2D>> InputCurPose = new InputPort<Stamp<Pose2D>>();

        public OutputPort<Stamp<Trigger>> OutputQueryNMpcParamTrigger = new OutputPort<Stamp<Trigger>>();
        public OutputPort<Stamp<Trigger>> OutputArriveTrigger = new OutputPort<Stamp<Trigger>>();
        public OutputPort<Stamp<Pose2D[]>> OutputReferencePoses = new OutputPort<Stamp<Pose2D[]>>();
        public OutputPort<Stamp<GridMap2D>> OutputRoiMap = new OutputPort<Stamp<GridMap2D>>();
        public OutputPort<Stamp<Pose2D[]>> OutputEstimatePoses = new OutputPort<Stamp<Pose2D[]>>();
        public OutputPort<Stamp<RobotAckermanMotion>> OutputRobotMotion = new OutputPort<Stamp<RobotAckermanMotion>>();
        public OutputPort<Stamp<GridObstacle[]>> OutputObstacles = new OutputPort<Stamp<GridObstacle[]>>();

        /// <summary>
        /// Created once, from the first parameter set received; later parameter sets change only
        /// its speed and steer limits, through UpdateMaxSpeed in each cycle.
        /// </summary>
        private NMpcMotionControl _mpcMotionControl;
        /// <summary>
        /// 每次规划模型的构造参数
        /// </summary>
        private NMpcParameter _nMpcParameter;
        /// <summary>
        /// 估计的近似预测自行车动作
        /// </summary>
        private RobotAckermanMotion[] _guessMotions;
        /// <summary>
        /// Distances along the path from the current index at which reference poses are sampled;
        /// rebuilt each cycle from the current (possibly reduced) target speed.
        /// </summary>
        private double[] _targetDistance;
        /// <summary>
        /// Predicted poses from the last successful solve, used to build the next warm start.
        /// </summary>
        private Pose2D[] _lastEstimatePoses;
        /// <summary>
        /// Solver initial guess; null means there is no previous solution, so the next cycle seeds
        /// it from the reference poses instead.
        /// </summary>
        private double[] _xInitial;
        private FrenetBase _frenetBase;
        /// <summary>
        /// A negative value means no track index has been received; pose cycles do nothing until
        /// one arrives.
        /// </summary>
        private double _trackIndex = -1.0;
        /// <summary>
        /// Arrival needs both conditions: distance to the path end below this value and guessed
        /// speed below _stopTriggerSpeed. Either can be overridden by a runtime property.
        /// </summary>
        private double _stopTriggerDistance = 0.2;
        private double _stopTriggerSpeed = 0.1;
        /// <summary>
        /// 系统启动的时间
        /// </summary>
        private DateTime _startTime = DateTime.Now;
        /// <summary>
        /// 是否在追踪
        /// </summary>
        private bool _isTracking = false;
        private GridMap2D _obstacleMap;

        public NMpcAckermanPathTracker()
        {
            // Both stop thresholds are optional; when a property is absent, the field keeps its
            // default.
            Constraints.Add(new Constraint() { Type = ConstraintType.Runtime, PropertyName = "StopTriggerDistance", PropertyType = typeof(double), Required = false });
            Constraints.Add(new Constraint() { Type = ConstraintType.Runtime, PropertyName = "StopTriggerSpeed", PropertyType = typeof(double), Required = false });
        }

        protected override void OnEnable()
        {
            var prop = GetProperty("StopTriggerDistance");
            if (prop != null)
            {
                _stopTriggerDistance = (double)prop;
            }

            var prop2 = GetProperty("StopTriggerSpeed");
            if (prop2 != null)
            {
                _stopTriggerSpeed = (double)prop2;
            }
        }

        /// <summary>
        /// Each call waits on all six inputs together and handles only the first one ready. The
        /// other inputs stay unread for a later call.
        /// </summary>
        public async override Task ExecuteAsync(CancellationToken token)
        {
            var recTrackSignal = InputTrackSignal.WaitToReadAsync(token);
            var recTargetPath = InputTargetPath.WaitToReadAsync(token);
            var recTargetIndex = InputTrackIndex.WaitToReadAsync(token);
            var recParam = InputNMpcParameter.WaitToReadAsync(token);
            var recCurPose = InputCurPose.WaitToReadAsync(token);
            var recObstacles = InputObstacleMap.WaitToReadAsync(token);
            var task = await Task.WhenAny(recTrackSignal, recTargetPath, recTargetIndex, recParam, recCurPose, recObstacles);
            if (task == recTrackSignal)
            {
                var trackSignal = await InputTrackSignal.ReadAsync(token);
                _isTracking = trackSignal.Data;
                TestKit.Logger.Trace($"收到追踪指令:{_isTracking}，时间:{(DateTime.Now - _startTime).TotalMilliseconds}");

                // Stopping clears the path, index and warm start so the next run starts fresh;
                // the guess motions are rebuilt only once a parameter set has arrived.
                if (!_isTracking)
                {
                    _frenetBase = null;
                    _trackIndex = -1.0;
                    // Fresh guess motions are built from T and MaxTargetSpeed so the next run does
                    // not start from the last run's solution; if no parameters have arrived, the
                    // old value is kept.
                    _guessMotions = _nMpcParameter == null ? _guessMotions : MpcUtils.GetGuessAckermanMotionArray(_nMpcParameter.T, _nMpcParameter.MaxTargetSpeed);
                    _xInitial = null;
                    // Index messages queued before the stop are dropped, so a stale index cannot
                    // restart tracking.
                    InputTrackIndex.CleanCache();
                }
            }
            else if (task == recTargetPath)
            {
                var targetPath = await InputTargetPath.ReadAsync(token);
                _frenetBase = new FrenetBase(targetPath.Data);
                TestKit.Logger.Trace($"收到新路径，时间:{(DateTime.Now - _startTime).TotalMilliseconds}");
            }
            else if (task == recObstacles)
            {
                var obstacleMap = await InputObstacleMap.ReadAsync(token);
                _obstacleMap = obstacleMap.Data;
            }
            else if (task == recTargetIndex)
            {
                var targetIndex = await InputTrackIndex.ReadAsync(token);
                // An index is accepted only while tracking, so _trackIndex stays at -1 when
                // tracking is off.
                if (!_isTracking)
                {
                    TestKit.Logger.Trace($"在非追踪状态下接收到了索引信息:{targetIndex.Data}，时间:{(DateTime.Now - _startTime).TotalMilliseconds}");
                    return;
                }
                _trackIndex = targetIndex.Data;
            }
            else if (task == recParam)
            {
                var queryParamTask = await InputNMpcParameter.ReadAsync(token);
                NMpcParameter parameter = queryParamTask.Data;

                // Only the first parameter set builds the motion controller and the guess motions.
                // Later sets replace the stored parameters, which feed target distances, limits
                // and boundaries in later cycles.
                if (_nMpcParameter == null)
                {
                    _mpcMotionControl = new NMpcMotionControl(parameter);
                    _guessMotions = MpcUtils.GetGuessAckermanMotionArray(parameter.T, parameter.MaxTargetSpeed);
                }
                _nMpcParameter = parameter;
            }
            else if (task == recCurPose)
            {
                var curPoseTask = await InputCurPose.ReadAsync(token);
                var curPose = curPoseTask.Data;

                // With no parameters yet, the pose is dropped. The method asks for parameters,
                // waits one second, and clears queued poses so they are not processed late.
                if (_nMpcParameter == null || _mpcMotionControl == null)
                {
                    await OutputQueryNMpcParamTrigger.WriteAsync(StampFactory.Make(new Trigger()), token);
                    await Task.Delay(1000);
                    InputCurPose.CleanCache();
                    return;
                }

                if (!_isTracking || _frenetBase == null || _trackIndex < 0)
                {
                    return;
                }

                // 如果距离终点距离小于某个值，那么控制机器人速度使其匀减速停在终点。此时，机器人降速时，MPC模型的参数也要变化。
                var distToEnd = _frenetBase.GetDistanceToEnd(_trackIndex);
                if (distToEnd < _nMpcParameter.StartDecentDistance)
                {
                    // 判断机器人是否已经停下来。统计预测速度可以用来判断机器人是否停下来。如果终点距离够近且估计速度已经小于某个程度(0.1m/s)那么认为机器人已经到达终点。
                    var maxEstimateSpeed = MpcUtils.GetGuessMotionsAverageSpeed(_guessMotions);
                    // With the defaults, the robot counts as arrived within 0.2 m of the end once
                    // the guessed speed falls below 0.1 m/s; the arrive trigger is sent once, and
                    // tracking stops.
                    if (distToEnd < _stopTriggerDistance && maxEstimateSpeed < _stopTriggerSpeed)
                    {
                        await OutputArriveTrigger.WriteAsync(StampFactory.Make(new Trigger()), token);
                        _isTracking = false;
                        _trackIndex = -1;
                        TestKit.Logger.Trace($"到达终点，发送停止信号，时间:{(DateTime.Now - _startTime).TotalMilliseconds}！");
                        return;
                    }

                    // 否则，机器人还在通往终点
                    var ratio = _nMpcParameter.GetDecentRatio(distToEnd);
                    // Inside the slow-down zone, the reference spacing and the solver's speed
                    // limit both use MaxTargetSpeed scaled by the ratio for the current distance
                    // to the end.
                    _targetDistance = MpcUtils.GetTargetDistanceArray(_nMpcParameter.T, _nMpcParameter.MaxTargetSpeed * ratio, _nMpcParameter.DT);
                    _mpcMotionControl.UpdateMaxSpeed(_nMpcParameter.MaxTargetSpeed * ratio, _nMpcParameter.MaxSteer);
                }
                else
                {
                    _targetDistance = MpcUtils.GetTargetDistanceArray(_nMpcParameter.T, _nMpcParameter.MaxTargetSpeed, _nMpcParameter.DT);
                    _mpcMotionControl.UpdateMaxSpeed(_nMpcParameter.MaxTargetSpeed, _nMpcParameter.MaxSteer);
                }

                // Reference poses are taken along the path at _targetDistance offsets from the
                // current track index.
                _frenetBase.GetArrayByDistanceAndIndex(_trackIndex, _targetDistance, out Pose2D[] refPoseArray);
                await OutputReferencePoses.WriteAsync(StampFactory.Make(refPoseArray), token);

                // 根据输入计算预测输入动作
                _xInitial = MpcUtils.GetNMpcInitialState(curPose, _xInitial == null || _lastEstimatePoses == null ? refPoseArray : _lastEstimatePoses, _guessMotions);

                var pose2Ds = refPoseArray;
                var referPath = MpcUtils.ConvertReferPathToArray(pose2Ds);
                _mpcMotionControl.UpdateReferAbc(referPath);

                //// 为了MPC优化时，矢量化计算，构造当前坐标矢量
                var refMatrix = MpcUtils.DirectionComplement(curPose, pose2Ds);
                var curPoseMatrix = MpcUtils.PoseToArray(curPose);

                // Only obstacles inside the band between LeftBoundary and RightBoundary around the
                // reference poses are considered.
                var roiMap = ROIExtract.ExtractObstacleInRoi(_obstacleMap, refPoseArray, _nMpcParameter.LeftBoundary, _nMpcParameter.RightBoundary);
                // 发布ROI地图
                await OutputRoiMap.WriteAsync(StampFactory.Make(roiMap), token);

                // 检测边界内部的障碍物，均是检测ROI区域内部的障碍物
                var obstacle = GridObstacleCluster.ExtractObstacles(roiMap, 3);
                await OutputObstacles.WriteAsync(StampFactory.Make(obstacle), token);

                // 挑出离机器人较近的5个障碍物
                var sortByDistance = GridObstacleKits.SortByDistance(curPose, obstacle);
                // Obstacles are sorted by distance to the robot and cut to the nearest five, which
                // bounds the size of the obstacle matrix passed to the solver.
                if (sortByDistance.Length > 5)
                {
                    sortByDistance = sortByDistance.Take(5).ToArray();
                }
                double[,] currentObstacleMatrix = MpcUtils.ObstacleToMatrix(sortByDistance);

                // 求解优化问题并设置下一次优化的初值
                if (!_mpcMotionControl.Calculate(curPoseMatrix, refMatrix, _xInitial,
                    currentObstacleMatrix, out double[] x, out alglib.minnlcreport rep))
                {
                    TestKit.Logger.Error($"MPC优化失败！");
                    return;
                }
                else
                {
                    // Estimated poses and motions are decoded from the solution vector x and
                    // stored to warm-start the next cycle.
                    _lastEstimatePoses = MpcUtils.GetEstimatePoseArray(x, _nMpcParameter.N, _nMpcParameter.T);
                    _guessMotions = MpcUtils.GetAckermanMotion(x, _nMpcParameter.N, _nMpcParameter.M, _nMpcParameter.T);
                    // The first BoundarySkipStep poses of both arrays are skipped. If any
                    // remaining predicted pose projects beyond LeftSafeBoundary or below
                    // RightSafeBoundary relative to the reference, a zero motion is commanded
                    // instead.
                    if (MpcUtils.ComputeProjectionLengthToReferPath(refPoseArray.Skip(_nMpcParameter.BoundarySkipStep).ToArray(),
                        _lastEstimatePoses.Skip(_nMpcParameter.BoundarySkipStep).ToArray()).Any(d => d > _nMpcParameter.LeftSafeBoundary ||
                                                                                   d < _nMpcParameter.RightSafeBoundary))
                    {
                        TestKit.Logger.Error($"有点快到边界了！");
                        await OutputRobotMotion.WriteAsync(StampFactory.Make(new RobotAckermanMotion(0, 0)), token);
                    }
                    else
                    {
                        // The command sent is element 1 of the decoded motions, not element 0.
                        await OutputRobotMotion.WriteAsync(StampFactory.Make(_guessMotions[1]), token);
                    }
                    await OutputEstimatePoses.WriteAsync(StampFactory.Make(_lastEstimatePoses), token);
                }

                // Clearing the pose cache here makes the next cycle use a pose received after this
                // one, instead of poses queued while the solver ran.
                InputCurPose.CleanCache();
            }
        }
    }
}
