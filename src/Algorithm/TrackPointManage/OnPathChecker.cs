/*
 * Decides whether the car is close enough to an incoming reference path. Each run handles
 * whichever of the pose or path inputs is ready first. Poses are only stored, and each path is
 * projected against the latest pose with CartesianToFrenet. If the absolute Y of the projected
 * point is within OnPathDistance, the path goes out as a local path from index 0; otherwise an
 * off-path trigger fires.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Geometry;

namespace Norvilin.Robobase.Component.Algorithm.TrackPointManage
{
    /// <summary>
    ///路径检查组件
    /// </summary>
    [Serializable]
    public class OnPathChecker : BaseComponent
    {
        public InputPort<Stamp<Pose2D>> InputCurPose = new InputPort<Stamp<Pose2D>>();
        public InputPort<Stamp<Pose2D[]>> InputTargetPath = new InputPort<Stamp<Pose2D[]>>(); //参考路径
        public OutputPort<Stamp<Trigger>> OutputOffPathTrigger = new OutputPort<Stamp<Trigger>>();
        public OutputPort<Stamp<(int, Pose2D[])>> OutputLocalPath = new OutputPort<Stamp<(int, Pose2D[])>>(); //局部路径
        private Pose2D _curPose;
        private double _onPathDistance = 0.5;

        public OnPathChecker()
        {
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Data,
                PropertyName = "OnPathDistance",
                PropertyType = typeof(double),
                Required = true
            });
        }

        protected override void OnEnable()
        {
            _onPathDistance = (double)GetProperty("OnPathDistance");
        }

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var readTargetPathTask = InputTargetPath.WaitToReadAsync(token);
            var readCurPoseTask = InputCurPose.WaitToReadAsync(token);
            var task = new Task[] { readTargetPathTask, readCurPoseTask };
            // Reordering the array lets either port win when both are ready at once.
            task.Shuffle();
            var completed = await Task.WhenAny(task);

            if (completed == readTargetPathTask)
            {
                var stampedPath = await InputTargetPath.ReadAsync(token);
                if (stampedPath.Data.Length == 0)
                {
                    // An empty path is passed on as index -1 with an empty array.
                    await OutputLocalPath.WriteAsync(StampFactory.Make((-1, Array.Empty<Pose2D>())), token);
                    return;
                }

                //小车当前位姿
                if (_curPose == null)
                    return;

                var localPath = stampedPath.Data;
                // A new Frenet wrapper is built for each path; if projecting the pose fails,
                // nothing is sent for that path.
                var temp = new Coordinate.Frenet.FrenetBase(localPath);
                //将小车的位姿转到绝对坐标系，再映射到循迹路径中,找到循迹路径的索引
                if (!temp.CartesianToFrenet(_curPose, out var nearestPoint))
                    return;

                // The absolute Y of the projection is compared; e.g. with OnPathDistance 0.5, a Y
                // of -0.3 passes and 0.7 fires the trigger.
                if (Math.Abs(nearestPoint.Position.Y) < _onPathDistance)
                {
                    await OutputLocalPath.WriteAsync(StampFactory.Make((0, localPath)), token);
                }
                else
                {
                    //不在范围里
                    await OutputOffPathTrigger.WriteAsync(StampFactory.Make(new Trigger()), token);
                }
            }
            else if (completed == readCurPoseTask)
            {
                var stampedPose = await InputCurPose.ReadAsync(token);
                _curPose = stampedPose.Data;
            }
        }
    }
}
