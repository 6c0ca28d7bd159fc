/*
 * Moves a fractional track index along a Frenet wrapper of the path and reports it together with
 * progress. Track results rebuild the wrapper and set the index, and a tracking-off signal clears
 * both. While tracking, each pose asks the wrapper for the closest index within WindowSize of the
 * current one; that index is sent and becomes the start for the next pose.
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
    public class TrackPointUpdaterNew : BaseComponent
    {
        private Coordinate.Frenet.FrenetBase _frenetBase;
        private double _trackIndex = -1;
        private bool _isTracking;
        private int _windowSize = 5;
        public InputPort<Stamp<Pose2D>> InputCurPose = new InputPort<Stamp<Pose2D>>();
        public InputPort<Stamp<(int, Pose2D[])>> InputTrackResult = new InputPort<Stamp<(int, Pose2D[])>>();
        public InputPort<Stamp<bool>> InputTrackSignal = new InputPort<Stamp<bool>>();
        public OutputPort<Stamp<double>> OutputTrackIndex = new OutputPort<Stamp<double>>();
        public OutputPort<Stamp<double>> OutputProgress = new OutputPort<Stamp<double>>();

        public TrackPointUpdaterNew()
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
                if (stampedResult.Data.Item2.Length == 0 || stampedResult.Data.Item1 < 0)
                    return;

                // Each track result replaces the wrapper, so the index always refers to the latest
                // path.
                _frenetBase = new Coordinate.Frenet.FrenetBase(stampedResult.Data.Item2);
                _trackIndex = stampedResult.Data.Item1;
            }
            else if (completed == readTrackTask)
            {
                var stampedTrackSignal = await InputTrackSignal.ReadAsync(token);
                _isTracking = stampedTrackSignal.Data;
                if (!_isTracking)
                {
                    _trackIndex = -1;
                    _frenetBase = null;
                }
            }
            else if (completed == readCurPoseTask)
            {
                var stampedPose = await InputCurPose.ReadAsync(token);
                // A result that arrives before the tracking-on signal is kept, so the two may
                // arrive in either order.
                if (!_isTracking)
                    return;

                if (_trackIndex < 0 || _frenetBase == null)
                    return;

                var curPose = stampedPose.Data;
                var nextTrackIndex = _frenetBase.GetClosestIndexInWindow(_trackIndex, curPose, _windowSize);

                await OutputTrackIndex.WriteAsync(StampFactory.Make(nextTrackIndex), token);
                // Progress divides by the wrapper's Length minus one; e.g. index 49.5 with Length
                // 100 gives 0.5.
                await OutputProgress.WriteAsync(StampFactory.Make(nextTrackIndex / (_frenetBase.Length - 1)), token);
                // Stored after sending, so the search for the next pose starts from this index.
                _trackIndex = nextTrackIndex;
            }
        }
    }
}
