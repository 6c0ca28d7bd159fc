/*
 * Follows a path with a differential-drive robot by running model-predictive control on a car-like
 * kinematic model, then converting its first command into differential motion. Each ExecuteAsync
 * call waits on six ports, handles the first ready message and returns. Control messages update
 * shared state, and pose messages run one control step. Differential speed limits are mapped onto
 * a speed limit and a steer limit of the internal model, using the configured simulated car
 * length. OnEnable must run first, and poses give output only while tracking, with a path present
 * and a non-negative index.
 */
using Norvilin.Robobase.Component.Algorithm.PathTracker.Mpc.Tools;
using Norvilin.Robobase.Component.Algorithm.PathTracker.Mpc.DateType;
using System;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype;
using Norvilin.Robobase.Geometry;
using Norvilin.Robobase.Component.Coordinate.Frenet;

namespace Norvilin.Robobase.Component.Algorithm.PathTracker.Mpc
{
    [Serializable]
    public class MpcDifferencePathTracker : BaseComponent
    {
        #region private fields

        /// <summary>
        /// Solver whose speed and steer bounds change only through UpdateBoundary, which is called
        /// after every limit or speed change.
        /// </summary>
        private MpcMotionControl _mpcMotionControl;
        private MpcParameter _mpcParameter;
        /// <summary>
        /// Car-like model with a fixed simulated length; it is used both for prediction and for
        /// turning solutions into differential motion.
        /// </summary>
        private MpcAckermanModel _ackermanModel;

        /// <summary>
        /// Path distances for sampling references, rebuilt from the horizon, a target speed and the
        /// step time whenever that speed changes.
        /// </summary>
        private double[] _targetDistance;
        /// <summary>
        /// Guesses stay in car-like form even though the output is differential.
        /// </summary>
        private RobotAckermanMotion[] _guessMotions;
        /// <summary>
        /// A negative value means no index; pose messages are ignored until a non-negative one
        /// arrives.
        /// </summary>
        private double _trackIndex = -1.0;
        private bool _isTracking = false;

        /// <summary>
        /// Null until a path arrives and after tracking stops; the arrival branch leaves it in
        /// place.
        /// </summary>
        private FrenetBase _frenetBase;

        #endregion

        #region ports

        public InputPort<Stamp<bool>> InputTrackSignal = new InputPort<Stamp<bool>>();

        public InputPort<Stamp<Pose2D[]>> InputTargetPath = new InputPort<Stamp<Pose2D[]>>();

        public InputPort<Stamp<double>> InputTrackIndex = new InputPort<Stamp<double>>();

        public InputPort<Stamp<RobotDifferenceParameters>> InputDifferenceParameters = new InputPort<Stamp<RobotDifferenceParameters>>();

        public InputPort<Stamp<Pose2D>> InputCurPose = new InputPort<Stamp<Pose2D>>();

        public InputPort<Stamp<double>> InputTargetSpeedRatio = new InputPort<Stamp<double>>();

        /// <summary>
        /// Carries converted differential commands, plus a zero command on arrival.
        /// </summary>
        public OutputPort<Stamp<RobotDifferenceMotion>> OutputRobotMotion = new OutputPort<Stamp<RobotDifferenceMotion>>();

        public OutputPort<Stamp<Pose2D[]>> OutputEstimatePoses = new OutputPort<Stamp<Pose2D[]>>();

        public OutputPort<Stamp<Pose2D[]>> OutputReferencePoses = new OutputPort<Stamp<Pose2D[]>>();

        public OutputPort<Stamp<Trigger>> OutputArriveTrigger = new OutputPort<Stamp<Trigger>>();

        #endregion

        /// <summary>
        /// These property names must match the GetProperty strings in OnEnable exactly.
        /// SimCarLength sets the model length, and only TargetSpeedRatio is optional.
        /// </summary>
        public MpcDifferencePathTracker()
        {
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.BuildIn,
                PropertyName = "PredictStep",
                PropertyType = typeof(int),
                Required = true
            });

            Constraints.Add(new Constraint
            {
                Type = ConstraintType.BuildIn,
                PropertyName = "DeltaTime",
                PropertyType = typeof(double),
                Required = true
            });

            Constraints.Add(new Constraint
            {
                Type = ConstraintType.BuildIn,
                PropertyName = "PositionWeight",
                PropertyType = typeof(double),
                Required = true
            });

            Constraints.Add(new Constraint
            {
                Type = ConstraintType.BuildIn,
                PropertyName = "ControlWeight",
                PropertyType = typeof(double),
                Required = true
            });

            Constraints.Add(new Constraint
            {
                Type = ConstraintType.BuildIn,
                PropertyName = "DeltaControlWeight",
                PropertyType = typeof(double),
                Required = true
            });

            Constraints.Add(new Constraint
            {
                Type = ConstraintType.BuildIn,
                PropertyName = "AngleWeight",
                PropertyType = typeof(double),
                Required = true
            });

            Constraints.Add(new Constraint
            {
                Type = ConstraintType.BuildIn,
                PropertyName = "SigmaWight",
                PropertyType = typeof(double),
                Required = true
            });

            Constraints.Add(new Constraint
            {
                Type = ConstraintType.BuildIn,
                PropertyName = "SimCarLength",
                PropertyType = typeof(double),
                Required = true
            });

            Constraints.Add(new Constraint
            {
                Type = ConstraintType.BuildIn,
                PropertyName = "DecentDistance",
                PropertyType = typeof(double),
                Required = true
            });

            Constraints.Add(new Constraint
            {
                Type = ConstraintType.BuildIn,
                PropertyName = "TargetSpeedRatio",
                PropertyType = typeof(double),
                Required = false
            });
        }

        /// <summary>
        /// Required properties must be boxed as exactly int or double for the unboxing casts;
        /// TargetSpeedRatio defaults to 0.5 when it is absent or not a double.
        /// </summary>
        protected override void OnEnable()
        {
            var predictStep = (int)GetProperty("PredictStep");
            var dt = (double)GetProperty("DeltaTime");
            var posWeight = (double)GetProperty("PositionWeight");
            var angleWeight = (double)GetProperty("AngleWeight");
            var sigmaWeight = (double)GetProperty("SigmaWight");
            var ctlWeight = (double)GetProperty("ControlWeight");
            var dctlWeight = (double)GetProperty("DeltaControlWeight");
            var carLength = (double)GetProperty("SimCarLength");
            var decentDistance = (double)GetProperty("DecentDistance");
            var targetSpeedRatio = GetProperty("TargetSpeedRatio") as double? ?? 0.5;

            _mpcParameter = MpcParamFactory.MakeByWeight(posWeight, angleWeight, ctlWeight, dctlWeight, sigmaWeight);
            _mpcParameter.SetParameters(predictStep, decentDistance, targetSpeedRatio);
            // The car length is fixed here and read back later, both when mapping limits and when
            // converting output.
            _ackermanModel = new MpcAckermanModel(dt, carLength);

            _mpcMotionControl = new MpcMotionControl(_mpcParameter, _ackermanModel);

            _targetDistance = MpcUtils.GetTargetDistanceArray(_mpcParameter.T, _mpcParameter.MaxTargetSpeed, _ackermanModel.DeltaTime);
            // Initial full-speed distances and guesses; the stop and arrival branches reset to
            // these same values.
            _guessMotions = MpcUtils.GetGuessAckermanMotionArray(_mpcParameter.T, _mpcParameter.MaxTargetSpeed);
        }


        /// <summary>
        /// Handles one message per call and is meant to be invoked repeatedly; each branch matches
        /// the finished task by identity.
        /// </summary>
        public override async Task ExecuteAsync(CancellationToken token) {
            var recTrackSignal = InputTrackSignal.WaitToReadAsync(token);
            var recTargetPath = InputTargetPath.WaitToReadAsync(token);
            var recTargetIndex = InputTrackIndex.WaitToReadAsync(token);
            var recRobotDifferenceParameters = InputDifferenceParameters.WaitToReadAsync(token);
            var recCurPose = InputCurPose.WaitToReadAsync(token);
            var recTargetSpeedRatio = InputTargetSpeedRatio.WaitToReadAsync(token);

            var task = await Task.WhenAny(recTrackSignal, recTargetPath, recTargetIndex, recRobotDifferenceParameters, recCurPose, recTargetSpeedRatio);
            if (task == recTrackSignal) {
                var msg = await InputTrackSignal.ReadAsync(token);
                _isTracking = msg.Data;
                // Stopping clears the path and index and restores full-speed distances and
                // guesses; starting only sets the flag.
                if (!_isTracking) {
                    _frenetBase = null;
                    _trackIndex = -1.0;
                    _targetDistance = MpcUtils.GetTargetDistanceArray(_mpcParameter.T, _mpcParameter.MaxTargetSpeed, _ackermanModel.DeltaTime);
                    _guessMotions = MpcUtils.GetGuessAckermanMotionArray(_mpcParameter.T, _mpcParameter.MaxTargetSpeed);
                }
            } else if (task == recTargetPath) {
                var msg = await InputTargetPath.ReadAsync(token);
                // A path can be replaced at any time, also while not tracking, and the index is
                // kept.
                _frenetBase = new FrenetBase(
                    msg.Data);
            } else if (task == recTargetIndex) {
                var msg = await InputTrackIndex.ReadAsync(token);
                // Indexes that arrive before tracking is enabled are dropped, so the true signal
                // must come first.
                if (!_isTracking) {
                    TestKit.Logger.Trace($"在非追踪状态下接收到了索引信息:{msg.Data}");
                    return;
                }
                _trackIndex = msg.Data;
            } else if (task == recTargetSpeedRatio) {
                var msg = await InputTargetSpeedRatio.ReadAsync(token);
                _mpcParameter.TargetSpeedRatio = Convert.ToSingle(msg.Data);
                // The bounds are recomputed right after the ratio is stored; the distance array
                // follows on the next pose.
                _mpcMotionControl.UpdateBoundary(_mpcParameter.MaxTargetSpeed, _mpcParameter.MaxSteer);
            } else if (task == recRobotDifferenceParameters) {
                var msg = await InputDifferenceParameters.ReadAsync(token);
                var param = msg.Data;
                // Maps differential limits to a steer limit: the turning radius is max linear
                // speed over max angular speed, and the steer angle is atan(carLength / radius).
                // For linear 1, angular 2 and car length 0.5, the radius is 0.5 and the limit is
                // atan(1), about 0.785 rad.
                var robotRadius = param.MaxLinearVelocity / param.MaxAngularVelocity;
                var steerAngle = Math.Atan(_ackermanModel.CarLength / robotRadius);
                _mpcParameter.MaxChassisVelocity = param.MaxLinearVelocity;
                _mpcParameter.MaxSteer = steerAngle;
                _mpcMotionControl.UpdateBoundary(_mpcParameter.MaxTargetSpeed, _mpcParameter.MaxSteer);
            } else if (task == recCurPose) {
                var msg = await InputCurPose.ReadAsync(token);
                var curPose = msg.Data;
                // The pose is always read off the port; control runs only with tracking on, a path
                // present and a non-negative index.
                if (!_isTracking || _frenetBase == null || _trackIndex < 0.0) return;
                var distanceToEnd = _frenetBase.GetDistanceToEnd(_trackIndex);
                if (distanceToEnd < _mpcParameter.StartDecentDistance) { //当小于减速距离时，计算实时减速参数
                    // The guess's average speed stands in for the robot's speed. Arrival needs
                    // less than 0.01 of distance left and that average below 0.1.
                    var averageSpeed = MpcUtils.GetGuessMotionsAverageSpeed(_guessMotions);
                    if (distanceToEnd < 0.01 && averageSpeed < 0.1) { //当小于临界距离和速度的时候
                        TestKit.Logger.Trace("主动发出到达终点消息");
                        await OutputArriveTrigger.WriteAsync(StampFactory.Make(new Trigger()), token); //发送到达终点消息
                        await OutputRobotMotion.WriteAsync(StampFactory.Make(new RobotDifferenceMotion(0.0, 0.0)), token); //发送前进速度为0的消息
                        // The flag, the index, the distances and the guesses are reset.
                        // Re-enabling tracking without sending a new path reuses the old path.
                        _isTracking = false;
                        _trackIndex = -1.0;
                        _targetDistance = MpcUtils.GetTargetDistanceArray(_mpcParameter.T, _mpcParameter.MaxTargetSpeed, _ackermanModel.DeltaTime);
                        _guessMotions = MpcUtils.GetGuessAckermanMotionArray(_mpcParameter.T, _mpcParameter.MaxTargetSpeed);
                        return;
                    }
                    // Inside the slowdown zone, the reference spacing and the solver's speed bound
                    // are both scaled by the same ratio from the remaining distance.
                    var decentRatio = _mpcParameter.GetDecentRatio(distanceToEnd); //计算当前的减速比例
                    _targetDistance = MpcUtils.GetTargetDistanceArray(_mpcParameter.T, _mpcParameter.MaxTargetSpeed * decentRatio, _ackermanModel.DeltaTime); //减速距离
                    _mpcMotionControl.UpdateBoundary(_mpcParameter.MaxTargetSpeed * decentRatio, _mpcParameter.MaxSteer); //重置边界
                } else {
                    // Outside the zone, full speed is restored on every step, which undoes any
                    // earlier scaling.
                    _targetDistance = MpcUtils.GetTargetDistanceArray(_mpcParameter.T, _mpcParameter.MaxTargetSpeed, _ackermanModel.DeltaTime);
                    _mpcMotionControl.UpdateBoundary(_mpcParameter.MaxTargetSpeed, _mpcParameter.MaxSteer);
                }

                // References are sampled from the index at the target distances and published
                // before the solve, so they go out even if it fails.
                _frenetBase.GetArrayByDistanceAndIndex(_trackIndex, _targetDistance,out var refPoseArray);
                await OutputReferencePoses.WriteAsync(StampFactory.Make(refPoseArray), token);

                // On failure no motion is sent, and the old guess stays for the next pose.
                if (!_mpcMotionControl.Calculate(refPoseArray, curPose, _guessMotions, out var estimatePoses, out var diffrenceMotions)) { //计算Mpc
                    TestKit.Logger.Error($"MPC优化失败！");
                    return;
                }
                _guessMotions = diffrenceMotions; //迭代，更新速度猜
                // The first car-like step is converted using the model's car length, while the
                // whole solution is kept as the next guess.
                var motion = RobotDifferenceMotion.FromAckerman(diffrenceMotions[0], _ackermanModel.CarLength);//转换为差分运动
                await OutputRobotMotion.WriteAsync(StampFactory.Make(motion), token);
                await OutputEstimatePoses.WriteAsync(StampFactory.Make(estimatePoses), token);
            }
        }

        #region static methods


        /// <summary>
        ///  获取合适的目标线速度
        /// </summary>
        public static double GetSpeedRatio(double curvature) {
            // Maps curvature to a speed ratio that falls linearly with its magnitude, clamped to
            // [0.5, 1]. Curvature 0 gives 1.0556, clamped to 1, and the ratio stays at 1 up to
            // about 0.05. A curvature of 0.3 gives about 0.722, and 0.5 or more gives 0.5 after
            // clamping.
            return MathExtend.Clamp(-1.1111 * Math.Abs(curvature) + 1.0556, 0.5, 1);
        }

        #endregion
    }
}
