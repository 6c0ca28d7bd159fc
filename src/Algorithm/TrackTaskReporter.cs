/*
 * Turns tracking events into JSON messages. All six inputs feed one TrackStatusReporter. Its
 * message and progress outputs are each serialised by their own JsonTransformer and exposed as
 * strings.
 */
using Norvilin.Robobase.Component.Business.AirPortPrj.PathManager;
using Norvilin.Robobase.Component.Business.AirPortPrj.DataType;
using Norvilin.Robobase.Component.Algorithm.TrackPointManage;
using Norvilin.Robobase.Component.Communication.Json;

namespace Norvilin.Robobase.Component.Algorithm
{
    /// <summary>
    /// 跟踪任务报告
    /// </summary>
    public class TrackTaskReporter : GroupComponent
    {
        /// <summary>
        /// The types of the index, progress, stop and failure inputs match the corresponding
        /// LocalPathManager outputs.
        /// </summary>
        public InputPort<Stamp<int>> InputNextIndex;
        public InputPort<Stamp<double>> InputProgress;
        public InputPort<Stamp<Trigger>> InputStopTrigger;

        public InputPort<Stamp<Trigger>> InputTrackPointFindFailed;
        public InputPort<Stamp<Trigger>> InputIntersectFindFailed;
        public InputPort<Stamp<Trigger>> InputOffPathTrigger;

        /// <summary>
        /// Only JSON strings leave this group; the TrackingMessage and TrackingProgress objects
        /// stay inside it.
        /// </summary>
        public OutputPort<Stamp<string>> OutputJsonTrackMsg;
        public OutputPort<Stamp<string>> OutputJsonTrackProgress;

        public TrackTaskReporter()
        {
            var statusReporter = new TrackStatusReporter();
            var messagePack = new JsonTransformer<TrackingMessage>();
            var progressPack = new JsonTransformer<TrackingProgress>();

            Add(statusReporter);
            Add(messagePack);
            Add(progressPack);

            statusReporter.OutputTrackMessage.Connect(messagePack.Input);
            statusReporter.OutputTrackProgress.Connect(progressPack.Input);

            InputNextIndex = statusReporter.InputNextIndex;
            InputStopTrigger = statusReporter.InputStopTrigger;
            InputProgress = statusReporter.InputProgress;
            InputOffPathTrigger = statusReporter.InputOffPath;
            InputTrackPointFindFailed = statusReporter.InputTrackPointFindFailed;
            InputIntersectFindFailed = statusReporter.InputIntersectFindFailed;
            OutputJsonTrackMsg = messagePack.Output;
            OutputJsonTrackProgress = progressPack.Output;
        }
    }
}
