  /*
   * Builds a path-tracking controller for an Ackermann robot from a light-ray tracker, a vertical
   * controller that outputs a velocity, a motion combiner and a trajectory predictor. Local path,
   * track index, current pose, robot parameters and track signal each enter through a passthrough,
   * which fans the value out to every component that needs it. The tracker's path radius and the
   * vertical controller's velocity meet in the combiner, which a 50 ms timer clocks and which
   * emits the target motion. That motion also feeds the predictor, and the predicted trajectory is
   * moved into the global frame with the current pose as base.
   */
  using Norvilin.Robobase.Component.Algorithm.PathTracker;
  using Norvilin.Robobase.Component.Algorithm.PathTracker.Horizonal;
  using Norvilin.Robobase.Component.Algorithm.PathTracker.Vertical;
  using Norvilin.Robobase.Component.Coordinate;
  using Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype;
  using Norvilin.Robobase.Component.Tools.Logical;
  using Norvilin.Robobase.Component.Tools.TimeComponent;
  using Norvilin.Robobase.Geometry;

  namespace Norvilin.Robobase.Component.Algorithm
  {
      public class AckermanMotionController : GroupComponent
      {
          public readonly InputPort<Stamp<Pose2D[]>> InputLocalPath;
          public readonly InputPort<Stamp<RobotAckermanParameters>> InputRobotParameters;
          public readonly InputPort<Stamp<int>> InputTrackIndex;
          public readonly InputPort<Stamp<Pose2D>> InputCurPose;
          public readonly InputPort<Stamp<bool>> InputTrackSignal;

          public readonly OutputPort<Stamp<RobotAckermanMotion>> OutputRobotMotion;
          public readonly OutputPort<Stamp<Trigger>> OutputIntersectFindFailed;
          public readonly OutputPort<Stamp<Pose2D[]>> OutputPredictPath;

          public AckermanMotionController()
          {
              var trigger = new TimerTrigger();
              var tracker = new LightRayPathTracker();
              var verticalController = new VerticalController();
              var combiner = new AckermanMotionCombiner();
              var predictor = new AckermanTrajectoryPredictor();
              var local2Global = new LocalToGlobalTransformer();

              // Each passthrough lets one exposed input reach several inner components, because
              // its Output is connected to every consumer below; for example, curPose feeds the
              // tracker, the vertical controller and the transformer.
              var localPath = new Passthrough<Pose2D[]>();
              var curPose = new Passthrough<Pose2D>();
              var trackIndex = new Passthrough<int>();
              var parameters = new Passthrough<RobotAckermanParameters>();
              var trackSignal = new Passthrough<bool>();

              Add(trigger);
              Add(tracker);
              Add(verticalController);
              Add(combiner);
              Add(predictor);
              Add(local2Global);

              Add(localPath);
              Add(curPose);
              Add(trackIndex);
              Add(parameters);
              Add(trackSignal);

              // The 50 ms timer drives only the combiner's trigger input; no other component in
              // this group is wired to a clock.
              trigger.SetProperty("IntervalMs", 50);
              tracker.SetProperty("CircleRadius","{tracker.circleRadius}");
              tracker.SetProperty("LookAheadDistant","{tracker.lookAheadDistance}");
              
              verticalController.SetProperty("TrackLength","{tracker.trackLength}");
              verticalController.SetProperty("MaxSpeed","{tracker.maxSpeed}");
              verticalController.SetProperty("KFactor","{tracker.KFactor}");

              // The combiner and the predictor take literal millisecond values, while the tracker
              // settings use brace-wrapped keys. The predictor covers a 3000 ms horizon at 200 ms
              // spacing, which is 15 intervals.
              combiner.SetProperty("TimeoutMs", 2000);
              predictor.SetProperty("PredictTimeMs", 3000);
              predictor.SetProperty("PredictIntervalMs", 200);

              trigger.OutputTrigger.Connect(combiner.InputTrigger);

              localPath.Output.Connect(tracker.InputTargetPath);
              localPath.Output.Connect(verticalController.InputTargetPath);

              parameters.Output.Connect(combiner.InputRobotParameters);
              parameters.Output.Connect(predictor.InputRobotParameters);

              trackIndex.Output.Connect(tracker.InputTrackIndex);
              trackIndex.Output.Connect(verticalController.InputTrackIndex);

              curPose.Output.Connect(tracker.InputCurPos);
              curPose.Output.Connect(verticalController.InputCurPose);
              curPose.Output.Connect(local2Global.InputBasePose);

              tracker.OutputPathRadius.Connect(combiner.InputPathRadius);
              verticalController.OutputVelocity.Connect(combiner.InputVelocity);

              combiner.OutputTargetMotion.Connect(predictor.InputRobotMotion);
              predictor.OutputPredictTraj.Connect(local2Global.InputTransPoses);

              // The track signal reaches the tracker, the vertical controller and the combiner,
              // but not the predictor or the transformer.
              trackSignal.Output.Connect(tracker.InputTrackSignal);
              trackSignal.Output.Connect(verticalController.InputTrackSignal);
              trackSignal.Output.Connect(combiner.InputTrackSignal);

              InputLocalPath = localPath.Input;
              InputRobotParameters = parameters.Input;
              InputTrackIndex = trackIndex.Input;
              InputCurPose = curPose.Input;
              InputTrackSignal = trackSignal.Input;
              // The exposed motion output is the same combiner port that also feeds the predictor,
              // so outside listeners and the predictor receive the same messages.
              OutputRobotMotion = combiner.OutputTargetMotion;
              OutputIntersectFindFailed = tracker.OutputIntersectFindFailed;
              OutputPredictPath = local2Global.OutputTransPoses;
          }
      }
  }
