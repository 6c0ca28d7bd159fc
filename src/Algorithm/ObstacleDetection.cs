/*
 * Watches front and rear lidar scans and routes robot motion commands through a guard together
 * with the detection signals. Each scan goes to its own DistanceDetection with separate warning
 * and emergency distances. Each detector's two signals fan out to both MotionGuard and
 * LidarDetectionReporter. Ackerman and differential motion commands pass through MotionGuard,
 * which also produces the exposed emergency signal. The reporter's report is exposed both as an
 * object and as JSON.
 */
using Norvilin.Robobase.Component.Algorithm.LidarDetection;
using Norvilin.Robobase.Component.Communication.Json;
using Norvilin.Robobase.Component.Coordinate.DataType;
using Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype;
using Norvilin.Robobase.Geometry;

namespace Norvilin.Robobase.Component.Algorithm
{
    /// <summary>
    /// 障碍检测（激光雷达）
    /// </summary>
    public class ObstacleDetection : GroupComponent
    {
        public InputPort<Stamp<PolarPoint[]>> InputFrontLidarPolar;
        public InputPort<Stamp<PolarPoint[]>> InputRearLidarPolar;
        
        public InputPort<Stamp<RobotAckermanMotion>> InputAckermanMotion;
        public InputPort<Stamp<RobotDifferenceMotion>> InputDifferenceMotion;

        public OutputPort<Stamp<bool>> OutputEmergencySignal;
        public OutputPort<Stamp<string>> OutputJsonReport;
        public OutputPort<Stamp<LidarDetectReport>> OutputLidarReport;
        public OutputPort<Stamp<RobotAckermanMotion>> OutputAckermanMotion;
        public OutputPort<Stamp<RobotDifferenceMotion>> OutputDifferenceMotion;

        public ObstacleDetection()
        {
            // Two instances of the same detector class, told apart only by the front or rear
            // distance settings given below.
            var frontDetection = new DistanceDetection();
            var rearDetection = new DistanceDetection();
            var detectionReporter = new LidarDetectionReporter();
            var motionGuard = new MotionGuard();
            var jsonReport = new JsonTransformer<LidarDetectReport>();

            frontDetection.SetProperty("WarningDistance", "{lidar.front.warning}");
            frontDetection.SetProperty("EmergencyDistance", "{lidar.front.emergency}");

            rearDetection.SetProperty("WarningDistance", "{lidar.rear.warning}");
            rearDetection.SetProperty("EmergencyDistance", "{lidar.rear.emergency}");

            // Each signal is connected to two consumers, so the guard and the reporter see the
            // same warning and emergency events.
            frontDetection.OutputWarningSignal.Connect(motionGuard.InputFrontWarningSignal);
            frontDetection.OutputWarningSignal.Connect(detectionReporter.InputFrontWarningSignal);

            frontDetection.OutputEmergencySignal.Connect(motionGuard.InputFrontEmergencySignal);
            frontDetection.OutputEmergencySignal.Connect(detectionReporter.InputFrontEmergencySignal);


            rearDetection.OutputWarningSignal.Connect(motionGuard.InputRearWarningSignal);
            rearDetection.OutputWarningSignal.Connect(detectionReporter.InputRearWarningSignal);

            rearDetection.OutputEmergencySignal.Connect(motionGuard.InputRearEmergencySignal);
            rearDetection.OutputEmergencySignal.Connect(detectionReporter.InputRearEmergencySignal);

            detectionReporter.OutputReport.Connect(jsonReport.Input);

            // Motion commands of either drive type enter and leave through motionGuard; the group
            // offers no route for them that skips the guard.
            InputAckermanMotion = motionGuard.InputAckermanMotion;
            InputDifferenceMotion = motionGuard.InputDifferenceMotion;
            InputFrontLidarPolar = frontDetection.InputPolarData;
            InputRearLidarPolar = rearDetection.InputPolarData;
            OutputAckermanMotion = motionGuard.OutputAckermanMotion;
            OutputDifferenceMotion = motionGuard.OutputDifferenceMotion;
            // The exposed emergency signal comes from motionGuard, not directly from either
            // detector.
            OutputEmergencySignal = motionGuard.OutputEmergencySignal;
            OutputJsonReport = jsonReport.Output;
            // This port is both connected to the JSON transformer and exposed, so every report
            // reaches both OutputLidarReport and OutputJsonReport.
            OutputLidarReport = detectionReporter.OutputReport;

            Add(frontDetection);
            Add(rearDetection);
            Add(detectionReporter);
            Add(motionGuard);
            Add(jsonReport);
        }
    }
}
