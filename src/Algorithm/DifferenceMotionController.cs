/*
 * Drives a differential robot along a local path with a lateral tracker and a speed controller
 * that run side by side, and merges their outputs on a fixed timer. The path, the track index, the
 * current pose and the track signal each enter through a passthrough that fans them out to both
 * controllers. The pose also reaches the transformer, and the signal also reaches the combiner.
 * The lateral tracker supplies a path radius and the speed controller a velocity, and the
 * combiner, ticked every 50 ms, turns them into a motion command. That command is predicted
 * forward and placed in the global frame using the current pose.
 */
using Norvilin.Robobase.Component.Algorithm.PathTracker;
using Norvilin.Robobase.Component.Algorithm.PathTracker.Horizonal;
using Norvilin.Robobase.Component.Algorithm.PathTracker.Vertical;
using Norvilin.Robobase.Component.Coordinate;
using Norvilin.Robobase.Component.Tools.Logical;
using Norvilin.Robobase.Component.Tools.TimeComponent;
using Norvilin.Robobase.Geometry;
using Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype;

namespace Norvilin.Robobase.Component.Algorithm
{
    public class DifferenceMotionController : GroupComponent
    {
        public InputPort<Stamp<Pose2D[]>> InputLocalPath;
        public InputPort<Stamp<RobotDifferenceParameters>> InputRobotParameters;
        public InputPort<Stamp<Pose2D>> InputCurPose;
        public InputPort<Stamp<int>> InputTrackIndex;
        public InputPort<Stamp<bool>> InputTrackSignal;

        public OutputPort<Stamp<Trigger>> OutputIntersectFindFailed; // 开始 跟踪 或 圆弧过长，未跟踪到（被卡住了)
        public OutputPort<Stamp<Pose2D[]>> OutputPredictPath;
        public OutputPort<Stamp<Pose2D[]>> OutputLocalPredictPath;
        public OutputPort<Stamp<RobotDifferenceMotion>> OutputRobotMotion;

        /// <summary>
        /// 差速小车运动控制组合
        /// 前端用PathTracker.Horizonal中的LightRayPathTracker 和 PathTracker.Vertical中的VerticalController 的并联来控制车前进
        /// 后端用PathTracker.DifferenceMotionCombiner 把两个控制组合起来结合
        /// </summary>
        public DifferenceMotionController()
        {
            // The timer drives the combiner's trigger input; with IntervalMs at 50 that is 1000 /
            // 50 = 20 ticks per second.
            TimerTrigger trigger = new TimerTrigger();
            LightRayPathTracker horizonalController = new LightRayPathTracker();
            VerticalController verticalController = new VerticalController();
            DifferenceMotionCombiner combiner = new DifferenceMotionCombiner();
            
            DifferenceTrajectoryPredictor predictor = new DifferenceTrajectoryPredictor();
            LocalToGlobalTransformer transformer = new LocalToGlobalTransformer();
            Passthrough<Pose2D[]> pathPassthrough = new Passthrough<Pose2D[]>();
            Passthrough<Pose2D> pathPassthrough1 = new Passthrough<Pose2D>();
            Passthrough<int> passthrough1 = new Passthrough<int>();
            Passthrough<bool> passthrough2 = new Passthrough<bool>();
            Add(trigger);
            Add(horizonalController);
            
            Add(verticalController);
            Add(combiner);
            
            Add(predictor);
            Add(transformer);
            Add(pathPassthrough);
            Add(pathPassthrough1);
            Add(passthrough1);
            Add(passthrough2);

            trigger.SetProperty("IntervalMs", 50);
            // The lateral tracker's circle radius and look-ahead distance come from tracker keys.
            horizonalController.SetProperty("CircleRadius", "{tracker.circleRadius}");
            horizonalController.SetProperty("LookAheadDistant", "{tracker.lookAheadDistance}");

            // The track length, the speed cap and the gain for the speed controller are keyed as
            // well.
            verticalController.SetProperty("TrackLength", "{tracker.trackLength}");
            verticalController.SetProperty("MaxSpeed", "{tracker.maxSpeed}");
            verticalController.SetProperty("KFactor", "{tracker.KFactor}");
            
            // TimeoutMs is a literal 2000 ms, which equals 2000 / 50 = 40 ticks of the timer
            // configured above.
            combiner.SetProperty("TimeoutMs", 2000);
            combiner.SetProperty("CircleKFactor","{tracker.circleKFactor}");
            
            // The prediction spans 3000 ms in 200 ms steps, which makes 15 intervals of the
            // combined motion.
            predictor.SetProperty("PredictTimeMs", 3000);
            predictor.SetProperty("PredictIntervalMs", 200);

            trigger.OutputTrigger.Connect(combiner.InputTrigger);
            // The path and the track index each come from a single passthrough, so both
            // controllers receive the same target.
            pathPassthrough.Output.Connect(horizonalController.InputTargetPath);
            pathPassthrough.Output.Connect(verticalController.InputTargetPath);
            passthrough1.Output.Connect(horizonalController.InputTrackIndex);
            passthrough1.Output.Connect(verticalController.InputTrackIndex);
            // The current pose fans out to both controllers and to the transformer, which uses it
            // as the base for the global predicted path.
            pathPassthrough1.Output.Connect(horizonalController.InputCurPos);
            pathPassthrough1.Output.Connect(verticalController.InputCurPose);
            pathPassthrough1.Output.Connect(transformer.InputBasePose);
            // Radius and velocity are joined only in the combiner, and its motion output is both
            // exported and fed to the predictor.
            horizonalController.OutputPathRadius.Connect(combiner.InputPathRadius);
            verticalController.OutputVelocity.Connect(combiner.InputVelocity);
            combiner.OutputTargetMotion.Connect(predictor.InputRobotMotion);
            predictor.OutputPredictTraj.Connect(transformer.InputTransPoses);
            // The track signal reaches both controllers and the combiner.
            passthrough2.Output.Connect(horizonalController.InputTrackSignal);
            passthrough2.Output.Connect(verticalController.InputTrackSignal);
            passthrough2.Output.Connect(combiner.InputTrackSignal);
            
            InputLocalPath = pathPassthrough.Input;
            // Robot parameters are wired to the combiner alone; neither controller receives them.
            InputRobotParameters = combiner.InputRobotParameters;
            InputTrackIndex = passthrough1.Input;
            InputCurPose = pathPassthrough1.Input;
            InputTrackSignal = passthrough2.Input;
            OutputRobotMotion = combiner.OutputTargetMotion;
            // The intersection-failure trigger is exported directly from the lateral tracker.
            OutputIntersectFindFailed = horizonalController.OutputIntersectFindFailed;
            OutputPredictPath = transformer.OutputTransPoses;
            OutputLocalPredictPath = predictor.OutputPredictTraj;
        }
    }
}
