/*
 * Builds a sidestep path from the latest robot pose. The path is a quarter circle of fixed radius
 * turning left, then a straight run along the new heading whose length comes from the
 * side-distance input. Pose messages only update the stored pose. Each side-distance value, once a
 * pose is known, produces one path. The two wait tasks pass through Shuffle before WhenAny picks
 * one.
 */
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
    public class SideAvoidPathCreator : BaseComponent
    {
        public InputPort<Stamp<Pose2D>> InputCurPose=new InputPort<Stamp<Pose2D>>();
        public InputPort<Stamp<double>> InputSideDistance=new InputPort<Stamp<double>>();
        public OutputPort<Stamp<Pose2D[]>> OutputLocalPath=new OutputPort<Stamp<Pose2D[]>>();

        private Pose2D _currentPose;

        /// <summary>
        /// Turning radius from the required Radius property; it sets the centre offset and the arc
        /// length.
        /// </summary>
        private double _radius;

        public SideAvoidPathCreator()
        {
            this.Constraints.Add(new Constraint { Type = ConstraintType.Property, PropertyName = "Radius", PropertyType = typeof(double), Required = true });
        }

        protected override void OnEnable()
        {
            this._radius = (double)this.GetProperty("Radius");
        }

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var recCurrentPoseTask = InputCurPose.WaitToReadAsync(token);
            var recSideDistanceTask =InputSideDistance.WaitToReadAsync(token);
            Task[] tasks = new Task[] { recCurrentPoseTask, recSideDistanceTask};
            tasks.Shuffle();
            var finish = await Task.WhenAny(tasks);
            if (finish == recCurrentPoseTask)
            {
                var data = await InputCurPose.ReadAsync(token);
                this._currentPose = data.Data;
            }
            else if (finish == recSideDistanceTask)
            {
                var data =await InputSideDistance.ReadAsync(token);
                // The distance has already been read, so a value that arrives before any pose is
                // lost.
                if (this._currentPose==null)
                {
                    return;
                }
                var dis = data.Data;
                var pos = this._currentPose.Position;
                var dir = this._currentPose.Direction;
                var localPath = new List<Pose2D>();
                // The centre sits radius to the left of the heading, along (-sin, cos). startline
                // points from the centre back to the robot, and the arc sweeps a quarter turn
                // counterclockwise.
                var c1x = pos.X - _radius*Math.Sin(dir);
                var c1y = pos.Y + _radius * Math.Cos(dir);
                var startline = Math.Atan2(pos.Y - c1y, pos.X - c1x);
                var endline = startline + Math.PI / 2;
                // About one sample per 0.05 of arc: radius 1 gives (int)(π/2/0.05) = 31, i.e. 32
                // points from arc start to arc end.
                var cirPrimNum = (int)(Math.PI * _radius / 2 / 0.05);
                for (int i = 0; i <= cirPrimNum; i++)
                {
                    var theta = startline + (endline - startline) * i / cirPrimNum;
                    var x = c1x + _radius * Math.Cos(theta);
                    var y = c1y + _radius * Math.Sin(theta);
                    // For counterclockwise motion the tangent heading is theta plus a quarter
                    // turn; % keeps the sign of its input.
                    var dire = (theta + Math.PI / 2) % (2 * Math.PI);
                    localPath.Add(new Pose2D(x, y, dire));
                }
                var endPose = localPath.Last();
                // The straight part steps 0.05 along the arc's end heading. dis 0.23 gives 4
                // points, so the run can fall short of dis by less than one step.
                var restline = (int)(dis/0.05);
                for (int i = 1; i <= restline; i++)
                {
                    var disgap = 0.05*i;
                    var x = endPose.Position.X+disgap*Math.Cos(endPose.Direction);
                    var y = endPose.Position.Y+disgap*Math.Sin(endPose.Direction);
                    localPath.Add(new Pose2D(x,y, endPose.Direction));
                }
                await OutputLocalPath.WriteAsync(StampFactory.Make(localPath.ToArray()), token);
            }
        }
    }
}
