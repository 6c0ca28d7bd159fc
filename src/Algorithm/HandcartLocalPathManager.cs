/*
 * Builds a fixed pipeline that turns a current pose, a local path and a track signal into an
 * off-path trigger, a point-lookup failure trigger, a progress value and a track index. The
 * constructor creates the child components, sets their properties from settings, wires their ports
 * and registers them. The group's public ports are the children's own port objects, not copies.
 * The pose reaches every stage through one passthrough and the path enters through the on-path
 * checker. Found track points loop back through a merger, so the finder can search again on a path
 * produced further downstream.
 */
using Norvilin.Robobase.Component.Algorithm.TrackPointManage;
using Norvilin.Robobase.Component.Tools.Logical;
using Norvilin.Robobase.Geometry;
using System.Numerics;
using Norvilin.Robobase.Component.Tools.TimeComponent;

namespace Norvilin.Robobase.Component.Algorithm
{
    [System.Serializable]
    public class HandcartLocalPathManager : GroupComponent
    {
        public InputPort<Stamp<Pose2D>> InputCurPose;
        /// <summary>
        /// Goes only to onPathChecker; the point finder sees the path only after it has passed
        /// through the checker and the merger.
        /// </summary>
        public InputPort<Stamp<Pose2D[]>> InputLocalPath;
        public InputPort<Stamp<bool>> InputTrackSignal;
        public OutputPort<Stamp<Trigger>> OutputOffPath;
        public OutputPort<Stamp<Trigger>> OutputPointFindFailed;
        public OutputPort<Stamp<double>> OutputProgress;
        /// <summary>
        /// Typed double here because it is bound directly to TrackPointUpdaterNew's index output.
        /// </summary>
        public OutputPort<Stamp<double>> OutputTrackIndex;

        public HandcartLocalPathManager()
        {

            var onPathChecker = new OnPathChecker();
            var pointFinder = new TrackPointFinder();
            var indexUpdater = new TrackPointUpdaterNew();
            var intersectPointFinder = new LightRayValidator();

            var mergeCurPath = new Merger<(int, Pose2D[])>();

            var speedLimiter = new SpeedLimiter<double>();

            var passthrough1 = new Passthrough<Pose2D[]>();
            var passthrough2 = new Passthrough<Pose2D>();
            var passthrough3 = new Passthrough<bool>();

            // One circle-radius setting sizes the on-path distance, the finder's maximum distance
            // and the validator's circle, so changing it moves all three together.
            onPathChecker.SetProperty("OnPathDistance", "{tracker.circleRadius}");
            pointFinder.SetProperty("MaximumDistance", "{tracker.circleRadius}");
            intersectPointFinder.SetProperty("CircleRadius", "{tracker.circleRadius}");
            intersectPointFinder.SetProperty("AheadDistance", "{tracker.lookAheadDistance}");
            // Progress is not exposed directly: it passes through speedLimiter, configured with a
            // 1000 ms output interval, before it reaches OutputProgress.
            speedLimiter.SetProperty("OutputIntervalMs", 1000);
            indexUpdater.SetProperty("WindowSize", "{track.windowSize}");

            passthrough1.Output.Connect(onPathChecker.InputTargetPath);
            passthrough3.Output.Connect(indexUpdater.InputTrackSignal);

            onPathChecker.OutputLocalPath.Connect(mergeCurPath.Input1);
            mergeCurPath.Output.Connect(pointFinder.InputLocalPath);

            pointFinder.OutputTrackResult.Connect(intersectPointFinder.InputTrackResult);

            // Closes a cycle: the validator's next search path re-enters the merger beside the
            // checker's path, and both feed the same finder input.
            intersectPointFinder.OutputNextSearchPath.Connect(mergeCurPath.Input2);
            intersectPointFinder.OutputTrackResult.Connect(indexUpdater.InputTrackResult);

            indexUpdater.OutputProgress.Connect(speedLimiter.Input);

            // One exposed pose port fans out to four consumers through passthrough2; aliasing
            // InputCurPose to a single child's input would reach only that child.
            passthrough2.Output.Connect(onPathChecker.InputCurPose);
            passthrough2.Output.Connect(pointFinder.InputCurPose);
            passthrough2.Output.Connect(intersectPointFinder.InputCurPose);
            passthrough2.Output.Connect(indexUpdater.InputCurPose);

            InputCurPose = passthrough2.Input;
            InputLocalPath = passthrough1.Input;
            InputTrackSignal = passthrough3.Input;
            OutputOffPath = onPathChecker.OutputOffPathTrigger;
            OutputPointFindFailed = pointFinder.OutputTrackPointFindFailed;
            OutputProgress = speedLimiter.Output;
            OutputTrackIndex = indexUpdater.OutputTrackIndex;

            Add(onPathChecker);
            Add(pointFinder);
            Add(indexUpdater);
            Add(intersectPointFinder);
            Add(mergeCurPath);
            Add(passthrough2);
            Add(passthrough1);
            Add(passthrough3);
            Add(speedLimiter);


        }
    }
}
