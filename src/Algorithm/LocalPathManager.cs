/*
 * Assembles the local path pipeline. From the current pose, a target path and a track signal it
 * produces off-path, point-lookup failure and stop triggers, a progress value and an integer track
 * index. The constructor creates the children, sets their properties from settings, connects their
 * ports and then registers them with Add; the public ports are the children's own port objects.
 * Pose and path fan out through passthroughs, and found track points circle back through a merger
 * into the point finder. The index computed by TrackPointUpdater also drives StopPointChecker, so
 * stop detection follows tracking along the path.
 */
using System.ComponentModel;
using Norvilin.Robobase.Component.Algorithm.TrackPointManage;
using Norvilin.Robobase.Component.Tools.Logical;
using Norvilin.Robobase.Geometry;
using System.Numerics;
using Norvilin.Robobase.Component.Tools.TimeComponent;

namespace Norvilin.Robobase.Component.Algorithm
{
    /// <summary>
    /// 局部路径管理组件
    /// </summary>
    public class LocalPathManager: GroupComponent
    {
        public InputPort<Stamp<Pose2D>> InputCurPose;
        public InputPort<Stamp<Pose2D[]>> InputLocalPath;
        public InputPort<Stamp<bool>> InputTrackSignal;
        public OutputPort<Stamp<Trigger>> OutputOffPath;
        public OutputPort<Stamp<Trigger>> OutputPointFindFailed;
        public OutputPort<Stamp<Trigger>> OutputStopTrigger;
        public OutputPort<Stamp<double>> OutputProgress;
        public OutputPort<Stamp<int>> OutputTrackIndex;

        public LocalPathManager()
        {

            var onPathChecker = new OnPathChecker();
            var pointFinder = new TrackPointFinder();
            var indexFinder = new TrackPointUpdater();
            var intersectPointFinder = new LightRayValidator();

            var stopPointChecker = new StopPointChecker();
            var mergeCurPath = new Merger<(int, Pose2D[])>();

            var speedLimiter = new SpeedLimiter<double>();

            // The three passthroughs give each external input a single port object that can be
            // connected to several children at once.
            var passthrough1 = new Passthrough<Pose2D[]>();
            var passthrough2 = new Passthrough<Pose2D>();
            var passthrough3 = new Passthrough<bool>();

            onPathChecker.SetProperty("OnPathDistance", "{tracker.circleRadius}");
            pointFinder.SetProperty("MaximumDistance", "{tracker.circleRadius}");
            intersectPointFinder.SetProperty("CircleRadius", "{tracker.circleRadius}");
            intersectPointFinder.SetProperty("AheadDistance", "{tracker.lookAheadDistance}");
            // Stop bias, stop standard deviation and observation time come from track settings and
            // apply only to stopPointChecker.
            stopPointChecker.SetProperty("StopBias", "{track.stopBias}");
            stopPointChecker.SetProperty("StopStd", "{track.stopStd}");
            stopPointChecker.SetProperty("ObserveTimeMs", "{track.observeTimeMs}");
            speedLimiter.SetProperty("OutputIntervalMs", 1000);
            indexFinder.SetProperty("WindowSize", "{track.windowSize}");

            passthrough1.Output.Connect(onPathChecker.InputTargetPath);
            // stopPointChecker receives the raw target path directly, not the checker's local path
            // that feeds the point finder.
            passthrough1.Output.Connect(stopPointChecker.InputTargetPath);
            passthrough3.Output.Connect(stopPointChecker.InputTrackSignal);
            passthrough3.Output.Connect(indexFinder.InputTrackSignal);

            // The checker's local path and the validator's next search path share this merger,
            // which is the point finder's only path input.
            onPathChecker.OutputLocalPath.Connect(mergeCurPath.Input1);
            mergeCurPath.Output.Connect(pointFinder.InputLocalPath);

            pointFinder.OutputTrackResult.Connect(intersectPointFinder.InputTrackResult);

            intersectPointFinder.OutputNextSearchPath.Connect(mergeCurPath.Input2);
            intersectPointFinder.OutputTrackResult.Connect(indexFinder.InputTrackResult);

            indexFinder.OutputProgress.Connect(speedLimiter.Input);
            // The same index stream goes both to stopPointChecker and out through
            // OutputTrackIndex, so external consumers and the stop check see identical indices.
            indexFinder.OutputTrackIndex.Connect(stopPointChecker.InputTrackIndex);

            passthrough2.Output.Connect(onPathChecker.InputCurPose);
            passthrough2.Output.Connect(stopPointChecker.InputCurPose);
            passthrough2.Output.Connect(pointFinder.InputCurPose);
            passthrough2.Output.Connect(intersectPointFinder.InputCurPose);
            // Five children receive the same pose stream; the merger and the speed limiter take
            // none.
            passthrough2.Output.Connect(indexFinder.InputCurPose);

            InputCurPose = passthrough2.Input;
            InputLocalPath = passthrough1.Input;
            InputTrackSignal = passthrough3.Input;
            OutputOffPath = onPathChecker.OutputOffPathTrigger;
            OutputPointFindFailed = pointFinder.OutputTrackPointFindFailed;
            OutputProgress = speedLimiter.Output;
            // Progress leaves through the speed limiter, while the index leaves straight from
            // indexFinder with no interval applied.
            OutputTrackIndex = indexFinder.OutputTrackIndex;
            OutputStopTrigger = stopPointChecker.OutputStopTrigger;

            Add(onPathChecker);
            Add(stopPointChecker);
            Add(pointFinder);
            Add(indexFinder);
            Add(intersectPointFinder);
            Add(mergeCurPath);
            Add(passthrough2);
            Add(passthrough1);
            Add(passthrough3);
            Add(speedLimiter);


        }
    }
}
