/*
 * Converts a list of 2D points into poses whose heading points toward the next point. Each point
 * except the last takes the angle of the segment to its successor, and the last point reuses the
 * final segment's angle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Geometry;

namespace Norvilin.Robobase.Component.Business.AirPortPrj.TargetInterface {
    [Serializable]
    public class TargetVector2ToPose2D : BaseComponent {
        public InputPort<Stamp<Vector2[]>> InputVector2Array = new InputPort<Stamp<Vector2[]>>();
        public OutputPort<Stamp<Pose2D[]>> OutputPose2DArray = new OutputPort<Stamp<Pose2D[]>>();

        public override async Task ExecuteAsync(CancellationToken token) {
            Stamp<Vector2[]> targetStamp = await InputVector2Array.ReadAsync(token);
            Vector2[] targetArray = targetStamp.Data;
            List<Pose2D> result = new List<Pose2D>();
            // A single point has no direction to take, so fewer than two points produces no
            // output.
            if (targetArray.Length < 2) {
                return;
            }
            double angle = 0;
            for (int i = 0; i < targetArray.Length - 1; i++) {
                Vector2 current = targetArray[i];
                Vector2 vector = targetArray[i + 1] - current;
                // Atan2 returns radians in [-π, π]; from (0,0) to (0,1) the vector is (0,1) and
                // the heading is π/2, and a repeated point gives Atan2(0,0) = 0.
                angle = Math.Atan2(vector.Y, vector.X);
                Pose2D pose = new Pose2D(current, angle);
                result.Add(pose);
            }
            // The last point inherits the previous segment's heading: points (0,0), (1,0), (1,1)
            // yield headings 0, π/2, π/2.
            result.Add(new Pose2D(targetArray.Last(), angle));
            await OutputPose2DArray.WriteAsync(StampFactory.Make(result.ToArray()), token);
        }
    }
}
