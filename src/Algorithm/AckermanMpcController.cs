  /*
   * Assembles a model-predictive path tracker for an Ackermann robot together with a trajectory
   * predictor and a local-to-global transformer. The current pose enters through a speed limiter
   * set to a 45 ms output interval. The limited pose serves both as the tracker's current pose and
   * as the base for the frame transform. The tracker's motion command drives the predictor, whose
   * local trajectory is exposed as it is and also after transformation to the global frame. No
   * clock component is added, and path, track index, track signal and speed ratio go straight to
   * the tracker's own ports.
   */
  using System;
  using Norvilin.Robobase.Component.Algorithm.PathTracker;
  using Norvilin.Robobase.Component.Algorithm.PathTracker.Mpc;
  using Norvilin.Robobase.Component.Coordinate;
  using Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype;
  using Norvilin.Robobase.Component.Tools.Logical;
  using Norvilin.Robobase.Component.Tools.TimeComponent;
  using Norvilin.Robobase.Geometry;

  namespace Norvilin.Robobase.Component.Algorithm
  {
      [Serializable]
      public class AckermanMpcController : GroupComponent
      {
          public readonly InputPort<Stamp<Pose2D[]>> InputLocalPath;
          public readonly InputPort<Stamp<RobotAckermanParameters>> InputRobotParameters;
          public readonly InputPort<Stamp<double>> InputTrackIndex;
          public readonly InputPort<Stamp<Pose2D>> InputCurPose;
          public readonly InputPort<Stamp<bool>> InputTrackSignal;
          public readonly InputPort<Stamp<double>> InputTargetSpeedRatio;
          public readonly OutputPort<Stamp<Pose2D[]>> OutputPredictPath;
          public readonly OutputPort<Stamp<Pose2D[]>> OutputEstimatePath;
          public readonly OutputPort<Stamp<Pose2D[]>> OutputReferencePath;
          public readonly OutputPort<Stamp<Pose2D[]>> OutputLocalPredictPath;
          public readonly OutputPort<Stamp<RobotAckermanMotion>> OutputRobotMotion;
          public readonly OutputPort<Stamp<Trigger>> OutputArriveTrigger;

          public AckermanMpcController()
          {
              var mpcCtrl = new MpcAckermanPathTracker();
              var trajectoryPredictor = new AckermanTrajectoryPredictor();
              var local2GlobalCoordTrans = new LocalToGlobalTransformer();
              var spdLimiter = new SpeedLimiter<Pose2D>();
              // Only the robot parameters need a passthrough, because they go to two components,
              // the tracker and the predictor; every other input has a single consumer and its
              // port is handed out directly.
              var parameters = new Passthrough<RobotAckermanParameters>();

              Add(mpcCtrl);
              Add(trajectoryPredictor);
              Add(local2GlobalCoordTrans);
              Add(spdLimiter);
              Add(parameters);

              // The limiter and the predictor get fixed numbers, while the tracker's tuning below
              // is given as brace-wrapped keys. The predictor spans 3000 ms in 200 ms steps.
              spdLimiter.SetProperty("OutputIntervalMs", 45);
              trajectoryPredictor.SetProperty("PredictTimeMs", 3000);
              trajectoryPredictor.SetProperty("PredictIntervalMs", 200);

              mpcCtrl.SetProperty("PredictStep", "{mpc.predictStep}");
              mpcCtrl.SetProperty("DeltaTime", "{mpc.deltaTime}");
              mpcCtrl.SetProperty("PositionWeight", "{mpc.positionWeight}");
              mpcCtrl.SetProperty("AngleWeight", "{mpc.angleWeight}");
              mpcCtrl.SetProperty("ControlWeight", "{mpc.controlWeight}");
              mpcCtrl.SetProperty("DeltaControlWeight", "{mpc.deltaControlWeight}");
              mpcCtrl.SetProperty("SigmaWight", "{mpc.sigmaWight}");
              mpcCtrl.SetProperty("SimCarLength", "{mpc.simCarLength}");
              mpcCtrl.SetProperty("DecentDistance", "{mpc.decentDistance}");
              mpcCtrl.SetProperty("TargetSpeedRatio", "{mpc.targetSpeedRatio}");

              // input
              spdLimiter.Output.Connect(mpcCtrl.InputCurPose);
              spdLimiter.Output.Connect(local2GlobalCoordTrans.InputBasePose); // 预测轨迹转换坐标系

              parameters.Output.Connect(mpcCtrl.InputAckermanParameters);
              parameters.Output.Connect(trajectoryPredictor.InputRobotParameters);
              mpcCtrl.OutputRobotMotion.Connect(trajectoryPredictor.InputRobotMotion);
              trajectoryPredictor.OutputPredictTraj.Connect(local2GlobalCoordTrans.InputTransPoses);

              InputTrackSignal = mpcCtrl.InputTrackSignal;
              InputLocalPath = mpcCtrl.InputTargetPath;
              // The track index here is a double, not the int used by the timer-driven controller,
              // so fractional index values can be passed through.
              InputTrackIndex = mpcCtrl.InputTrackIndex;
              InputRobotParameters = parameters.Input;
              InputTargetSpeedRatio = mpcCtrl.InputTargetSpeedRatio;
              InputCurPose = spdLimiter.Input;

              // output
              OutputRobotMotion = mpcCtrl.OutputRobotMotion;
              OutputEstimatePath = mpcCtrl.OutputEstimatePoses;
              OutputReferencePath = mpcCtrl.OutputReferencePoses;
              OutputArriveTrigger = mpcCtrl.OutputArriveTrigger;
              OutputPredictPath = local2GlobalCoordTrans.OutputTransPoses;
              // The same predictor output is exposed twice: OutputLocalPredictPath carries it
              // before the frame change and OutputPredictPath after it.
              OutputLocalPredictPath = trajectoryPredictor.OutputPredictTraj;
          }
      }
  }
