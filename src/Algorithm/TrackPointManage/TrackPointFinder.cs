/*
 * Finds the path point the car should track, searching from a given start index. Each run handles
 * whichever input is ready first. Poses are stored, and each local path with its start index is
 * searched against the latest pose. A found index is sent with the path as a track result; a
 * failed search fires a trigger instead, and an empty path is passed on as index -1.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Geometry;

namespace Norvilin.Robobase.Component.Algorithm.TrackPointManage
{
    /// <summary>
    ///搜索最近的跟踪点
    /// </summary>
    [Serializable]
    public class TrackPointFinder : BaseComponent
    {
        public InputPort<Stamp<Pose2D>> InputCurPose = new InputPort<Stamp<Pose2D>>();
        public InputPort<Stamp<(int, Pose2D[])>> InputLocalPath = new InputPort<Stamp<(int, Pose2D[])>>();
        public OutputPort<Stamp<Trigger>> OutputTrackPointFindFailed = new OutputPort<Stamp<Trigger>>();
        public OutputPort<Stamp<(int, Pose2D[])>> OutputTrackResult = new OutputPort<Stamp<(int, Pose2D[])>>();
        private Pose2D _curPose;
        private double _maximumDistance = 1;

        public TrackPointFinder()
        {
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Data,
                PropertyName = "MaximumDistance",
                PropertyType = typeof(double),
                Required = true
            });
        }

        protected override void OnEnable()
        {
            _maximumDistance = (double)GetProperty("MaximumDistance");
        }

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var readTargetPathTask = InputLocalPath.WaitToReadAsync(token);
            var readCurPoseTask = InputCurPose.WaitToReadAsync(token);
            var task = new Task[] { readCurPoseTask, readTargetPathTask };
            // Reordering the array lets either port win when both are ready at once.
            task.Shuffle();
            var completed = await Task.WhenAny(task);

            if (completed == readTargetPathTask)
            {
                var stampedPath = await InputLocalPath.ReadAsync(token);
                var startIndex = stampedPath.Data.Item1;
                var path = stampedPath.Data.Item2;
                if (path.Length == 0)
                {
                    await OutputTrackResult.WriteAsync(StampFactory.Make((-1, Array.Empty<Pose2D>())), token);
                    return;
                }

                // Paths that arrive before any pose are dropped without output.
                if (_curPose == null)
                    return;

                //找到最近的点
                var closestPointIndex = FindClosestPointIndex(path, startIndex, _curPose, _maximumDistance);
                if (closestPointIndex < 0)
                {
                    //没找到
                    await OutputTrackPointFindFailed.WriteAsync(StampFactory.Make(new Trigger()), token);
                    return;
                }

                await OutputTrackResult.WriteAsync(StampFactory.Make((closestPointIndex, path)), token);
            }
            else if (completed == readCurPoseTask)
            {
                var stampedPose = await InputCurPose.ReadAsync(token);
                var pose = stampedPose.Data;
                _curPose = pose;
            }
        }

        /// <summary>
        ///返回小车最新位置到轨道的最近的点，
        ///startIndex:路径从第几个点开始算
        /// </summary>
        /// <param name="path"></param>
        /// <param name="startIndex"></param>
        /// <param name="currentPose"></param>
        /// <param name="maxDistance"></param>
        /// <returns></returns>
        private int FindClosestPointIndex(Pose2D[] path, int startIndex, Pose2D currentPose, double maxDistance)
        {
            // A start on the last point or beyond gives -1, so a one-point path never yields a
            // result for a start of 0 or more.
            if (startIndex >= path.Length - 1)
                return -1;

            var desiredIndex = -1;
            var minDistance = double.MaxValue;
            // Set once an in-range point has become the best so far; after that, the first
            // in-range point that is not closer ends the search.
            var leave = false;
            //从最近点开始循迹，防止小车开始时和path第0个点距离更近
            foreach (var (point, index) in path.Skip(startIndex).Select((point, index) => (point, index + startIndex)))
            {
                var distance = currentPose.DistanceTo(point);

                // Points at or beyond maxDistance are skipped without ending the search, so if the
                // car is far from every point the scan runs to the end of the path.
                if (distance < maxDistance)
                {
                    if (distance < minDistance)
                    {
                        leave = true;
                        desiredIndex = index;
                    }
                    else if (leave)
                    {
                        // The first local minimum wins: from start 10, in-range distances 0.8,
                        // 0.5, 0.6 select index 11 and stop at index 12.
                        break;
                    }

                    minDistance = distance;
                }
            }

            // -1 when no point from startIndex onward is within maxDistance.
            return desiredIndex;
        }
    }
}
