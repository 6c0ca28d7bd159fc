/*
 * Combines a nonlinear MPC path tracker for an Ackermann-steered robot with its parameter source,
 * a collision check and trajectory prediction into one component. Its public ports are the inner
 * components' own ports. The current pose and the robot parameters each enter through a
 * passthrough that fans them out to several children. The tracker gets its weights from the
 * parameter setter by sending it a query trigger and receiving an NMpcParameter back. The
 * tracker's motion, estimated poses and obstacles go to the collision detector, which supplies the
 * published motion. The predictor turns the tracker's motion into a local trajectory, and the
 * transformer moves that trajectory into the global frame using the current pose.
 */
using System;
using Norvilin.Robobase.Component.Algorithm.LidarDetection;
using Norvilin.Robobase.Component.Algorithm.LidarDetection.DataType;
using Norvilin.Robobase.Component.Algorithm.PathTracker;
using Norvilin.Robobase.Component.Algorithm.PathTracker.Mpc;
using Norvilin.Robobase.Component.Coordinate;
using Norvilin.Robobase.Component.Tools.Logical;
using Norvilin.Robobase.Component.Tools.TimeComponent;
using Norvilin.Robobase.Geometry;
using Norvilin.Robobase.Component.Algorithm.PathTracker.Mpc.DateType;
using Norvilin.Robobase.Component.Driver.ChassisComponent;
using Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype;


namespace Norvilin.Robobase.Component.Algorithm
{
    [Serializable]
    public class AckermanNMpcController : GroupComponent
    {
        /// <summary>
        /// Each public port field is set in the constructor to a port of a child component, so an
        /// outside connection made to it attaches straight to that child; assigning the field later
        /// does not rewire the children.
        /// </summary>
        public InputPort<Stamp<double>> InputTargetSpeedRatio;

        public InputPort<Stamp<double>> InputLeftBoundary;

        public InputPort<Stamp<double>> InputRightBoundary;

        public InputPort<Stamp<RobotAckermanParameters>> InputRobotParameters;

        public InputPort<Stamp<bool>> InputTrackSignal;

        public InputPort<Stamp<Pose2D[]>> InputTargetPath;

        public InputPort<Stamp<double>> InputTrackIndex;

        public InputPort<Stamp<GridMap2D>> InputObstacleMap;

        public InputPort<Stamp<Pose2D>> InputCurPose;

        /// <summary>
        /// These names match the literal property names the constructor passes to the setter for
        /// the boundary widths.
        /// </summary>
        public string LeftBoundaryName => "LeftBoundary";

        public string RightBoundaryName => "RightBoundary";

        public OutputPort<Stamp<NMpcParameter>> OutputNMpcParameter;

        public OutputPort<Stamp<Trigger>> OutputArriveTrigger;
        
        public OutputPort<Stamp<Pose2D[]>> OutputReferencePath;

        public OutputPort<Stamp<GridMap2D>> OutputRoiMap;

        public OutputPort<Stamp<Pose2D[]>> OutputEstimatePoses;

        /// <summary>
        /// The constructor assigns this port from the collision detector, not from the tracker, so
        /// consumers receive the motion as the detector emits it.
        /// </summary>
        public OutputPort<Stamp<RobotAckermanMotion>> OutputRobotMotion;

        public OutputPort<Stamp<Collision[]>> OutputCollisions; 

        public OutputPort<Stamp<bool>> OutputIsCollision;

        public OutputPort<Stamp<Pose2D[]>> OutputGlobalPredictPath;

        public OutputPort<Stamp<Pose2D[]>> OutputLocalPredictPath;
        
        public AckermanNMpcController()
        {
            // Children are created, added to the group, configured and wired, in that order, so
            // every Connect call joins components the group already holds.
            NMpcParameterSetter setter = new NMpcParameterSetter();
            NMpcAckermanPathTracker pathTracker = new NMpcAckermanPathTracker();
            AckermanCollisionDetect detect = new AckermanCollisionDetect();
            AckermanTrajectoryPredictor predictor = new AckermanTrajectoryPredictor();
            LocalToGlobalTransformer transformer = new LocalToGlobalTransformer();
            Passthrough<Pose2D> passthrough = new Passthrough<Pose2D>();
            Passthrough<RobotAckermanParameters> parameters = new Passthrough<RobotAckermanParameters>();

            Add(setter);
            Add(pathTracker);
            Add(detect);
            Add(predictor);
            Add(transformer);
            Add(passthrough);
            Add(parameters);
            
            // The predictor covers 3000 ms in 200 ms intervals, so one prediction spans 3000 / 200
            // = 15 intervals of the tracker's motion.
            predictor.SetProperty("PredictTimeMs", 3000);
            predictor.SetProperty("PredictIntervalMs", 200);
            
            // Every MPC weight and limit is handed to the setter as a brace-wrapped key string
            // rather than a number; the tracker receives them only through the NMpcParameter link
            // wired below.
            setter.SetProperty("PredictStep", "{mpc.predictStep}");
            setter.SetProperty("DeltaTime", "{mpc.deltaTime}");
            setter.SetProperty("PositionWeight", "{mpc.positionWeight}");
            setter.SetProperty("AngleWeight", "{mpc.angleWeight}");
            setter.SetProperty("FinalPositionWeight", "{mpc.finalPositionWeight}");
            setter.SetProperty("FinalAngleWeight", "{mpc.finalAngleWeight}");
            setter.SetProperty("ControlWeight", "{mpc.controlWeight}");
            setter.SetProperty("DeltaControlWeight", "{mpc.deltaControlWeight}");
            setter.SetProperty("AvoidWeight", "{mpc.avoidWeight}");
            setter.SetProperty("SigmaWight", "{mpc.sigmaWight}");
            setter.SetProperty("DecentDistance", "{mpc.decentDistance}");
            setter.SetProperty("TargetSpeedRatio", "{mpc.targetSpeedRatio}");
            setter.SetProperty("LeftBoundary","{mpc.leftMaxWidth}");
            setter.SetProperty("RightBoundary", "{mpc.rightMaxWidth}");

            
            // The stop distance and stop speed go to the tracker, whose OutputArriveTrigger is
            // exported as this group's arrival signal.
            pathTracker.SetProperty("StopTriggerDistance", "{mpc.stopTriggerDistance}");
            pathTracker.SetProperty("StopTriggerSpeed", "{mpc.stopTriggerSpeed}");
            // The vehicle outline and the collision thresholds configure the detector that checks
            // the tracker's estimated poses against the obstacles.
            detect.SetProperty("VehicleVertex", "{collision.vehicleVertex}");
            detect.SetProperty("MinCollisionPointNumber",  "{collision.minCollisionPointNumber}");
            detect.SetProperty("ExamineStep", "{collision.examineStep}");
            
            // The same pose reaches the tracker and the transformer's base pose, so the global
            // predicted path is placed at the pose the tracker received.
            passthrough.Output.Connect( pathTracker.InputCurPose);
            passthrough.Output.Connect(transformer.InputBasePose);
            // Robot parameters feed both the setter and the predictor from one source, so weights
            // and prediction use the same vehicle description.
            parameters.Output.Connect(setter.InputAckermanParameters);
            parameters.Output.Connect(predictor.InputRobotParameters);
            // This is a request and reply loop: the tracker's query trigger goes to the setter,
            // and the setter's NMpcParameter output returns to the tracker. The same setter output
            // is also exported as OutputNMpcParameter.
            setter.OutputNMpcParameter.Connect(pathTracker.InputNMpcParameter);
            pathTracker.OutputQueryNMpcParamTrigger.Connect(setter.InputQueryParamTrigger);
            // The predictor takes the tracker's motion directly. The detector's motion, which is
            // the published one, does not feed the predictor, so the predicted path is built from
            // the tracker's output.
            pathTracker.OutputRobotMotion.Connect(predictor.InputRobotMotion);
            pathTracker.OutputRobotMotion.Connect(detect.InputEstimateMotion);
            pathTracker.OutputEstimatePoses.Connect(detect.InputEstimatePoses);
            pathTracker.OutputObstacles.Connect(detect.InputObstacles);
            predictor.OutputPredictTraj.Connect(transformer.InputTransPoses);

            // These assignments make the public fields aliases of the inner ports rather than new
            // ports.
            InputTargetSpeedRatio = setter.InputTargetSpeedRatio;
            InputLeftBoundary = setter.InputLeftBoundary;
            InputRightBoundary = setter.InputRightBoundary;
            InputRobotParameters = parameters.Input;
            InputTrackSignal = pathTracker.InputTrackSignal;
            InputTargetPath = pathTracker.InputTargetPath;
            InputTrackIndex = pathTracker.InputTrackIndex;
            InputObstacleMap = pathTracker.InputObstacleMap;
            InputCurPose = passthrough.Input;
            OutputNMpcParameter = setter.OutputNMpcParameter;
            OutputArriveTrigger = pathTracker.OutputArriveTrigger;
            OutputReferencePath = pathTracker.OutputReferencePoses;
            OutputRoiMap = pathTracker.OutputRoiMap;
            OutputEstimatePoses = pathTracker.OutputEstimatePoses;
            OutputRobotMotion = detect.OutputRobotMotion;
            OutputCollisions = detect.OutputCollisions;
            OutputIsCollision = detect.OutputIsCollision;
            OutputGlobalPredictPath = transformer.OutputTransPoses;
            OutputLocalPredictPath = predictor.OutputPredictTraj;
        }
    }
}
