/*
 * Runs the nonlinear MPC tracker and collision detector built for Ackermann steering on a
 * differential robot, converting their motion to differential form at the end. The current pose
 * fans out to the tracker and the transformer. The tracker gets its weights from the setter by
 * sending a query trigger and receiving an NMpcParameter back. Its motion, estimated poses and
 * obstacles go to the detector, whose motion passes through a converter configured with a
 * simulated car length. The converted motion is both published and predicted forward, and the
 * prediction is placed in the global frame using the current pose.
 */
using System;
using Norvilin.Robobase.Component.Algorithm.LidarDetection;
using Norvilin.Robobase.Component.Algorithm.LidarDetection.DataType;
using Norvilin.Robobase.Component.Algorithm.PathTracker;
using Norvilin.Robobase.Component.Algorithm.PathTracker.Mpc;
using Norvilin.Robobase.Component.Coordinate;
using Norvilin.Robobase.Component.Tools.Logical;
using Norvilin.Robobase.Geometry;
using Norvilin.Robobase.Component.Algorithm.PathTracker.Mpc.DateType;
using Norvilin.Robobase.Component.Driver.ChassisComponent;
using Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype;

namespace Norvilin.Robobase.Component.Algorithm
{
    [Serializable]
    public class DifferenceNMpcController : GroupComponent
    {
        /// <summary>
        /// These constants name the setter's boundary properties and are passed to SetProperty in
        /// the constructor.
        /// </summary>
        public const string LeftBoundaryName = "LeftBoundary";

        public const string RightBoundaryName = "RightBoundary";

        public InputPort<Stamp<double>> InputTargetSpeedRatio;

        public InputPort<Stamp<double>> InputLeftBoundary;

        public InputPort<Stamp<double>> InputRightBoundary;

        /// <summary>
        /// Differential robot parameters go only to the setter.
        /// </summary>
        public InputPort<Stamp<RobotDifferenceParameters>> InputRobotParameters;

        public InputPort<Stamp<bool>> InputTrackSignal;

        public InputPort<Stamp<Pose2D[]>> InputTargetPath;

        public InputPort<Stamp<double>> InputTrackIndex;

        public InputPort<Stamp<GridMap2D>> InputObstacleMap;

        public InputPort<Stamp<Pose2D>> InputCurPose;

        public OutputPort<Stamp<NMpcParameter>> OutputNMpcParameter;

        public OutputPort<Stamp<Trigger>> OutputArriveTrigger;

        public OutputPort<Stamp<Pose2D[]>> OutputReferencePath;

        public OutputPort<Stamp<GridMap2D>> OutputRoiMap;

        public OutputPort<Stamp<Pose2D[]>> OutputEstimatePoses;

        /// <summary>
        /// This output is assigned from the converter, so it carries differential motion rather
        /// than the tracker's Ackermann motion.
        /// </summary>
        public OutputPort<Stamp<RobotDifferenceMotion>> OutputRobotMotion;
        
        public OutputPort<Stamp<Collision[]>> OutputCollisions; 

        public OutputPort<Stamp<bool>> OutputIsCollision;

        public OutputPort<Stamp<Pose2D[]>> OutputGlobalPredictPath;

        public OutputPort<Stamp<Pose2D[]>> OutputLocalPredictPath;

        public DifferenceNMpcController()
        {
            // The tracker and the detector are Ackermann components, and AckermanToDiffMotion is
            // the only step in this wiring where the motion changes form.
            NMpcParameterSetter setter = new NMpcParameterSetter();
            NMpcAckermanPathTracker pathTracker = new NMpcAckermanPathTracker();
            AckermanCollisionDetect detect = new AckermanCollisionDetect();
            AckermanToDiffMotion forward = new AckermanToDiffMotion();
            DifferenceTrajectoryPredictor predictor = new DifferenceTrajectoryPredictor();
            LocalToGlobalTransformer transformer = new LocalToGlobalTransformer();
            Passthrough<Pose2D> passthrough = new Passthrough<Pose2D>();

            Add(setter);
            Add(pathTracker);
            Add(detect);
            Add(forward);
            Add(predictor);
            Add(transformer);
            Add(passthrough);
            
            // The prediction spans 3000 / 200 = 15 intervals of the converted motion.
            predictor.SetProperty("PredictTimeMs", 3000);
            predictor.SetProperty("PredictIntervalMs", 200);
            
            // The MPC weights, horizon, slow-down distance and speed ratio reach the setter as
            // brace-wrapped keys.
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
            // The boundary widths use the constants declared above as their property names.
            setter.SetProperty(LeftBoundaryName,"{mpc.leftMaxWidth}");
            setter.SetProperty(RightBoundaryName, "{mpc.rightMaxWidth}");

            
            // The stop distance and stop speed configure the tracker, whose arrival trigger is
            // exported.
            pathTracker.SetProperty("StopTriggerDistance", "{mpc.stopTriggerDistance}");
            pathTracker.SetProperty("StopTriggerSpeed", "{mpc.stopTriggerSpeed}");
            // The vehicle outline and the collision thresholds configure the detector.
            detect.SetProperty("VehicleVertex", "{collision.vehicleVertex}");
            detect.SetProperty("MinCollisionPointNumber",  "{collision.minCollisionPointNumber}");
            detect.SetProperty("ExamineStep", "{collision.examineStep}");
            // SimCarLength is given to both the setter and the converter from the same key, so
            // both receive the same car length and a change to the key affects both.
            setter.SetProperty("SimCarLength", "{mpc.simCarLength}");
            forward.SetProperty("SimCarLength", "{mpc.simCarLength}");
            
            // One pose feeds the tracker and the transformer's base pose.
            passthrough.Output.Connect( pathTracker.InputCurPose);
            passthrough.Output.Connect(transformer.InputBasePose);
            // The tracker's query trigger goes to the setter, and the setter's NMpcParameter
            // output returns to the tracker and is also exported.
            setter.OutputNMpcParameter.Connect(pathTracker.InputNMpcParameter);
            pathTracker.OutputQueryNMpcParamTrigger.Connect(setter.InputQueryParamTrigger);
            // The motion passes from the tracker to the detector and then to the converter before
            // it reaches the predictor, so the predicted path follows the motion that this group
            // publishes.
            pathTracker.OutputRobotMotion.Connect(detect.InputEstimateMotion);
            pathTracker.OutputEstimatePoses.Connect(detect.InputEstimatePoses);
            pathTracker.OutputObstacles.Connect(detect.InputObstacles);
            detect.OutputRobotMotion.Connect(forward.InputAckermanMotion);
            forward.OutputDifferenceMotion.Connect(predictor.InputRobotMotion);
            predictor.OutputPredictTraj.Connect(transformer.InputTransPoses);

            // These assignments make the public fields aliases of the inner ports;
            // InputRobotParameters is the setter's differential-parameter port.
            InputTargetSpeedRatio = setter.InputTargetSpeedRatio;
            InputLeftBoundary = setter.InputLeftBoundary;
            InputRightBoundary = setter.InputRightBoundary;
            InputRobotParameters = setter.InputDifferenceParameters;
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
            OutputRobotMotion = forward.OutputDifferenceMotion;
            OutputCollisions = detect.OutputCollisions;
            OutputIsCollision = detect.OutputIsCollision;
            OutputGlobalPredictPath = transformer.OutputTransPoses;
            OutputLocalPredictPath = predictor.OutputPredictTraj;
        }
    }
}
