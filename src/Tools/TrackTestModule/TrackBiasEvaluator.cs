/*
 * Measures how far a tracked pose strays from a target path. A path input starts a fresh
 * TrackBiasStatistic and Frenet frame. Each pose input is stored, converted to Frenet coordinates
 * and answered with the absolute Y offset of the Frenet pose. A finish trigger emits the collected
 * statistic and clears both, so later poses are ignored until the next path arrives. Each
 * ExecuteAsync call consumes one item from whichever port is ready first.
 */
using Norvilin.Robobase.Component.Coordinate.Frenet;
using Norvilin.Robobase.Geometry;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Driver.ChassisComponent;
using System.Linq;

namespace Norvilin.Robobase.Component.Tools.TrackTestModule
{
    [Serializable]
    public class TrackBiasEvaluator:BaseComponent
    {
        private TrackBiasStatistic _statistics;
        private FrenetBase _frenetBase;
        public InputPort<Stamp<Pose2D[]>> InputTargetPath = new InputPort<Stamp<Pose2D[]>>();
        public InputPort<Stamp<Pose2D>> InputCurrentPose = new InputPort<Stamp<Pose2D>>();
        public InputPort<Stamp<Trigger>> InputFinishTrigger = new InputPort<Stamp<Trigger>>();
        
        public OutputPort<Stamp<double>> OutputBias = new OutputPort<Stamp<double>>();
        public OutputPort<Stamp<TrackBiasStatistic>> OutputStatisticResult =
            new OutputPort<Stamp<TrackBiasStatistic>>();
        public override async Task ExecuteAsync(CancellationToken token)
        {
            var recTargetTask = InputTargetPath.WaitToReadAsync(token);
            var recCurrentTask = InputCurrentPose.WaitToReadAsync(token);
            var recFinishTask = InputFinishTrigger.WaitToReadAsync(token);

            var task =await Task.WhenAny(recTargetTask, recCurrentTask,recFinishTask);
            if (task == recTargetTask)
            {
                var targetPathStamp = await InputTargetPath.ReadAsync(token);
                // A new path replaces any unfinished statistic without emitting it.
                _statistics = new TrackBiasStatistic(targetPathStamp.Data);
                _frenetBase = new FrenetBase(targetPathStamp.Data);
            }
            else if(task == recCurrentTask)
            {
                var currentPoseStamp = await InputCurrentPose.ReadAsync(token);
                // Poses that arrive before any path, or after a finish, are consumed and dropped.
                if(_statistics == null || _frenetBase == null)
                    return;
                var currentPose = currentPoseStamp.Data;
                // The pose is recorded before conversion, so CurrentPose can hold more entries
                // than FrenetPose when CartesianToFrenet fails. The bias figures use only the
                // converted poses.
                _statistics.AddCurPose(currentPose);

                if (_frenetBase.CartesianToFrenet(currentPose, out var posFrenet) == false)
                    return;
                
                _statistics.AddFrenetPose(posFrenet);
                
                var bias = Math.Abs(posFrenet.Position.Y);
                
                await OutputBias.WriteAsync(StampFactory.Make<double>(bias),token);
                
            }
            else if (task == recFinishTask)
            {
                var _ = await InputFinishTrigger.ReadAsync(token);
                if(_statistics == null || _frenetBase == null)
                    return;
                // The emitted object is the live instance. Clearing the fields below drops this
                // component's reference, and the next path builds a new one, so the sent statistic
                // is not added to afterwards.
                await OutputStatisticResult.WriteAsync(StampFactory.Make(_statistics),token);
                _statistics = null;
                _frenetBase = null;
            }
        }
        
    }

    /// <summary>
    /// Collects the target path, the raw poses and their Frenet forms for one run. The bias
    /// properties are recomputed from FrenetPose on every read.
    /// </summary>
    public class TrackBiasStatistic
    {

        public double AverageBias
        {
            // Bias is the absolute Frenet Y of each converted pose, and an empty list gives 0
            // rather than the exception Average would throw. Example: Y values 0.1, -0.3 and 0.2
            // give an average of 0.2, a max of 0.3 and a min of 0.1.
            get => FrenetPose.Count == 0 ? 0 : FrenetPose.Select((pose, index) => Math.Abs(FrenetPose[index].Position.Y)).Average();
        }
        public double MaxBias
        {
            get => FrenetPose.Count == 0 ? 0 : FrenetPose.Select((pose, index) => Math.Abs(FrenetPose[index].Position.Y)).Max();
        }
        public double MinBias
        {
            get=>FrenetPose.Count == 0 ? 0 : FrenetPose.Select((pose, index) => Math.Abs(FrenetPose[index].Position.Y)).Min();
        }
        
        public List<Pose2D> TargetPath { get;}
        
        public List<Pose2D> CurrentPose { get;}
        
        public List<Pose2D> FrenetPose { get; }

        public TrackBiasStatistic(IEnumerable<Pose2D> targetPath)
        {
            TargetPath = targetPath.ToList();
            CurrentPose = new List<Pose2D>();
            FrenetPose = new List<Pose2D>();
        }

        public void AddCurPose(Pose2D curPose)
        {
            CurrentPose.Add(curPose);
        }
        public void AddFrenetPose(Pose2D frenetPose)
        {
            FrenetPose.Add(frenetPose);
        }


        public override string ToString()
        {
            return "Track Bias Statistic:\n" +
                   $"Target Path Points: {TargetPath.Count}\n" +
                   $"Current Path Points: {CurrentPose.Count}\n" +
                   $"Average Bias: {AverageBias}\n" +
                   $"Max Bias: {MaxBias}\n" +
                   $"Min Bias: {MinBias}";

        }
    }
}
