/*
 * Merges four boolean lidar signals into one report. Each ExecuteAsync waits on all four inputs
 * and takes whichever becomes readable first. It copies that value into the matching flag of the
 * shared _report and writes the report out, while the other flags keep their last values.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase;

namespace Norvilin.Robobase.Component.Algorithm.LidarDetection
{
    [Serializable]
    public class LidarDetectionReporter : BaseComponent
    {
        /// <summary>
        /// Lives across runs, so every written report carries the latest known value of all four
        /// flags. It starts with every flag false, so IsNormal begins true.
        /// </summary>
        private LidarDetectReport _report = new LidarDetectReport();
        
        public InputPort<Stamp<bool>> InputFrontEmergencySignal = new InputPort<Stamp<bool>>();
        public InputPort<Stamp<bool>> InputFrontWarningSignal = new InputPort<Stamp<bool>>();
        public InputPort<Stamp<bool>> InputRearEmergencySignal = new InputPort<Stamp<bool>>();
        public InputPort<Stamp<bool>> InputRearWarningSignal = new InputPort<Stamp<bool>>();
        public OutputPort<Stamp<LidarDetectReport>> OutputReport = new OutputPort<Stamp<LidarDetectReport>>();

        public override async Task ExecuteAsync(CancellationToken token)
        {
            Task<bool> recFrontWarningTask = InputFrontWarningSignal.WaitToReadAsync(token);
            Task<bool> recFrontEmergencyTask = InputFrontEmergencySignal.WaitToReadAsync(token);
            Task<bool> recRearWarningTask = InputRearWarningSignal.WaitToReadAsync(token);
            Task<bool> recRearEmergencyTask = InputRearEmergencySignal.WaitToReadAsync(token);

            // Only the task that completed first is handled in a run. If several inputs are ready,
            // the rest are picked up by later runs, one per run.
            var obj = await Task.WhenAny(recFrontWarningTask, recFrontEmergencyTask, recRearWarningTask, recRearEmergencyTask);
            if (obj == recFrontWarningTask)
            {
                var frontWarningStamp = await InputFrontWarningSignal.ReadAsync(token);
                _report.IsFrontLidarWarning = frontWarningStamp.Data;
            }
            else if (obj == recFrontEmergencyTask)
            {
                var frontEmergencyStamp = await InputFrontEmergencySignal.ReadAsync(token);
                _report.IsFrontLidarEmergency = frontEmergencyStamp.Data;
            }
            else if (obj == recRearWarningTask)
            {
                var rearWarningStamp = await InputRearWarningSignal.ReadAsync(token);
                _report.IsRearLidarWarning = rearWarningStamp.Data;
            }
            else if (obj == recRearEmergencyTask)
            {
                var rearEmergencyStamp = await InputRearEmergencySignal.ReadAsync(token);
                _report.IsRearLidarEmergency = rearEmergencyStamp.Data;
            }
            
            // The one _report field is handed to StampFactory.Make after every single signal, even
            // when the value did not change.
            await OutputReport.WriteAsync(StampFactory.Make(_report), token);
        }
    }
}
