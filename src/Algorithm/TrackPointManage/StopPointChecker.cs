/*
 * Fires one stop trigger when the car has settled at the last point of the tracked path. Path,
 * tracking-signal and track-index inputs update state. Each pose adds its distance to the final
 * point to a time-windowed queue, but only when a path is held, tracking is on, the index is near
 * the end and no arrival is latched. The trigger fires when the latest distance is under StopBias,
 * the queue is full and its distances have a standard deviation under StopStd.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Geometry;
using MathNet.Numerics.Statistics;

namespace Norvilin.Robobase.Component.Algorithm.TrackPointManage
{
    [Serializable]
    public class StopPointChecker : BaseComponent
    {
        /// <summary>
        /// Largest allowed gap between pose timestamps; a longer gap clears the distance window.
        /// </summary>
        private const int timeoutMs = 3000; //滑动窗口时间大于此时间将被抛弃
        public InputPort<Stamp<Pose2D>> InputCurPose = new InputPort<Stamp<Pose2D>>();
        public InputPort<Stamp<Pose2D[]>> InputTargetPath = new InputPort<Stamp<Pose2D[]>>();
        public InputPort<Stamp<int>> InputTrackIndex = new InputPort<Stamp<int>>();
        public InputPort<Stamp<bool>> InputTrackSignal = new InputPort<Stamp<bool>>();
        public OutputPort<Stamp<Trigger>> OutputStopTrigger = new OutputPort<Stamp<Trigger>>();
        private FixedSizeQueue<double> _distanceQueue; // 用于存储小车到到达点的距离
        private bool _isArrived; //是否到达目标点
        private bool _isTracking;
        private int _observeTimeMs = 3000;
        private double _stopBias = 0.1;
        private double _stopStd = 0.05;
        private Pose2D[] _targetPath;
        private int _trackIndex = -1;

        public StopPointChecker()
        {
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Data,
                PropertyName = "StopStd",
                PropertyType = typeof(double),
                Required = true
            });
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Data,
                PropertyName = "StopBias",
                PropertyType = typeof(double),
                Required = true
            });
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Data,
                PropertyName = "ObserveTimeMs",
                PropertyType = typeof(int),
                Required = true
            });
        }

        protected override void OnEnable()
        {
            _stopStd = (double)GetProperty("StopStd");
            _stopBias = (double)GetProperty("StopBias");
            _observeTimeMs = (int)GetProperty("ObserveTimeMs");
            // Capacity is ObserveTimeMs / 50 by integer division; e.g. 3000 gives 60 samples, and
            // all of them are needed before arrival can be declared.
            _distanceQueue = new FixedSizeQueue<double>(_observeTimeMs / 50, timeoutMs);
        }

        public override async Task ExecuteAsync(CancellationToken token)
        {
            //循迹路径
            var readTargetPath = InputTargetPath.WaitToReadAsync(token);
            //当前位置
            var readCurPose = InputCurPose.WaitToReadAsync(token);
            //外部循迹信号
            var readTrackSignal = InputTrackSignal.WaitToReadAsync(token);
            //当前循迹点索引
            var readTrackIndex = InputTrackIndex.WaitToReadAsync(token);
            // No reordering here: when several ports are ready together, Task.WhenAny returns the
            // one earliest in this list.
            var completedTask = await Task.WhenAny(readTargetPath, readCurPose, readTrackSignal, readTrackIndex);

            if (completedTask == readTargetPath)
            {
                var stampedPath = await InputTargetPath.ReadAsync(token);
                // Paths with fewer than two points are ignored and leave the state as it was.
                if (stampedPath.Data.Length < 2)
                    return;

                _targetPath = stampedPath.Data;
                // A new path turns tracking off, so the tracking-on signal must come after it;
                // arrival, window and index also restart.
                _isTracking = false;
                _isArrived = false;
                _distanceQueue.Clear();
                _trackIndex = -1; //清空循迹索引
            }
            else if (completedTask == readTrackSignal)
            {
                var stampedTrackSignal = await InputTrackSignal.ReadAsync(token);
                _isTracking = stampedTrackSignal.Data;

                if (!_isTracking)
                {
                    _isArrived = false;
                    _distanceQueue.Clear();
                    // Switching tracking off also drops the path, so both a new path and a new
                    // on-signal are needed.
                    _targetPath = null;
                    _trackIndex = -1; //清空循迹索引
                }
            }
            else if (completedTask == readTrackIndex)
            {
                var stampedTrackIndex = await InputTrackIndex.ReadAsync(token);
                _trackIndex = stampedTrackIndex.Data;
            }
            else if (completedTask == readCurPose)
            {
                var stampedCurPose = await InputCurPose.ReadAsync(token);
                if (_targetPath == null)
                    return;

                if (!_isTracking)
                    return;

                // Only the last stretch is checked: a 100-point path needs index 95 or more, and
                // the reset value -1 blocks any path of five or more points.
                if (_trackIndex < _targetPath.Length - 5)
                    return;

                if (_isArrived)
                    return;

                var distance = stampedCurPose.Data.DistanceTo(_targetPath.Last());
                // The gap check uses the pose stamp's BornTime, not the time of handling.
                _distanceQueue.Enqueue(distance, stampedCurPose.BornTime);
                if (distance < _stopBias && _distanceQueue.IsFull())
                {
                    // The spread test rejects a car that only passes the end point: e.g. falling
                    // distances 0.5, 0.3, 0.08 spread far more than those of a car standing still.
                    var std = _distanceQueue.GetElements().StandardDeviation();
                    if (std < _stopStd)
                    {
                        await OutputStopTrigger.WriteAsync(StampFactory.Make(new Trigger()), token);
                        TestKit.Logger.Trace("到达目标点,标准差：" + std + "偏差 :" + distance);
                        // The flag stays set until a new path or a tracking-off signal, so each
                        // arrival triggers only once.
                        _isArrived = true;
                    }
                }
            }
        }
    }
}
