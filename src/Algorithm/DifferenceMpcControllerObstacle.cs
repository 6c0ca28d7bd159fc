/*
 * Wraps an obstacle-aware MPC tracker for a differential robot, with a speed limiter in front of
 * the pose input and a predictor and transformer behind the motion output. The limiter, with a 45
 * ms output interval, feeds the pose to both the tracker and the transformer. The tracker's motion
 * is predicted for 3000 ms in 200 ms steps, and the transformer puts that trajectory into the
 * global frame. An obstacle grid map goes to the tracker, which publishes left and right boundary
 * poses as well as its motion, estimates, reference path and arrival trigger.
 */
using Norvilin.Robobase.Component.Algorithm.GridMap;
using Norvilin.Robobase.Component.Algorithm.PathTracker;
using Norvilin.Robobase.Component.Algorithm.PathTracker.Mpc;
using Norvilin.Robobase.Component.Coordinate;
using Norvilin.Robobase.Component.Tools.TimeComponent;
using Norvilin.Robobase.Geometry;
using Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype;
using System;

namespace Norvilin.Robobase.Component.Algorithm
{
    [Serializable]
    public class DifferenceMpcControllerObstacle : GroupComponent
    {
        public InputPort<Stamp<Pose2D[]>> InputLocalPath;
        public InputPort<Stamp<RobotDifferenceParameters>> InputRobotParameters;
        public InputPort<Stamp<Pose2D>> InputCurPose;
        public InputPort<Stamp<double>> InputTrackIndex;
        public InputPort<Stamp<bool>> InputTrackSignal;
        public InputPort<Stamp<double>> InputTargetSpeedRatio;
        /// <summary>
        /// The grid map is the tracker's own port and is not routed through the limiter.
        /// </summary>
        public InputPort<Stamp<GridMap2D>> InputObstacleMap;

        public OutputPort<Stamp<Pose2D[]>> OutputPredictPath;
        public OutputPort<Stamp<Pose2D[]>> OutputEstimatePath;
        public OutputPort<Stamp<Pose2D[]>> OutputReferencePath;
        public OutputPort<Stamp<Pose2D[]>> OutputLocalPredictPath;
        public OutputPort<Stamp<RobotDifferenceMotion>> OutputRobotMotion;
        public OutputPort<Stamp<Trigger>> OutputArriveTrigger;
        /// <summary>
        /// The boundary pose arrays are produced by the tracker and exported without further
        /// processing.
        /// </summary>
        public OutputPort<Stamp<Pose2D[]>> OutputLeftBoundary;
        public OutputPort<Stamp<Pose2D[]>> OutputRightBoundary;



        public DifferenceMpcControllerObstacle()
        {
            MpcDifferencePathTrackerObstacle tracker = new MpcDifferencePathTrackerObstacle();
            DifferenceTrajectoryPredictor predictor = new DifferenceTrajectoryPredictor();
            LocalToGlobalTransformer transformer = new LocalToGlobalTransformer();
            SpeedLimiter<Pose2D> speedLimiter = new SpeedLimiter<Pose2D>();
            Add(tracker);
            Add(predictor);
            Add(transformer);
            Add(speedLimiter);

            // The limiter's output interval is a literal 45 ms, applied only to the pose input.
            speedLimiter.SetProperty("OutputIntervalMs", 45);

            // The prediction covers 3000 / 200 = 15 intervals of the tracker's motion.
            predictor.SetProperty("PredictTimeMs", 3000);
            predictor.SetProperty("PredictIntervalMs", 200);

            // The tracker receives the same keyed horizon, weights, car length, slow-down distance
            // and speed ratio as the plain MPC controller; no obstacle weight is set here.
            tracker.SetProperty("PredictStep", "{mpc.predictStep}");
            tracker.SetProperty("DeltaTime", "{mpc.deltaTime}");
            tracker.SetProperty("PositionWeight", "{mpc.positionWeight}");
            tracker.SetProperty("AngleWeight", "{mpc.angleWeight}");
            tracker.SetProperty("ControlWeight", "{mpc.controlWeight}");
            tracker.SetProperty("DeltaControlWeight", "{mpc.deltaControlWeight}");
            tracker.SetProperty("SigmaWight", "{mpc.sigmaWight}");
            tracker.SetProperty("SimCarLength", "{mpc.simCarLength}");
            tracker.SetProperty("DecentDistance", "{mpc.decentDistance}");
            tracker.SetProperty("TargetSpeedRatio", "{mpc.targetSpeedRatio}");

            // The limited pose drives both the tracker and the transformer's base pose, so the
            // global predicted path is anchored to the same pose the tracker used.
            speedLimiter.Output.Connect(tracker.InputCurPose);
            speedLimiter.Output.Connect(transformer.InputBasePose);
            // The tracker's motion is predicted locally, and the transformer then moves that
            // prediction into the global frame.
            tracker.OutputRobotMotion.Connect(predictor.InputRobotMotion);
            predictor.OutputPredictTraj.Connect(transformer.InputTransPoses);

            // All inputs except the pose, including the obstacle map, attach directly to the
            // tracker.
            InputObstacleMap = tracker.InputObstacleMap;
            InputTrackSignal = tracker.InputTrackSignal;
            InputLocalPath = tracker.InputTargetPath;
            InputTrackIndex = tracker.InputTrackIndex;
            InputRobotParameters = tracker.InputDifferenceParameters;
            InputTargetSpeedRatio = tracker.InputTargetSpeedRatio;
            InputCurPose = speedLimiter.Input;

            // The boundaries, motion, estimates, reference path and arrival trigger all come from
            // the tracker; only the two predicted paths come from other children.
            OutputLeftBoundary = tracker.OutputLeftBoundary;
            OutputRightBoundary = tracker.OutputRightBoundary;
            OutputRobotMotion = tracker.OutputRobotMotion;
            OutputEstimatePath = tracker.OutputEstimatePoses;
            OutputReferencePath = tracker.OutputReferencePoses;
            OutputArriveTrigger = tracker.OutputArriveTrigger;
            OutputPredictPath = transformer.OutputTransPoses;
            OutputLocalPredictPath = predictor.OutputPredictTraj;
        }
    }
}
