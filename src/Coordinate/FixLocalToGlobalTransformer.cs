/*
 * Maps poses from a local frame into the global frame using a fixed local pose built once from
 * required properties. Single poses and pose arrays arrive on separate ports. Each ExecuteAsync
 * call serves one of them and writes the transformed result to the matching output. The fixed pose
 * never changes after OnEnable, unlike in LocalToGlobalTransformer, where a message can update the
 * base pose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Coordinate.Tools;
using Norvilin.Robobase.Geometry;

namespace Norvilin.Robobase.Component.Coordinate {
    [Serializable]
    public class FixLocalToGlobalTransformer : BaseComponent {
        /// <summary>
        /// Fixed pose applied to every incoming pose; OnEnable builds it from the three fields
        /// below.
        /// </summary>
        Pose2D _localPose2D;
        double _localTheta;
        double _localX;
        double _localY;

        public InputPort<Stamp<Pose2D>> InputPose2D = new InputPort<Stamp<Pose2D>>();

        public InputPort<Stamp<Pose2D[]>> InputPoses = new InputPort<Stamp<Pose2D[]>>();
        public OutputPort<Stamp<Pose2D>> OutputPose2D = new OutputPort<Stamp<Pose2D>>();
        public OutputPort<Stamp<Pose2D[]>> OutputPoses = new OutputPort<Stamp<Pose2D[]>>();

        public FixLocalToGlobalTransformer() {
            Constraints.Add(new Constraint {
                Type = ConstraintType.Property,
                PropertyName = "LocalX",
                PropertyType = typeof(double),
                Required = true
            });
            Constraints.Add(new Constraint {
                Type = ConstraintType.Property,
                PropertyName = "LocalY",
                PropertyType = typeof(double),
                Required = true
            });
            Constraints.Add(new Constraint {
                Type = ConstraintType.Property,
                PropertyName = "LocalTheta",
                PropertyType = typeof(double),
                Required = true
            });
        }

        protected override void OnEnable() {
            // These unboxing casts expect each required property to be present as a double; a null
            // or another type throws here.
            _localX = (double)GetProperty("LocalX");
            _localY = (double)GetProperty("LocalY");
            _localTheta = (double)GetProperty("LocalTheta");
            _localPose2D = new Pose2D(_localX, _localY, _localTheta);
        }

        public override async Task ExecuteAsync(CancellationToken token) {
            var readVector2Task = InputPoses.WaitToReadAsync(token);
            var readPose2DTask = InputPose2D.WaitToReadAsync(token);
            var tasks = new Task[] { readVector2Task, readPose2DTask };
            // Task.WhenAny favours the earlier list position among ready tasks, so the order after
            // Shuffle picks the served port.
            tasks.Shuffle();
            var completedTask = await Task.WhenAny(tasks);
            if (completedTask == readPose2DTask) {
                var pose2DData = await InputPose2D.ReadAsync(token);
                // The incoming pose is the first argument and the fixed pose the second;
                // LocalToGlobalTransformer passes them the other way round.
                var newPose2D = CoordinateTransform2D.LocalToGlobal(pose2DData.Data, _localPose2D);
                await OutputPose2D.WriteAsync(StampFactory.Make(newPose2D), token);
            } else if (completedTask == readVector2Task) {
                var poseData = await InputPoses.ReadAsync(token);
                var poses = poseData.Data;
                // Arrays with fewer than two poses are consumed and produce no output at all.
                if (poses.Length < 2) return;
                IEnumerable<Pose2D> newPoses = poses.Select(p => CoordinateTransform2D.LocalToGlobal(p, _localPose2D));
                await OutputPoses.WriteAsync(StampFactory.Make(newPoses.ToArray()), token);
            }
        }
    }
}
