/*
 * Checks a track result against the car's pose, then either passes the result on or asks for a
 * later search start. Each run handles whichever input is ready first. Poses are stored, and each
 * path with its start index is tested against the latest pose. The result goes on only if
 * DirectionAngleTo the start point is under π/2 in size and some point from the start lies within
 * CircleRadius of a probe pose AheadDistance ahead of the car.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Geometry;

namespace Norvilin.Robobase.Component.Algorithm.TrackPointManage
{
    /// <summary>
    ///光线检未测到跟踪点,检查起始点前面一段是否处于循迹轨道的圆范围内，如果是，使用起始点，如果不是，使用后一条轨道.
    /// </summary>
    [Serializable]
    public class LightRayValidator : BaseComponent
    {
        public InputPort<Stamp<Pose2D>> InputCurPose = new InputPort<Stamp<Pose2D>>();
        public InputPort<Stamp<(int, Pose2D[])>> InputTrackResult = new InputPort<Stamp<(int, Pose2D[])>>();
        public OutputPort<Stamp<(int, Pose2D[])>> OutputNextSearchPath = new OutputPort<Stamp<(int, Pose2D[])>>();
        public OutputPort<Stamp<(int, Pose2D[])>> OutputTrackResult = new OutputPort<Stamp<(int, Pose2D[])>>();
        private double _aheadDistance = 1; //起始点前方向的点
        private double _circleRadius = 1;
        private Pose2D _curPose2D;

        public LightRayValidator()
        {
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Data,
                PropertyName = "CircleRadius",
                PropertyType = typeof(double),
                Required = true
            });
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Data,
                PropertyName = "AheadDistance",
                PropertyType = typeof(double),
                Required = true
            });
        }

        protected override void OnEnable()
        {
            _circleRadius = (double)GetProperty("CircleRadius");
            _aheadDistance = (double)GetProperty("AheadDistance");
        }

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var readCurPoseTask = InputCurPose.WaitToReadAsync(token);
            var readTrackResultTask = InputTrackResult.WaitToReadAsync(token);
            var task = new Task[] { readCurPoseTask, readTrackResultTask };
            // When both ports are already ready, Task.WhenAny returns the earlier array entry, so
            // reordering the array lets either port win.
            task.Shuffle();
            var completed = await Task.WhenAny(task);

            if (completed == readCurPoseTask)
            {
                var stampedPose = await InputCurPose.ReadAsync(token);
                _curPose2D = stampedPose.Data;
            }
            else if (completed == readTrackResultTask)
            {
                var stampedResult = await InputTrackResult.ReadAsync(token);
                var path = stampedResult.Data.Item2;
                //路由空
                if (path.Length == 0)
                {
                    // An empty path is passed on as index -1 with an empty array.
                    await OutputTrackResult.WriteAsync(StampFactory.Make((-1, Array.Empty<Pose2D>())), token);
                    return;
                }

                if (_curPose2D == null)
                    return;

                var startIndex = stampedResult.Data.Item1;
                var data = path;
                // Default start for the next search, ten points on; e.g. start 35 gives 45.
                var nextIndex = 10 + startIndex; //往后推10格
                //小车要去的方向与路由方向点的方向（正前方）接近
                if (Math.Abs(_curPose2D.DirectionAngleTo(data[startIndex])) < Math.PI / 2)
                {
                    var pose2D = _curPose2D.MoveForward(_aheadDistance);

                    foreach (var (point, index) in
                             data.Skip(startIndex).Select((point, index) => (point, index + startIndex)))
                    {
                        nextIndex = index;
                        var distFromCar = _curPose2D.DistanceTo(point);
                        var distFromPose2D = pose2D.DistanceTo(point);

                        // Cutoff distance from the car is 2·CircleRadius + AheadDistance + 1, e.g.
                        // 4 for radius 1 and ahead 1; after a break, the next search starts at
                        // this point.
                        if (distFromCar > 2 * _circleRadius + _aheadDistance + 1)
                            break;

                        if (distFromPose2D < _circleRadius)
                        {
                            // The original start index is kept, and ToArray sends a copy of the
                            // path.
                            await OutputTrackResult.WriteAsync(StampFactory.Make((startIndex, data.ToArray())), token);
                            return;
                        }
                    }
                }

                // nextIndex is start+10 after a failed heading check, the cutoff point after a
                // break, or the last index when the scan ran off the end of the path.
                await OutputNextSearchPath.WriteAsync(StampFactory.Make((nextIndex, data)), token);
            }
        }
    }
}
