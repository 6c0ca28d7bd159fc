/*
 * Builds a composite path-planning block: it creates the child components, adds them to the group,
 * binds three of their settings to configuration keys, and wires their ports together. Target
 * poses fan out to an interpolator that produces a global path and to a back-to-origin creator.
 * The global path is merged with externally supplied key points and handed to the distributor.
 * Local paths from side-avoidance and back-to-origin are merged into the distributor's local-path
 * input. The current pose feeds both local-path creators, and the finish trigger resets the
 * distributor and the back-to-origin creator and turns the track signal off.
 */
using System.Numerics;
using MathNet.Numerics.LinearAlgebra.Double;
using Norvilin.Robobase.Component;
using Norvilin.Robobase.Component.Algorithm.PathRecordAndLoad.DataType;
using Norvilin.Robobase.Component.Business.AirPortPrj.PathManager;
using Norvilin.Robobase.Component.Tools.Logical;
using Norvilin.Robobase.Geometry;

namespace Norvilin.Robobase.Component.Business.AirPortPrj {
    public class AirportPrjPathManager : GroupComponent {
        public AirportPrjPathManager() {
            var pathInterpolator = new LinearPathInterpolator();
            var sideAvoidCreator = new SideAvoidPathCreator();
            var backToOriginCreator = new BackToOriginCreator();
            var distributor = new GlobalPathDistributor();
            // Three-slot merger for key-point sets: slot 0 receives the interpolated global path
            // and slot 1 is exposed as InputPathKey.
            var keyPointsMerger = new MergerN<PathKeyPoints>(3);
            var localPathMerger = new Merger<Pose2D[]>();
            var keyPointPassthrough = new Passthrough<Pose2D[]>();
            var curPosePassthrough = new Passthrough<Pose2D>();
            var finishTriggerPassthrough = new Passthrough<Trigger>();
            var trackSignalTranslator = new BoolTranslator<Pose2D[], Trigger>();

            Add(pathInterpolator);
            Add(sideAvoidCreator);
            Add(backToOriginCreator);
            Add(distributor);
            Add(keyPointsMerger);
            Add(localPathMerger);
            Add(keyPointPassthrough);
            Add(curPosePassthrough);
            Add(finishTriggerPassthrough);
            Add(trackSignalTranslator);

            // Values are brace-wrapped key strings rather than numbers, so the interval and radii
            // come from whatever these keys resolve to.
            pathInterpolator.SetProperty("IntervalDistance", "{path.intervalDistance}");
            sideAvoidCreator.SetProperty("Radius", "{path.avoidRadius}");
            backToOriginCreator.SetProperty("Radius", "{path.backRadius}");

            // One output feeds two inputs, so each set of target poses reaches both the
            // interpolator and the back-to-origin creator.
            keyPointPassthrough.Output.Connect(pathInterpolator.InputKeyPoints);
            keyPointPassthrough.Output.Connect(backToOriginCreator.InputTargets);

            pathInterpolator.OutputGlobalPath.Connect(keyPointsMerger.InputN[0]);
            sideAvoidCreator.OutputLocalPath.Connect(localPathMerger.Input1);
            backToOriginCreator.OutputLocalPath.Connect(localPathMerger.Input2);

            localPathMerger.Output.Connect(distributor.InputLocalPath);
            keyPointsMerger.Output.Connect(distributor.InputGlobalPath);

            // Each local path the distributor emits also reaches the translator's true input,
            // turning the track signal on; the finish trigger later drives its false input.
            distributor.OutputLocalPath.Connect(trackSignalTranslator.InputTrue);

            curPosePassthrough.Output.Connect(sideAvoidCreator.InputCurPose);
            curPosePassthrough.Output.Connect(backToOriginCreator.InputCurPose);

            finishTriggerPassthrough.Output.Connect(distributor.InputResetTrigger);
            finishTriggerPassthrough.Output.Connect(backToOriginCreator.InputResetTrigger);
            finishTriggerPassthrough.Output.Connect(trackSignalTranslator.InputFalse);

            // The public group ports are null until these assignments run, so any outside wiring
            // has to happen after the constructor returns.
            InputTargetPoses = keyPointPassthrough.Input;
            InputAvoidDistance = sideAvoidCreator.InputSideDistance;
            InputBackToOriginTrigger = backToOriginCreator.InputBackTrigger;
            InputFinishTrigger = finishTriggerPassthrough.Input;
            InputContinueSignal = distributor.InputContinueTrigger;
            InputCurPose = curPosePassthrough.Input;
            // Key points arriving here are merged with the interpolated global path before they
            // reach the distributor.
            InputPathKey = keyPointsMerger.InputN[1];

            OutputLocalPath = distributor.OutputLocalPath;
            OutputNextIndex = distributor.OutputNextKeyPointIndex;
            OutputTrackSignal = trackSignalTranslator.OutputBoolean;
        }


        #region GroupIO

        public InputPort<Stamp<Pose2D[]>> InputTargetPoses;
        public InputPort<Stamp<double>> InputAvoidDistance;
        public InputPort<Stamp<Trigger>> InputBackToOriginTrigger;
        public InputPort<Stamp<Trigger>> InputFinishTrigger;
        public InputPort<Stamp<Trigger>> InputContinueSignal;
        public InputPort<Stamp<Pose2D>> InputCurPose;
        public InputPort<Stamp<PathKeyPoints>> InputPathKey;

        public OutputPort<Stamp<Pose2D[]>> OutputLocalPath;
        public OutputPort<Stamp<int>> OutputNextIndex;
        public OutputPort<Stamp<bool>> OutputTrackSignal;
        #endregion
    }
}
