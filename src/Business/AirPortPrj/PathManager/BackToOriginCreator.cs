/*
 * Builds a return path from the robot's current pose back to a remembered origin. The path is an
 * arc of fixed radius that turns the robot, then a straight run sampled every 0.25 that ends
 * exactly on the origin. Each ExecuteAsync call waits on all four inputs, handles whichever is
 * ready first, and returns, so state is kept in fields between calls. A target array sets the
 * origin to its first pose, a pose message updates the current pose, and a reset clears the
 * origin. A back trigger emits a path only when both poses are known.
 */
using Norvilin.Robobase.Component.Algorithm.PathRecordAndLoad.DataType;
using Norvilin.Robobase.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;

namespace Norvilin.Robobase.Component.Business.AirPortPrj.PathManager
{
    [Serializable]
    public class BackToOriginCreator : BaseComponent
    {
        public InputPort<Stamp<Trigger>> InputBackTrigger = new InputPort<Stamp<Trigger>>();
        public InputPort<Stamp<Pose2D[]>> InputTargets=new InputPort<Stamp<Pose2D[]>>();
        public InputPort<Stamp<Pose2D>> InputCurPose=new InputPort<Stamp<Pose2D>>();
        public InputPort<Stamp<Trigger>> InputResetTrigger = new InputPort<Stamp<Trigger>>();
        public OutputPort<Stamp<Pose2D[]>> OutputLocalPath= new OutputPort<Stamp<Pose2D[]>>();

        private Pose2D _currentPose;
        private Pose2D _originPose;
        /// <summary>
        /// Turning radius, read from the required Radius property in OnEnable; it sets both the
        /// circle centre offset and the arc sample count.
        /// </summary>
        private double _radius;

        public BackToOriginCreator()
        {
            this.Constraints.Add(new Constraint { Type = ConstraintType.Property, PropertyName = "Radius", PropertyType = typeof(double), Required = true });
        }

        protected override void OnEnable()
        {
            this._radius = (double)this.GetProperty("Radius");
        }

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var inputTargetTask = InputTargets.WaitToReadAsync(token);
            var inputCurPoseTask = InputCurPose.WaitToReadAsync(token);
            var inputBackTriggerTask = InputBackTrigger.WaitToReadAsync(token);
            var inputResetTriggerTask=InputResetTrigger.WaitToReadAsync(token);
            // WhenAny only tells which port became readable first; the matching branch then does
            // the real read, and the waits are set up again on the next call.
            var finish = await Task.WhenAny(inputTargetTask, inputCurPoseTask, inputBackTriggerTask,inputResetTriggerTask);
            if (finish == inputTargetTask)
            {
                var data = await this.InputTargets.ReadAsync(token);
                // Only element 0 of the target array is kept; an empty array throws here.
                this._originPose = data.Data[0];
            }
            else if (finish == inputCurPoseTask)
            {
                var data = await this.InputCurPose.ReadAsync(token);
                this._currentPose = data.Data;
            }
            else if (finish == inputResetTriggerTask)
            {
                await this.InputResetTrigger.ReadAsync(token);
                // With the origin cleared, later back triggers return without output until a new
                // target array arrives; the current pose is kept.
                this._originPose = null;
            }
            else if (finish == inputBackTriggerTask)
            {
                await this.InputBackTrigger.ReadAsync(token);
                // The trigger has already been read, so a trigger that arrives before both poses
                // are known is dropped, not replayed.
                if (this._originPose == null || this._currentPose == null)
                {
                    return;
                }
                var dir = new Vector2((float)Math.Cos(this._currentPose.Direction), (float)Math.Sin(this._currentPose.Direction));
                var ori2Cur = this._originPose.Position - this._currentPose.Position;
                // The cross-product sign picks the turn side. Example: heading 0, origin 5
                // ahead-left at offset (0,5): 0*0 - 5*1 = -5 < 0, so rotateDir is -1 and the
                // centre lands at (x, y+r), on the side where the origin lies.
                var direction = ((ori2Cur.X * dir.Y - ori2Cur.Y * dir.X) < 0);
                var ori2CurDir = Math.Atan2(ori2Cur.Y, ori2Cur.X);
                var rotateDir = direction ? -1 : 1;
                var c1x = this._currentPose.Position.X + rotateDir*_radius * Math.Sin(this._currentPose.Direction);
                var c1y = this._currentPose.Position.Y - rotateDir*_radius * Math.Cos(this._currentPose.Direction);
                var traj = new List<Pose2D>();
                var startline = this._currentPose.Direction;
                // The angle difference between the heading and the bearing to the origin sets both
                // the arc sweep and its sample count.
                var startAngle = MathExtend.AngleDifference(startline,ori2CurDir);
                var endline = startline + rotateDir*Math.PI / 2;
                // About one sample per 0.1 of arc length: startAngle 1.5 with radius 2 gives 30,
                // i.e. 31 points with both ends; a zero count gives one point at endline.
                var primNum1 = Math.Abs((int)(startAngle * _radius / 0.1));
                for (int i = 0; i <= primNum1; i++)
                {
                    var theta = primNum1 == 0 ? endline : endline + startAngle * i / primNum1;
                    var x = c1x + _radius * Math.Cos(theta);
                    var y = c1y + _radius * Math.Sin(theta);
                    // Heading is theta shifted back a quarter turn in the turn direction; % keeps
                    // the sign of its input, so values lie in (-2π, 2π).
                    var dire = (theta - rotateDir*Math.PI/2) % (2 * Math.PI);
                    traj.Add(new Pose2D(x, y, dire));
                }
                var lastPoint = traj.Last();
                var endPos = this._originPose.Position;
                var line = endPos - lastPoint.Position;
                var distance = line.Length();
                var theta2 = Math.Atan2(line.Y, line.X);
                // Distance 1.1 gives 4 points at 0.25 to 1.0 past the arc end; the origin is then
                // appended, so the path ends on it even when under 0.25 away.
                var primNum2 = (int)(distance/0.25);
                for (int i = 1; i <= primNum2; i++)
                {
                    var dis = i * 0.25;
                    var x = lastPoint.Position.X + dis *Math.Cos(theta2);
                    var y = lastPoint.Position.Y + dis*Math.Sin(theta2);
                    traj.Add(new Pose2D(x, y, theta2));
                }
                traj.Add(new Pose2D(endPos.X,endPos.Y,theta2));
                await this.OutputLocalPath.WriteAsync(StampFactory.Make<Pose2D[]>(traj.ToArray()), token);
            }
        }
    }
}
