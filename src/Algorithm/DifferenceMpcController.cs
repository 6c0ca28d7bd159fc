/*
 * Wraps a linear MPC tracker for a differential robot with trajectory prediction and a global
 * transform. The current pose passes through a speed limiter with a 45 ms output interval before
 * it reaches both the tracker and the transformer. The tracker's motion is predicted over 3000 ms
 * and moved into the global frame. The path, track index, track signal, robot parameters and speed
 * ratio go straight to the tracker.
 */
using System;
using Norvilin.Robobase.Component.Algorithm.LidarDetection;
using Norvilin.Robobase.Component.Algorithm.PathTracker;
using Norvilin.Robobase.Component.Algorithm.PathTracker.Horizonal;
using Norvilin.Robobase.Component.Algorithm.PathTracker.Mpc;
using Norvilin.Robobase.Component.Algorithm.PathTracker.Vertical;
using Norvilin.Robobase.Component.Coordinate;
using Norvilin.Robobase.Component.Tools.Logical;
using Norvilin.Robobase.Component.Tools.TimeComponent;
using Norvilin.Robobase.Geometry;
using Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype;

namespace Norvilin.Robobase.Component.Algorithm
{
    [Serializable]
    public class DifferenceMpcController : GroupComponent
    {
        public InputPort<Stamp<Pose2D[]>> InputLocalPath;
        public InputPort<Stamp<RobotDifferenceParameters>> InputRobotParameters;
        public InputPort<Stamp<Pose2D>> InputCurPose;
        public InputPort<Stamp<double>> InputTrackIndex;
        public InputPort<Stamp<bool>> InputTrackSignal;
        public InputPort<Stamp<double>> InputTargetSpeedRatio;

        public OutputPort<Stamp<Pose2D[]>> OutputPredictPath;
        public OutputPort<Stamp<Pose2D[]>> OutputEstimatePath;
        public OutputPort<Stamp<Pose2D[]>> OutputReferencePath;
        public OutputPort<Stamp<Pose2D[]>> OutputLocalPredictPath;
        public OutputPort<Stamp<RobotDifferenceMotion>> OutputRobotMotion;
        public OutputPort<Stamp<Trigger>> OutputArriveTrigger;

        public DifferenceMpcController()
        {
            MpcDifferencePathTracker tracker = new MpcDifferencePathTracker();
            DifferenceTrajectoryPredictor predictor = new DifferenceTrajectoryPredictor();
            LocalToGlobalTransformer transformer = new LocalToGlobalTransformer();
            // The limiter sits in front of the pose input, so the tracker and the transformer both
            // see the limiter's pose stream rather than the raw input.
            SpeedLimiter<Pose2D> speedLimiter = new SpeedLimiter<Pose2D>();
            Add(tracker);
            Add(predictor);
            Add(transformer);
            Add(speedLimiter);

            // The output interval is a literal 45 ms, while the tracker's settings below are
            // brace-wrapped keys.
            speedLimiter.SetProperty( "OutputIntervalMs", 45 );
            
            // 3000 ms in 200 ms steps gives a prediction of 15 intervals.
            predictor.SetProperty("PredictTimeMs", 3000);
            predictor.SetProperty("PredictIntervalMs", 200);

            // This tracker takes the horizon, the step time, the weights, SimCarLength, the
            // slow-down distance and the speed ratio from keys; no final-state or avoidance
            // weights are set here.
            tracker.SetProperty("PredictStep", "{mpc.predictStep}");
            tracker.SetProperty("DeltaTime", "{mpc.deltaTime}" );
            tracker.SetProperty("PositionWeight", "{mpc.positionWeight}");
            tracker.SetProperty("AngleWeight", "{mpc.angleWeight}");
            tracker.SetProperty("ControlWeight", "{mpc.controlWeight}");
            tracker.SetProperty("DeltaControlWeight", "{mpc.deltaControlWeight}");
            tracker.SetProperty("SigmaWight", "{mpc.sigmaWight}");
            tracker.SetProperty("SimCarLength", "{mpc.simCarLength}");
            tracker.SetProperty("DecentDistance", "{mpc.decentDistance}");
            tracker.SetProperty("TargetSpeedRatio", "{mpc.targetSpeedRatio}");

            // The limited pose is both the tracker's current pose and the transformer's base pose.
            speedLimiter.Output.Connect(tracker.InputCurPose);
            speedLimiter.Output.Connect(transformer.InputBasePose);
            // The predictor extrapolates the tracker's motion, and the transformer places that
            // local trajectory using the limited pose.
            tracker.OutputRobotMotion.Connect(predictor.InputRobotMotion);
            predictor.OutputPredictTraj.Connect(transformer.InputTransPoses);
            
            // Every exported input except the pose is the tracker's own port, so those values skip
            // the limiter.
            InputTrackSignal = tracker.InputTrackSignal;
            InputLocalPath = tracker.InputTargetPath;
            InputTrackIndex = tracker.InputTrackIndex;
            InputRobotParameters = tracker.InputDifferenceParameters;
            InputTargetSpeedRatio = tracker.InputTargetSpeedRatio;
            InputCurPose = speedLimiter.Input;
            // Motion, estimate, reference and arrival outputs come from the tracker, while the two
            // predicted paths come from the transformer and the predictor.
            OutputRobotMotion = tracker.OutputRobotMotion;
            OutputEstimatePath = tracker.OutputEstimatePoses;
            OutputReferencePath = tracker.OutputReferencePoses;
            OutputArriveTrigger = tracker.OutputArriveTrigger;
            OutputPredictPath = transformer.OutputTransPoses;
            OutputLocalPredictPath = predictor.OutputPredictTraj;
        }
    }
}
