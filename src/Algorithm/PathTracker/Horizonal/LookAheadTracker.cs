/*
 * Steers an Ackermann vehicle along a target path by aiming at a point ahead of its current
 * position. A new target path replaces the stored one and rebuilds the Frenet frame from it. Each
 * current-pose message is projected into that frame, and the pose LOOK_AHEAD_INDEX entries beyond
 * the projected X value is chosen as the target. A fixed speed of 1.0 and a steering angle in
 * degrees are then written. Poses received before any path are dropped.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Coordinate.Frenet;
using Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype;
using Norvilin.Robobase.Geometry;

namespace Norvilin.Robobase.Component.Algorithm.PathTracker.Horizonal
{
    [Serializable]
    public class LookAheadTracker : BaseComponent
    {
        private FrenetBase _frenetBase;

        public InputPort<Stamp<Pose2D>> InputCurPos = new InputPort<Stamp<Pose2D>>();
        public InputPort<Stamp<Pose2D[]>> InputTargetPath = new InputPort<Stamp<Pose2D[]>>();

        public OutputPort<Stamp<RobotAckermanMotion>> OutputTargetVM = new OutputPort<Stamp<RobotAckermanMotion>>();


        private Pose2D[] TargetPath;

        public LookAheadTracker(IComponentLogger NLogger) : base(NLogger)
        {
            Init();
        }

        /// <summary>
        /// Added to the Frenet X value and used directly as an array offset.
        /// </summary>
        private const int LOOK_AHEAD_INDEX = 20;
        public LookAheadTracker(IComponentLogger NLogger, string id) : base(NLogger, id)
        {
            Init();
        }

        private void Init()
        {
            RegisterInputPort(InputTargetPath);
            RegisterInputPort(InputCurPos);
            RegisterOutputPort(OutputTargetVM);
        }


        public override async Task ExecuteAsync(CancellationToken token)
        {
            var readTargetPath = InputTargetPath.WaitToReadAsync(token);
            var readCurPos = InputCurPos.WaitToReadAsync(token);

            Task[] wait = { readTargetPath, readCurPos };
            wait.Shuffle();
            // Task.WhenAny returns the earliest task in array order when several have already
            // completed, so the order left by Shuffle decides which port is served on a tie.
            var task = await Task.WhenAny(wait);

            if (task == readTargetPath)
            {
                var stamp = await InputTargetPath.ReadAsync(token);
                TargetPath = stamp.Data;
                _frenetBase = new FrenetBase(TargetPath);

            }
            else if (task == readCurPos)
            {
                var curPose = (await InputCurPos.ReadAsync(token)).Data;
                if (_frenetBase == null)
                {
                    return;
                }

                _frenetBase.CartesianToFrenet(curPose, out var frenetPose);
                // Convert.ToInt32 rounds to the nearest integer, and the modulo wraps past the
                // end: with 100 path poses and X = 90.4, 110.4 rounds to 110 and selects index 10.
                var targetIndex = Convert.ToInt32(frenetPose.Position.X + LOOK_AHEAD_INDEX) % TargetPath.Length;
                var targetPose = TargetPath[targetIndex];

                var steerAngle = CalculateSteerAngle(curPose, targetPose);
                var vm = new RobotAckermanMotion(1.0f, Convert.ToSingle(steerAngle * (180 / Math.PI)));

                //更新临时转向角;
                await OutputTargetVM.WriteAsync(StampFactory.Make(vm), token);
            }
        }


        private float CalculateSteerAngle(Pose2D currentPosition, Pose2D lookAheadPoint)
        {
            var radius = 0.65f;
            var L = currentPosition.DistanceTo(lookAheadPoint);
            var rawAlpha = lookAheadPoint.Direction - currentPosition.Direction;
            var alpha = Math.Atan2(Math.Sin(rawAlpha), Math.Cos(rawAlpha));

            // Uses the heading difference, not the bearing to the target. alpha = π/3 gives R = L,
            // so L = 1 yields atan(0.65) ≈ 0.576 rad; equal headings give an infinite R and zero
            // steer.
            var R = L / (2 * Math.Sin(alpha / 2));
            return Convert.ToSingle(Math.Atan(radius / R));
        }
    }
}
