/*
 * Builds a localizer for a differential-drive robot from a particle filter and a transformer that
 * applies a fixed local-to-global offset. RTK poses go through the transformer before reaching the
 * filter. RTK positions and the motion input go to the filter directly. The filter publishes the
 * pose estimate together with its particles.
 */
using Norvilin.Robobase.Component.Algorithm.Localization;
using Norvilin.Robobase.Component.Coordinate;
using Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype;
using Norvilin.Robobase.Geometry;

namespace Norvilin.Robobase.Component.Algorithm
{
    public class DifferenceLocalizer : GroupComponent
    {
        public InputPort<Stamp<RobotDifferenceMotion>> InputCurMotion;
        public InputPort<Stamp<Pose2D>> InputRtkPose2D;
        public InputPort<Stamp<Pose2D>> InputRtkPosition;

        public OutputPort<Stamp<Pose2D>> OutputCurPose2D;
        public OutputPort<Stamp<Particle2D[]>> OutputParticles;

        public DifferenceLocalizer()
        {
            DifferenceParticleFilter filter = new DifferenceParticleFilter();
            FixLocalToGlobalTransformer fixLocalToGlobalTransformer = new FixLocalToGlobalTransformer();
            Add(filter);
            Add(fixLocalToGlobalTransformer);

            // The fixed offset is three keyed properties, x, y and theta, and it is applied to
            // every RTK pose before the filter sees it.
            fixLocalToGlobalTransformer.SetProperty("LocalX", "{rtk.localX}");
            fixLocalToGlobalTransformer.SetProperty("LocalY", "{rtk.localY}");
            fixLocalToGlobalTransformer.SetProperty("LocalTheta", "{rtk.localTheta}");
            // The filter's noise levels, sigma threshold, particle count and memory rate are all
            // given as brace-wrapped keys.
            filter.SetProperty("RtkPosSigma", "{particle.rtkPosSigma}");
            filter.SetProperty("OdomPosSigma", "{particle.odomPosSigma}");
            filter.SetProperty("OdomAngleSigma", "{particle.odomAngleSigma}");
            filter.SetProperty("ThresholdSigma", "{particle.sigmaThreshold}");
            filter.SetProperty("ParticleNum", "{particle.particleNumber}");
            filter.SetProperty("MemoryRate", "{particle.memoryRate}");

            fixLocalToGlobalTransformer.OutputPose2D.Connect(filter.InputRtkPose2D);

            // Only the full RTK pose is transformed, while InputRtkPosition reaches the filter
            // without passing through the transformer.
            InputRtkPose2D = fixLocalToGlobalTransformer.InputPose2D;
            InputCurMotion = filter.InputDifferenceMotion;
            InputRtkPosition = filter.InputRtkPosition;
            OutputCurPose2D = filter.OutputPose;
            OutputParticles = filter.OutputParticles;
        }
    }
}
