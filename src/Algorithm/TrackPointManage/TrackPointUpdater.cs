/*
 * Moves the tracked index along a path as the car moves and reports it together with a progress
 * fraction. Track results set the path and a starting index, and the tracking signal turns updates
 * on or off; off clears both. While tracking, each pose moves the index by a greedy windowed
 * search. The search never moves the index back, and the index snaps to the last point once it is
 * within WindowSize of the end.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Geometry;

namespace Norvilin.Robobase.Component.Algorithm.TrackPointManage
{
    /// <summary>
    ///跟踪点状态更新
    /// </summary>
    [Serializable]
    public class TrackPointUpdater : BaseComponent
    {
        private Pose2D[] _targetPath;
        private int _trackIndex = -1;
        private bool _isTracking;
        private int _windowSize = 5;
        public InputPort<Stamp<Pose2D>> InputCurPose = new InputPort<Stamp<Pose2D>>();
        public InputPort<Stamp<(int, Pose2D[])>> InputTrackResult = new InputPort<Stamp<(int, Pose2D[])>>();
        public InputPort<Stamp<bool>> InputTrackSignal = new InputPort<Stamp<bool>>();
        public OutputPort<Stamp<int>> OutputTrackIndex = new OutputPort<Stamp<int>>();
        public OutputPort<Stamp<double>> OutputProgress = new OutputPort<Stamp<double>>();

        public TrackPointUpdater()
        {
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Data,
                PropertyName = "WindowSize",
                PropertyType = typeof(int),
                Required = true
            });
        }

        protected override void OnEnable()
        {
            _windowSize = (int)GetProperty("WindowSize");
        }

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var readCurPoseTask = InputCurPose.WaitToReadAsync(token);
            var readTrackResultTask = InputTrackResult.WaitToReadAsync(token);
            var readTrackTask = InputTrackSignal.WaitToReadAsync(token);
            var completed = await Task.WhenAny(readCurPoseTask, readTrackResultTask, readTrackTask);
            if (completed == readTrackResultTask)
            {
                var stampedResult = await InputTrackResult.ReadAsync(token);
                // Empty paths and negative indices, such as the -1 sent for an empty path, are
                // ignored and keep the current state.
                if (stampedResult.Data.Item2.Length == 0 || stampedResult.Data.Item1 < 0)
                    return;

                _targetPath = stampedResult.Data.Item2;
                _trackIndex = stampedResult.Data.Item1;
            }
            else if (completed == readTrackTask)
            {
                var stampedTrackSignal = await InputTrackSignal.ReadAsync(token);
                _isTracking = stampedTrackSignal.Data;
                if (!_isTracking)
                {
                    _trackIndex = -1;
                    _targetPath = null;
                }
            }
            else if (completed == readCurPoseTask)
            {
                var stampedPose = await InputCurPose.ReadAsync(token);
                // Nothing is sent until both a track result and a tracking-on signal have arrived,
                // in either order.
                if (_trackIndex < 0 || _targetPath == null)
                    return;

                if (!_isTracking)
                    return;

                var curPose = stampedPose.Data;
                // Each pass looks at WindowSize points starting at the current index and jumps to
                // the nearest one, repeating until the nearest is the current point; e.g. window 5
                // at index 20 with the nearest at 23 moves to 23, then scans 23 to 27.
                while (_trackIndex < _targetPath.Length - _windowSize)
                {
                    var minDistance = double.MaxValue;
                    var minIndex = _trackIndex;
                    for (var i = 0; i < _windowSize; i++)
                    {
                        var index = _trackIndex + i;
                        if (index >= _targetPath.Length)
                            break;

                        var distance = curPose.DistanceTo(_targetPath[index]);
                        if (distance < minDistance)
                        {
                            minDistance = distance;
                            minIndex = index;
                        }
                    }

                    // On a tie the earlier index stays, because only a strictly smaller distance
                    // replaces the best.
                    if (minIndex == _trackIndex)
                        break;

                    _trackIndex = minIndex;
                }

                // Near the end the index jumps to the last point; e.g. for 100 points and window
                // 5, any index of 95 or more becomes 99.
                if (_trackIndex >= _targetPath.Length - _windowSize)
                {
                    _trackIndex = _targetPath.Length - 1;
                }

                await OutputTrackIndex.WriteAsync(StampFactory.Make(_trackIndex), token);
                // Progress is the index over the last index; e.g. index 99 of 100 points gives
                // 1.0.
                await OutputProgress.WriteAsync(StampFactory.Make((double)_trackIndex / (_targetPath.Length - 1)), token);
            }
        }
    }
}
