/*
 * Builds target pose lists through two branches that meet in one merger. Forward commands built
 * from a distance and the current pose, or a pair of Vector2 targets, become poses. These are
 * transformed from local to global and combined with an interpolation count before
 * TargetInterpolate expands them. A whole list of Vector2 targets is converted and transformed by
 * a second transformer with the same local offset and reaches the output without interpolation.
 */
using System.Numerics;
using Norvilin.Robobase.Component.Business.AirPortPrj.TargetInterface;
using Norvilin.Robobase.Component.Coordinate;
using Norvilin.Robobase.Component.Tools.Logical;
using Norvilin.Robobase.Geometry;

namespace Norvilin.Robobase.Component.Algorithm
{
    public class TargetGenerator : GroupComponent
    {
        public InputPort<Stamp<double>> InputForwardDistance;
        public InputPort<Stamp<int>> InputInterpolateNumber;
        public InputPort<Stamp<Pose2D>> InputCurPose;
        public InputPort<Stamp<Vector2[]>> InputTwoTargets;
        public InputPort<Stamp<Vector2[]>> InputWholeTargets;
        public OutputPort<Stamp<Pose2D[]>> OutputTargets;

        public TargetGenerator()
        {
            // ForwardCommander is the only child constructed with an argument, the shared TestKit
            // logger.
            var forwardCommand = new ForwardCommander(TestKit.Logger);
            var transformer = new FixLocalToGlobalTransformer();
            var transformer1 = new FixLocalToGlobalTransformer();
            var synthesizor = new Synthesizer<Pose2D[], int>();
            var interpolate = new TargetInterpolate();
            // mergeCount takes its count either from InputInterpolateNumber or from
            // forwardCommand's own interpolation count.
            var mergeCount = new Merger<int>();
            var mergeTarget = new Merger<Pose2D[]>();
            var mergeReverseTarget = new Merger<Pose2D[]>();
            var twoPointToPose2d = new TargetVector2ToPose2D();
            var targetVector = new TargetVector2ToPose2D();

            Add(forwardCommand);
            Add(transformer);
            Add(transformer1);
            Add(synthesizor);
            Add(interpolate);
            Add(mergeCount);
            Add(mergeTarget);
            Add(mergeReverseTarget);
            Add(twoPointToPose2d);
            Add(targetVector);

            forwardCommand.SetProperty("InterpolateNumber", "{target.interpolateNumber}");
            // Both transformers get the same local X, Y and theta settings, so the interpolated
            // branch and the whole-target branch are placed by the same offset.
            transformer.SetProperty("LocalX", "{target.localX}");
            transformer.SetProperty("LocalY", "{target.localY}");
            transformer.SetProperty("LocalTheta", "{target.localTheta}");
            transformer1.SetProperty("LocalX", "{target.localX}");
            transformer1.SetProperty("LocalY", "{target.localY}");
            transformer1.SetProperty("LocalTheta", "{target.localTheta}");

            forwardCommand.OutputInterpolationCount.Connect(mergeCount.Input2);
            forwardCommand.OutputPose2D.Connect(mergeTarget.Input1);
            mergeTarget.Output.Connect(transformer.InputPoses);
            transformer.OutputPoses.Connect(synthesizor.Input1);
            // Synthesizer<Pose2D[], int> combines the transformed poses from input 1 with the
            // count from input 2 into the single input of interpolate.
            mergeCount.Output.Connect(synthesizor.Input2);
            synthesizor.Output.Connect(interpolate.InputTwoTarget);
            interpolate.OutputTargets.Connect(mergeReverseTarget.Input1);
            // Whole targets enter mergeReverseTarget's second input, bypassing both the count and
            // the interpolator.
            transformer1.OutputPoses.Connect(mergeReverseTarget.Input2);
            twoPointToPose2d.OutputPose2DArray.Connect(mergeTarget.Input2);
            targetVector.OutputPose2DArray.Connect(transformer1.InputPoses);

            InputInterpolateNumber = mergeCount.Input1;
            InputForwardDistance = forwardCommand.InputDistance;
            InputCurPose = forwardCommand.InputCurPose2D;
            InputTwoTargets = twoPointToPose2d.InputVector2Array;
            InputWholeTargets = targetVector.InputVector2Array;
            OutputTargets = mergeReverseTarget.Output;
        }
    }
}
