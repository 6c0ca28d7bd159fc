/*
 * Turns a list of key poses into a densely sampled path plus the position of every key pose within
 * it. Each ExecuteAsync call reads one key-pose array and interpolates each consecutive pair at
 * about the configured spacing. It then appends the last key pose and emits the result as a
 * non-closed PathKeyPoints. Arrays with fewer than two poses produce no output.
 */
using Norvilin.Robobase.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Algorithm.PathRecordAndLoad.DataType;

namespace Norvilin.Robobase.Component.Business.AirPortPrj.PathManager
{
    [Serializable]
    public class LinearPathInterpolator : BaseComponent
    {
        public InputPort<Stamp<Pose2D[]>> InputKeyPoints = new InputPort<Stamp<Pose2D[]>>();
        public OutputPort<Stamp<PathKeyPoints>> OutputGlobalPath = new OutputPort<Stamp<PathKeyPoints>>();

        /// <summary>
        /// Sample spacing; the 0.05 default is overwritten by the required IntervalDistance
        /// property in OnEnable.
        /// </summary>
        private double _intervalDistance = 0.05;

        public LinearPathInterpolator()
        {
            Constraints.Add(new Constraint { Type = ConstraintType.Property, PropertyName = "IntervalDistance", PropertyType = typeof(double), Required = true });
        }

        protected override void OnEnable()
        {
            this._intervalDistance = (double)GetProperty("IntervalDistance");
        }

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var keyPoints = (await this.InputKeyPoints.ReadAsync(token)).Data;
            if (keyPoints.Length < 2)
            {
                return;
            }
            var interpPoseList = new List<Pose2D>();
            var keyPointIndex = new List<int>();
            var outIndex = 0;
            keyPointIndex.Add(outIndex);
            for (var i = 0; i < keyPoints.Length - 1; i++)
            {
                var thisInterp = this.InterpolatePath(keyPoints[i], keyPoints[i + 1]);
                interpPoseList.AddRange(thisInterp);
                // A segment adds its start pose but not its end, so the running count is where the
                // next key pose lands. Example: distances 0.12 and 0.32 at spacing 0.05 give 2 and
                // 6 samples, key indices 0, 2, 8, and 9 poses after the final append.
                outIndex += thisInterp.Count;
                keyPointIndex.Add(outIndex);
            }

            interpPoseList.Add(keyPoints.Last());
            await OutputGlobalPath.WriteAsync(StampFactory.Make(new PathKeyPoints(interpPoseList.ToArray(), keyPointIndex.ToArray(), false)), token);
        }

        private List<Pose2D> InterpolatePath(Pose2D startPose, Pose2D endPose)
        {
            // Floor of distance over spacing; poses closer than one spacing give no samples, so
            // that start pose is left out and two key indices become equal.
            var numberOfPoints = Math.Floor(endPose.DistanceTo(startPose) / this._intervalDistance);
            var interpList = new List<Pose2D>();
            for (var i = 0; i < numberOfPoints; i++)
            {
                // Fractions run from 0 up to but not including 1, leaving the end pose to the next
                // segment or the final append.
                var interp = Convert.ToSingle(i / numberOfPoints);
                var next = Pose2D.Slerp(startPose, endPose, interp);
                interpList.Add(next);
            }
            return interpList;
        }
    }
}
