/*
 * Expands a pair of poses into evenly spaced poses between them. Each input carries the poses and
 * a count, and the first two poses are blended with Pose2D.Slerp at that many fractions from 0 to
 * 1 inclusive.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Geometry;

namespace Norvilin.Robobase.Component.Business.AirPortPrj.TargetInterface {
    [Serializable]
    public class TargetInterpolate : BaseComponent {
        public InputPort<Stamp<(Pose2D[], int)>> InputTwoTarget = new InputPort<Stamp<(Pose2D[], int)>>();
        public OutputPort<Stamp<Pose2D[]>> OutputTargets = new OutputPort<Stamp<Pose2D[]>>();

        public override async Task ExecuteAsync(CancellationToken token) {
            Stamp<(Pose2D[], int)> targetStamp = await InputTwoTarget.ReadAsync(token);
            Pose2D[] poses2D = targetStamp.Data.Item1;
            int interpolateNumber = targetStamp.Data.Item2;
            // Fewer than two poses or a count below 2 produces no output; poses after the first
            // two are ignored.
            if (poses2D.Length < 2 || interpolateNumber < 2) {
                return;
            }
            List<Pose2D> result = new List<Pose2D>();
            for (int i = 0; i < interpolateNumber; i++) {
                // The fraction steps evenly from 0 to 1; a count of 3 gives t = 0, 0.5 and 1, so
                // both end poses are included.
                float t = i / (float)(interpolateNumber - 1);
                if (t > 1) {
                    t = 1;
                }
                Pose2D pose = Pose2D.Slerp(poses2D[0], poses2D[1], t);
                result.Add(pose);
            }
            await OutputTargets.WriteAsync(StampFactory.Make(result.ToArray()), token);
        }
    }
}
