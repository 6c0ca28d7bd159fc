/*
 * Follows a path with a car-like chassis using model-predictive control, as a message-driven
 * component. Each ExecuteAsync call waits on six input ports, handles whichever message is ready
 * first, and returns. Track-signal, path, index, speed-ratio and chassis-limit messages only
 * change shared state: the Frenet path, the index, the tracking flag and the solver bounds. Each
 * pose message runs one control step from that state. OnEnable must run before ExecuteAsync,
 * because it builds the parameter set, model, solver, distance array and first guess that every
 * branch reads.
 */
using Norvilin.Robobase.Component.Algorithm.PathTracker.Mpc.Tools;
using Norvilin.Robobase.Component.Algorithm.PathTracker.Mpc.DateType;
using System;
using Norvilin.Robobase.Component.Coordinate.Frenet;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype;
using Norvilin.Robobase.Geometry;

namespace Norvilin.Robobase.Component.Algorithm.PathTracker.Mpc {
    [Serializable]
    public class MpcAckermanPathTracker : BaseComponent {
        #region private fields

        /// <summary>
        /// Solver whose speed and steer bounds change only through UpdateBoundary, so every branch
        /// that alters a limit or the speed calls it again right after.
        /// </summary>
        private MpcMotionControl _mpcMotionControl;
        private MpcParameter _mpcParameter;
        private MpcAckermanModel _ackermanModel;
        /// <summary>
        /// Warm-start control sequence for the solver; each successful solve replaces it with the
        /// solution, and its average speed serves as the speed measure in the arrival test.
        /// </summary>
        private RobotAckermanMotion[] _guessMotions;


        /// <summary>
        /// Path distances used to sample reference poses ahead of the index, rebuilt from the
        /// horizon, a target speed and the step time whenever that speed changes.
        /// </summary>
        private double[] _targetDistance;
        /// <summary>
        /// Path in Frenet form; null until a path message arrives, and null again after tracking is
        /// switched off.
        /// </summary>
        private FrenetBase _frenetBase;

        /// <summary>
        /// Progress index on the path; any negative value means no index yet, and pose messages
        /// then do nothing.
        /// </summary>
        private double _trackIndex = -1.0;
        private bool _isTracking = false;

        #endregion

        #region ports

        public InputPort<Stamp<bool>> InputTrackSignal = new InputPort<Stamp<bool>>();

        public InputPort<Stamp<Pose2D[]>> InputTargetPath = new InputPort<Stamp<Pose2D[]>>();

        public InputPort<Stamp<double>> InputTrackIndex = new InputPort<Stamp<double>>();

        public InputPort<Stamp<RobotAckermanParameters>> InputAckermanParameters = new InputPort<Stamp<RobotAckermanParameters>>();

        public InputPort<Stamp<Pose2D>> InputCurPose = new InputPort<Stamp<Pose2D>>();

        public InputPort<Stamp<double>> InputTargetSpeedRatio = new InputPort<Stamp<double>>();

        /// <summary>
        /// Carries one car-like command per successful pose step, plus a zero command on arrival.
        /// </summary>
        public OutputPort<Stamp<RobotAckermanMotion>> OutputRobotMotion = new OutputPort<Stamp<RobotAckermanMotion>>();

        public OutputPort<Stamp<Pose2D[]>> OutputEstimatePoses = new OutputPort<Stamp<Pose2D[]>>();

        public OutputPort<Stamp<Pose2D[]>> OutputReferencePoses = new OutputPort<Stamp<Pose2D[]>>();

        /// <summary>
        /// Fires on arrival, after which tracking is off until a new true signal comes.
        /// </summary>
        public OutputPort<Stamp<Trigger>> OutputArriveTrigger = new OutputPort<Stamp<Trigger>>();

        #endregion

        /// <summary>
        /// Declares the configuration read in OnEnable; these names must match the strings passed
        /// to GetProperty there exactly, and only TargetSpeedRatio is optional.
        /// </summary>
        public MpcAckermanPathTracker() {
            Constraints.Add(new Constraint {
                Type = ConstraintType.BuildIn,
                PropertyName = "PredictStep",
                PropertyType = typeof(int),
                Required = true
            });

            Constraints.Add(new Constraint {
                Type = ConstraintType.BuildIn,
                PropertyName = "DeltaTime",
                PropertyType = typeof(double),
                Required = true
            });

            Constraints.Add(new Constraint {
                Type = ConstraintType.BuildIn,
                PropertyName = "PositionWeight",
                PropertyType = typeof(double),
                Required = true
            });

            Constraints.Add(new Constraint {
                Type = ConstraintType.BuildIn,
                PropertyName = "ControlWeight",
                PropertyType = typeof(double),
                Required = true
            });

            Constraints.Add(new Constraint {
                Type = ConstraintType.BuildIn,
                PropertyName = "DeltaControlWeight",
                PropertyType = typeof(double),
                Required = true
            });

            Constraints.Add(new Constraint {
                Type = ConstraintType.BuildIn,
                PropertyName = "AngleWeight",
                PropertyType = typeof(double),
                Required = true
            });

            Constraints.Add(new Constraint {
                Type = ConstraintType.BuildIn,
                PropertyName = "SigmaWight",
                PropertyType = typeof(double),
                Required = true
            });

            Constraints.Add(new Constraint {
                Type = ConstraintType.BuildIn,
                PropertyName = "DecentDistance",
                PropertyType = typeof(double),
                Required = true
            });

            Constraints.Add(new Constraint {
                Type = ConstraintType.BuildIn,
                PropertyName = "TargetSpeedRatio",
                PropertyType = typeof(double),
                Required = false
            });
        }

        /// <summary>
        /// The unboxing casts need each required property stored as exactly int or double, or they
        /// throw; a missing or non-double TargetSpeedRatio falls back to 0.5.
        /// </summary>
        protected override void OnEnable() {
            var predictStep = (int)GetProperty("PredictStep");
            var dt = (double)GetProperty("DeltaTime");
            var posWeight = (double)GetProperty("PositionWeight");
            var angleWeight = (double)GetProperty("AngleWeight");
            var sigmaWeight = (double)GetProperty("SigmaWight");
            var ctlWeight = (double)GetProperty("ControlWeight");
            var dctlWeight = (double)GetProperty("DeltaControlWeight");
            var decentDistance = (double)GetProperty("DecentDistance");
            var targetSpeedRatio = GetProperty("TargetSpeedRatio") as double? ?? 0.5;

            _mpcParameter = MpcParamFactory.MakeByWeight(posWeight, angleWeight, ctlWeight, dctlWeight, sigmaWeight);
            _mpcParameter.SetParameters(predictStep, decentDistance, targetSpeedRatio);
            _ackermanModel = new MpcAckermanModel(dt);

            _mpcMotionControl = new MpcMotionControl(_mpcParameter, _ackermanModel);

            // Initial distances and guesses use the full target speed; the stop branch restores
            // exactly these values.
            _targetDistance = MpcUtils.GetTargetDistanceArray(_mpcParameter.T, _mpcParameter.MaxTargetSpeed, _ackermanModel.DeltaTime);
            _guessMotions = MpcUtils.GetGuessAckermanMotionArray(_mpcParameter.T, _mpcParameter.MaxTargetSpeed);
        }


        /// <summary>
        /// Handles one message per call and is meant to be invoked repeatedly; each branch matches
        /// the finished task by identity, so the order of the branches does not set any priority.
        /// </summary>
        public override async Task ExecuteAsync(CancellationToken token) {
            var recTrackSignal = InputTrackSignal.WaitToReadAsync(token);
            var recTargetPath = InputTargetPath.WaitToReadAsync(token);
            var recTargetIndex = InputTrackIndex.WaitToReadAsync(token);
            var recParam = InputAckermanParameters.WaitToReadAsync(token);
            var recCurPose = InputCurPose.WaitToReadAsync(token);
            var recTargetSpeedRatio = InputTargetSpeedRatio.WaitToReadAsync(token);

            var task = await Task.WhenAny(recTrackSignal, recTargetPath, recTargetIndex, recParam, recCurPose, recTargetSpeedRatio);
            if (task == recTrackSignal) {
                var msg = await InputTrackSignal.ReadAsync(token);
                _isTracking = msg.Data;
                // Stopping clears the path and index and resets the distances and guesses to full
                // speed, so the next run starts from a fresh warm start. Starting only sets the
                // flag; a path and an index must still arrive.
                if (!_isTracking) {
                    _frenetBase = null;
                    _trackIndex = -1.0;
                    _targetDistance = MpcUtils.GetTargetDistanceArray(_mpcParameter.T, _mpcParameter.MaxTargetSpeed, _ackermanModel.DeltaTime);
                    _guessMotions = MpcUtils.GetGuessAckermanMotionArray(_mpcParameter.T, _mpcParameter.MaxTargetSpeed);
                    TestKit.Logger.Trace("收到停止追踪消息，重置路径和索引！");
                }
            } else if (task == recTargetPath) {
                var msg = await InputTargetPath.ReadAsync(token);
                // A new path replaces the old one at any time, even while not tracking, and the
                // current index is kept.
                _frenetBase = new FrenetBase(
                    msg.Data);
            } else if (task == recTargetIndex) {
                var msg = await InputTrackIndex.ReadAsync(token);
                // Index messages are dropped while not tracking, so the true track signal must
                // come before the index.
                if (!_isTracking) {
                    TestKit.Logger.Trace($"在非追踪状态下接收到了索引信息:{msg.Data}");
                    return;
                }
                _trackIndex = msg.Data;
            } else if (task == recTargetSpeedRatio) {
                var msg = await InputTargetSpeedRatio.ReadAsync(token);
                // The bounds are recomputed from the parameter set right after the ratio is
                // stored; the distance array follows on the next pose message.
                _mpcParameter.TargetSpeedRatio = msg.Data;
                _mpcMotionControl.UpdateBoundary(_mpcParameter.MaxTargetSpeed, _mpcParameter.MaxSteer);
            } else if (task == recParam) {
                var msg = await InputAckermanParameters.ReadAsync(token);
                // Chassis limits update the parameter set and the model's car length before the
                // bounds are recomputed.
                _mpcParameter.MaxChassisVelocity = msg.Data.MaxSpeed;
                _mpcParameter.MaxSteer = msg.Data.MaxSteer;
                _ackermanModel.UpdateCarLength(msg.Data.RobotLength);
                _mpcMotionControl.UpdateBoundary(_mpcParameter.MaxTargetSpeed, _mpcParameter.MaxSteer);
            } else if (task == recCurPose) {
                var msg = await InputCurPose.ReadAsync(token);
                var curPose = msg.Data;
                // The pose is always read off the port, but nothing is sent unless tracking is on,
                // a path exists and the index is non-negative.
                if (!_isTracking || _frenetBase == null || _trackIndex < 0.0) return;

                var distanceToEnd = _frenetBase.GetDistanceToEnd(_trackIndex);
                // Inside the slowdown zone the target speed is scaled by a ratio taken from the
                // remaining distance. Outside it, full speed is restored on every step, so an
                // earlier slowdown does not persist.
                if (distanceToEnd < _mpcParameter.StartDecentDistance) { //当小于减速距离时，计算实时减速参数
                    // The average speed of the current guess stands in for the vehicle's speed.
                    // Arrival below needs less than 0.01 of distance left and that average under
                    // 0.001, so the vehicle must have slowed as well as reached the end.
                    var averageSpeed = MpcUtils.GetGuessMotionsAverageSpeed(_guessMotions);
                    //判断最近几个guessmotion 的速度是小于阈值---
                    if (distanceToEnd < 0.01 && averageSpeed < 0.001) { //当小于临界距离和速度的时候
                        await OutputArriveTrigger.WriteAsync(StampFactory.Make(new Trigger()), token); //发送到达终点消息
                        await OutputRobotMotion.WriteAsync(StampFactory.Make(new RobotAckermanMotion(0.0, 0.0)), token); //发送前进速度为0的消息
                        // The tracking flag and the index are cleared here. The path stays in
                        // place, but later pose messages are ignored until tracking is re-enabled
                        // and a fresh index arrives.
                        _isTracking = false;
                        _trackIndex = -1.0;
                        return;
                    }
                    // Both the sampling distances and the solver's speed bound use the scaled
                    // speed, so the references and the allowed motion shrink together.
                    var decentRatio = _mpcParameter.GetDecentRatio(distanceToEnd); //计算当前的减速比例
                    _targetDistance = MpcUtils.GetTargetDistanceArray(_mpcParameter.T, _mpcParameter.MaxTargetSpeed * decentRatio, _ackermanModel.DeltaTime); //减速距离
                    _mpcMotionControl.UpdateBoundary(_mpcParameter.MaxTargetSpeed * decentRatio, _mpcParameter.MaxSteer); //重置边界
                } else { //不小于减速距离时，使用原参数
                    _targetDistance = MpcUtils.GetTargetDistanceArray(_mpcParameter.T, _mpcParameter.MaxTargetSpeed, _ackermanModel.DeltaTime);
                    _mpcMotionControl.UpdateBoundary(_mpcParameter.MaxTargetSpeed, _mpcParameter.MaxSteer);
                }

                // Reference poses are sampled from the current index at the target distances and
                // published before solving, so they are sent even when the solve fails.
                _frenetBase.GetArrayByDistanceAndIndex(_trackIndex, _targetDistance,out var refPoseArray);
                await OutputReferencePoses.WriteAsync(StampFactory.Make(refPoseArray), token);

                // On failure no motion is sent, and the previous guess is kept for the next pose.
                if (!_mpcMotionControl.Calculate(refPoseArray, curPose, _guessMotions, out var estimatePoses, out var diffrenceMotions)) { //计算Mpc
                    TestKit.Logger.Error($"MPC优化失败！");
                    return;
                }

                _guessMotions = diffrenceMotions; //迭代，更新速度猜
                // Only the first step of the solution is applied; the rest seeds the next solve.
                await OutputRobotMotion.WriteAsync(StampFactory.Make(_guessMotions[0]), token); //发送第一个控制量
                await OutputEstimatePoses.WriteAsync(StampFactory.Make(estimatePoses), token);
            }
        }
    }
}
