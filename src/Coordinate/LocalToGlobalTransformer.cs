/*
 * Maps poses into the global frame relative to a base pose that starts from optional properties
 * and can be replaced at run time. OnEnable builds the base pose, and the first three ExecuteAsync
 * calls announce it on OutputLocalPose. A message on InputBasePose overwrites it whenever one
 * arrives. Each call then serves one ready port: a base update, a single pose or a pose array,
 * with transformed results written to the matching output.
 */
using Norvilin.Robobase.Component.Coordinate.Tools;
using Norvilin.Robobase.Geometry;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Norvilin.Robobase.Component.Coordinate
{
    [Serializable]
    public class LocalToGlobalTransformer : BaseComponent
    {
        /// <summary>
        /// Base pose used as the first argument of every transform; it is public and replaced by
        /// each base port message.
        /// </summary>
        public Pose2D _baseGlobalPose;
        private double _localTheta;
        private double _localX;
        private double _localY;

        public InputPort<Stamp<Pose2D>> InputBasePose = new InputPort<Stamp<Pose2D>>();
        public InputPort<Stamp<Pose2D>> InputTransPose = new InputPort<Stamp<Pose2D>>();
        public InputPort<Stamp<Pose2D[]>> InputTransPoses = new InputPort<Stamp<Pose2D[]>>();
        public OutputPort<Stamp<Pose2D>> OutputTransPose = new OutputPort<Stamp<Pose2D>>();
        public OutputPort<Stamp<Pose2D[]>> OutputTransPoses = new OutputPort<Stamp<Pose2D[]>>();
        public OutputPort<Stamp<Pose2D>> OutputLocalPose = new OutputPort<Stamp<Pose2D>>();

        /// <summary>
        /// Counts announcements of the base pose; it is never reset, including in OnEnable, so only
        /// the object's first three calls send one.
        /// </summary>
        private int _baseSendCount;

        public LocalToGlobalTransformer()
        {
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Property,
                PropertyName = "LocalX",
                PropertyType = typeof(double),
                Required = false
            });
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Property,
                PropertyName = "LocalY",
                PropertyType = typeof(double),
                Required = false
            });
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Property,
                PropertyName = "LocalTheta",
                PropertyType = typeof(double),
                Required = false
            });
        }

        protected override void OnEnable()
        {
            var x = GetProperty("LocalX");
            // Each property is optional; a missing one leaves the field at its previous value,
            // which is 0 before the first enable.
            if (x != null)
                _localX = (double)x;
            var y = GetProperty("LocalY");
            if (y != null)
                _localY = (double)y;
            var theta = GetProperty("LocalTheta");
            if (theta != null)
                _localTheta = (double)theta;

            _baseGlobalPose = new Pose2D(_localX, _localY, _localTheta);
        }

        public override async Task ExecuteAsync(CancellationToken token)
        {
            if (_baseSendCount < 3)
            {
                // This runs before the wait on inputs, so the pose is sent even when no input ever
                // arrives. It is the base as of this call, which an earlier base message may
                // already have replaced.
                await OutputLocalPose.WriteAsync(StampFactory.Make(_baseGlobalPose), token);
                _baseSendCount++;
            }

            var readBasePose = InputBasePose.WaitToReadAsync(token);
            var readTransPoses = InputTransPoses.WaitToReadAsync(token);
            var readTransPose = InputTransPose.WaitToReadAsync(token);

            var tasks = new Task[]
            {
                readBasePose, readTransPoses, readTransPose
            };
            tasks.Shuffle();
            var completedTask = await Task.WhenAny(tasks);
            if (completedTask == readBasePose)
            {
                var dataPose = await InputBasePose.ReadAsync(token);
                _baseGlobalPose = dataPose.Data;
            }
            else if (completedTask == readTransPoses)
            {
                var poses = await InputTransPoses.ReadAsync(token);
                // The cast to object makes this a plain reference check that skips any == operator
                // Pose2D defines; the array is already consumed when it returns.
                if ((object)_baseGlobalPose == null) return;
                var newPoses = poses.Data.Select(p => CoordinateTransform2D.LocalToGlobal(_baseGlobalPose, p)).ToArray();
                await OutputTransPoses.WriteAsync(StampFactory.Make(newPoses), token);
            }
            else if (completedTask == readTransPose)
            {
                var transPose = await InputTransPose.ReadAsync(token);
                if ((object)_baseGlobalPose == null) return;
                var newTransPose = CoordinateTransform2D.LocalToGlobal(_baseGlobalPose, transPose.Data);
                await OutputTransPose.WriteAsync(StampFactory.Make(newTransPose), token);
            }
        }
    }
}
