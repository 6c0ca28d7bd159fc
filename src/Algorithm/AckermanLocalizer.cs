  /*
   * Estimates the robot's 2D pose by feeding Ackermann motion, robot parameters and an RTK pose
   * into a particle filter, then publishes the filtered pose and the particle set. The RTK pose
   * first passes through a fixed local-to-global transformer, whose output is wired into the
   * filter's RTK input. Callers therefore hand in raw RTK poses and get back poses in the filter's
   * frame.
   */
  using Norvilin.Robobase.Component.Algorithm.Localization;
  using Norvilin.Robobase.Component.Coordinate;
  using Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype;
  using Norvilin.Robobase.Geometry;

  namespace Norvilin.Robobase.Component.Algorithm
  {
      public class AckermanLocalizer : GroupComponent
      {
          public readonly InputPort<Stamp<RobotAckermanMotion>> InputCurMotion;
          public readonly InputPort<Stamp<RobotAckermanParameters>> InputRobotParam;
          public readonly InputPort<Stamp<Pose2D>> InputRtkPose2D;

          public readonly OutputPort<Stamp<Pose2D>> OutputCurPose2D;
          public readonly OutputPort<Stamp<Particle2D[]>> OutputParticles;

          public AckermanLocalizer()
          {
              var core = new AckermanParticleFilter();
              var local2Global = new FixLocalToGlobalTransformer();

              Add(core);
              Add(local2Global);

              local2Global.SetProperty("LocalX","{rtk.localX}");
              local2Global.SetProperty("LocalY","{rtk.localY}");
              local2Global.SetProperty("LocalTheta","{rtk.localTheta}");

              core.SetProperty("RtkPosSigma", "{particle.rtkPosSigma}");
              core.SetProperty("OdomPosSigma", "{particle.odomPosSigma}");
              core.SetProperty("OdomAngleSigma", "{particle.odomAngleSigma}");
              core.SetProperty("ThresholdSigma", "{particle.sigmaThreshold}");
              core.SetProperty("ParticleNum", "{particle.particleNumber}");
              core.SetProperty("MemoryRate", "{particle.memoryRate}");

              local2Global.OutputPose2D.Connect(core.InputRtkPose2D);

              // The group's ports are the inner components' own ports, so a connection made to
              // InputRtkPose2D goes straight to the transformer and never through the group
              // itself.
              InputRtkPose2D = local2Global.InputPose2D;
              InputCurMotion = core.InputAckermanMotion;
              InputRobotParam = core.InputAckermanParameters;

              OutputCurPose2D = core.OutputPose;
              OutputParticles = core.OutputParticles;
          }
      }
  }
