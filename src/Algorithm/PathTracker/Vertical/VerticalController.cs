/*
 * Computes a forward speed command for path tracking from the distance between the robot and a
 * look-ahead point on the target path. Each call handles one message from one of four input ports:
 * path, track index, tracking flag or current pose. Only a pose message can produce output. It
 * does so only when a path is stored, a non-negative index has arrived since the last path or
 * stop, and tracking is on. The look-ahead point lies TrackLength further along the path than the
 * track index. The signed, scaled distance to it goes through the PID controller and is clamped to
 * ±MaxSpeed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Coordinate.Frenet;
using Norvilin.Robobase.Component.Coordinate.Tools;
using Norvilin.Robobase.Component.Algorithm.PID;
using Norvilin.Robobase.Geometry;

namespace Norvilin.Robobase.Component.Algorithm.PathTracker.Vertical
{
    /// <summary>
    /// 垂直跟踪控制器
    /// </summary>
    [Serializable]
    public class VerticalController : BaseComponent
    {
        /// <summary>
        /// 当前姿态的输入端口
        /// </summary>
        public InputPort<Stamp<Pose2D>> InputCurPose = new InputPort<Stamp<Pose2D>>();
        /// <summary>
        /// 目标姿态的输入端口
        /// </summary>
        public InputPort<Stamp<Pose2D[]>> InputTargetPath = new InputPort<Stamp<Pose2D[]>>();
        /// <summary>
        /// 轨迹追踪点索引
        /// </summary>
        public InputPort<Stamp<int>> InputTrackIndex = new InputPort<Stamp<int>>();
        /// <summary>
        /// 跟踪组件信号
        /// </summary>
        public InputPort<Stamp<bool>> InputTrackSignal = new InputPort<Stamp<bool>>();
        /// <summary>
        /// 跟踪输出端口
        /// </summary>
        public OutputPort<Stamp<double>> OutputVelocity = new OutputPort<Stamp<double>>();

        private FrenetBase _frenetBase;
        private PidController _pidController;
        private Pose2D[] _targetPath;

        private double _maxSpeed = 0.5;//小车最大速度
        private double _kFactor = 1.5;//控制经验系数
        private double _trackLength = 5.0;//追踪长度
        /// <summary>
        /// -1 means no index has arrived since the last path or stop; pose messages are ignored
        /// until a non-negative index arrives.
        /// </summary>
        private int _trackIndex = -1;
        private bool _isTracking;


        #region 生命周期

        public VerticalController()
        {
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Property,
                PropertyName = "TrackLength",
                PropertyType = typeof(double),
                Required = true
            });
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Property,
                PropertyName = "MaxSpeed",
                PropertyType = typeof(double),
                Required = true
            });
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Property,
                PropertyName = "KFactor",
                PropertyType = typeof(double),
                Required = true
            });
        }

        protected override void OnEnable()
        {
            _trackLength = (double)GetProperty("TrackLength");
            _maxSpeed = (double)GetProperty("MaxSpeed");
            _kFactor = (double)GetProperty("KFactor");
            // The controller is rebuilt on every enable with a fixed PidParam(0.5, 0, 0) and
            // MaxSpeed, converted to float, as its limit.
            PidParam pidParam = new PidParam(0.5f, 0, 0);
            _pidController = new PidController(pidParam, Convert.ToSingle(_maxSpeed), new PositionalCalculator());
        }

        #endregion

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var readTargetTask = InputTargetPath.WaitToReadAsync(token);
            var readTrackTask = InputTrackIndex.WaitToReadAsync(token);
            var readCurTask = InputCurPose.WaitToReadAsync(token);
            var readSignalTask = InputTrackSignal.WaitToReadAsync(token);
            Task[] t = { readTargetTask, readTrackTask, readCurTask, readSignalTask };
            t.Shuffle();
            var taskComplete = await Task.WhenAny(t);

            if (taskComplete == readTargetTask)
            {
                var pathData = await InputTargetPath.ReadAsync(token);
                // Paths with fewer than two poses are ignored, and the previous path, FrenetBase
                // and index stay in place.
                if (pathData.Data.Length < 2)
                    return;
                _targetPath = pathData.Data;
                _frenetBase = new FrenetBase(_targetPath);
                // A new path invalidates the old index, so speed output stops until the next index
                // arrives.
                _trackIndex = -1;
            }

            if (taskComplete == readSignalTask)
            {
                var signalData = await InputTrackSignal.ReadAsync(token);
                _isTracking = signalData.Data;
                // Stopping clears the path and index but keeps _frenetBase. The cleared path alone
                // blocks output until a new path arrives.
                if (!_isTracking)
                {
                    _trackIndex = -1;
                    _targetPath = null;
                }
            }

            if (taskComplete == readTrackTask)
            {
                var trackData = await InputTrackIndex.ReadAsync(token);
                _trackIndex = trackData.Data;
                // Storing the index ends the call; no speed is computed from an index message.
                return;
            }

            if (taskComplete == readCurTask)
            {
                var curData = await InputCurPose.ReadAsync(token);
                var cur = curData.Data;

                if (_targetPath == null)
                    return;
                if (_trackIndex < 0)
                    return;
                if (!_isTracking)
                    return;
                //路径点计算
                int trackPointIndex = _frenetBase.FindIndexByDistance(_trackIndex, _trackLength);
                // The index from FindIndexByDistance is capped at the last pose, so near the
                // path's end the look-ahead point is the final pose.
                if (trackPointIndex >= _targetPath.Length)
                    trackPointIndex = _targetPath.Length - 1;

                Pose2D joinPose = _targetPath[trackPointIndex];
                //计算偏差
                double deviation = joinPose.DistanceTo(cur);

                // The sign is +1 when the X of GlobalToLocal(cur, joinPose) is positive, otherwise
                // -1, so zero counts as negative. Example: distance 0.4 with KFactor 1.5 gives
                // ±0.6.
                float pidInput = Convert.ToSingle(
                     (CoordinateTransform2D.GlobalToLocal(cur, joinPose).Position.X > 0 ? 1 : -1)
                     * deviation * _kFactor);

                //计算线速度
                double newVelocity = _pidController.AbsCalculate(pidInput);

                //速度修正处理
                newVelocity = newVelocity.Clamp(-_maxSpeed, _maxSpeed);

                // The PID result is clamped again before sending, so with MaxSpeed 0.5 any larger
                // magnitude goes out as 0.5 or -0.5.
                await OutputVelocity.WriteAsync(StampFactory.Make(newVelocity), token);
            }

        }
    }
}
