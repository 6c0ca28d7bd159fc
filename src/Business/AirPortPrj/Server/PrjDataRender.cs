/*
 * Groups seven display renderers, one per data stream, and publishes each renderer's input as a
 * public port so poses, trajectories, lidar points and particles can be wired straight to the
 * display. All the work is in the constructor. Each renderer is made by DataRenderFactory with
 * "Prj" and its own name, added as a child, and its Input assigned to the matching field.
 */
using Norvilin.Robobase.Component.Tools;
using Norvilin.Robobase.Geometry;
using NLog;
using System.ComponentModel;

namespace Norvilin.Robobase.Component.Business.AirPortPrj.Server
{
    public class PrjDataRender : GroupComponent
    {
        public InputPort<Stamp<Pose2D>> InputCurPose;
        public InputPort<Stamp<Pose2D[]>> InputFrontLidar;
        public InputPort<Stamp<Pose2D[]>> InputPredictTraj;
        public InputPort<Stamp<Pose2D>> InputRealPose;
        public InputPort<Stamp<Pose2D[]>> InputRearLidar;
        public InputPort<Stamp<Pose2D[]>> InputTarget;
        public InputPort<Stamp<Particle2D[]>> InputParticles;

        public PrjDataRender()
        {
            var realPoseLabel = DataRenderFactory.Make<Pose2D>("Prj", "RealPose");
            var curPoseLabel = DataRenderFactory.Make<Pose2D>("Prj", "CurPose");

            // The five array renderers get the extra arguments false and true; the two single-pose
            // renderers use the factory's shorter form.
            var targetLabel = DataRenderFactory.Make<Pose2D[]>("Prj", "Target", false, true);
            var predictTrajLabel = DataRenderFactory.Make<Pose2D[]>("Prj", "PreTraj", false, true);
            var frontLidarLabel = DataRenderFactory.Make<Pose2D[]>("Prj", "FrontLidar", false, true);
            var rearLidarLabel = DataRenderFactory.Make<Pose2D[]>("Prj", "RearLidar", false, true);
            var particleLabel = DataRenderFactory.Make<Particle2D[]>("Prj", "Particles", false, true);

            this.Add(realPoseLabel);
            this.Add(curPoseLabel);
            this.Add(targetLabel);
            this.Add(predictTrajLabel);
            this.Add(frontLidarLabel);
            this.Add(rearLidarLabel);
            this.Add(particleLabel);

            // The public fields refer to the child renderers' own Input ports, so anything
            // connected to them feeds the renderer directly.
            this.InputRealPose = realPoseLabel.Input;
            this.InputCurPose = curPoseLabel.Input;
            this.InputTarget = targetLabel.Input;
            this.InputPredictTraj = predictTrajLabel.Input;
            this.InputFrontLidar = frontLidarLabel.Input;
            this.InputRearLidar = rearLidarLabel.Input;
            this.InputParticles = particleLabel.Input;
        }
    }
}
