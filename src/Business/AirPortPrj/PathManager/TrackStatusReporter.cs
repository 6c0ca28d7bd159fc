/*
 * Merges six input streams into one tracking status. Each ExecuteAsync call waits on every input
 * port, serves one port that is ready, and returns. A progress value goes straight out as a
 * TrackingProgress. Every other event updates the shared _trackMsg and then publishes it. A new
 * next index starts a fresh segment by clearing the errors and the stop index, so an error flag
 * stays set until the next index arrives.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Business.AirPortPrj.DataType;

namespace Norvilin.Robobase.Component.Business.AirPortPrj.PathManager
{
    [Serializable]
    public class TrackStatusReporter : BaseComponent
    {
        #region Port

        public InputPort<Stamp<Trigger>> InputIntersectFindFailed = new InputPort<Stamp<Trigger>>();
        public InputPort<Stamp<int>> InputNextIndex = new InputPort<Stamp<int>>();
        public InputPort<Stamp<Trigger>> InputOffPath = new InputPort<Stamp<Trigger>>();
        public InputPort<Stamp<double>> InputProgress = new InputPort<Stamp<double>>();
        public InputPort<Stamp<Trigger>> InputStopTrigger = new InputPort<Stamp<Trigger>>();
        public InputPort<Stamp<Trigger>> InputTrackPointFindFailed = new InputPort<Stamp<Trigger>>();

        public OutputPort<Stamp<TrackingMessage>> OutputTrackMessage = new OutputPort<Stamp<TrackingMessage>>();
        public OutputPort<Stamp<TrackingProgress>> OutputTrackProgress = new OutputPort<Stamp<TrackingProgress>>();

        #endregion Port

        /// <summary>
        /// Kept across calls, so flags and indices build up from one event to the next.
        /// </summary>
        private TrackingMessage _trackMsg = new TrackingMessage();

        /// <summary>
        /// The last next index received, used when a stop trigger arrives. It is 0 until any index
        /// arrives.
        /// </summary>
        private int _nextPointIndex;

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var readProgressTask = InputProgress.WaitToReadAsync(token);
            var readNextPointIndexTask = InputNextIndex.WaitToReadAsync(token);
            var readStopTriggerTask = InputStopTrigger.WaitToReadAsync(token);
            var readTrackPointFindFailedTask = InputTrackPointFindFailed.WaitToReadAsync(token);
            var readIntersectFindFailedTask = InputIntersectFindFailed.WaitToReadAsync(token);
            var readOffPathTask = InputOffPath.WaitToReadAsync(token);
            var all = new Task[] { readProgressTask, readNextPointIndexTask, readStopTriggerTask, readTrackPointFindFailedTask, readIntersectFindFailedTask, readOffPathTask };
            // When several ports are ready, the order of this array can decide which one WhenAny
            // reports for this call.
            all.Shuffle();
            var completed = await Task.WhenAny(all);
            if (completed == readProgressTask)
            {
                // The wait only signals that data is ready, so the value is then read from the
                // same port.
                var progress = await InputProgress.ReadAsync(token);
                await OutputTrackProgress.WriteAsync(StampFactory.Make(new TrackingProgress(progress.Data)), token);
                // Returns early so that a progress update does not publish the track message
                // again.
                return;
            }
            if (completed == readNextPointIndexTask)
            {
                var nextPointIndex = await InputNextIndex.ReadAsync(token);
                _trackMsg.NextPointIndex = nextPointIndex.Data;
                // For example, after an off-path error, next index 5 leaves Next=5, Stop=0 and no
                // error flags.
                _trackMsg.ResetError();
                _trackMsg.StopPointIndex = 0;
                _nextPointIndex = nextPointIndex.Data;
            }
            else if (completed == readStopTriggerTask)
            {
                await InputStopTrigger.ReadAsync(token);
                // The stop point is the latest next index, so next index 5 followed by a stop
                // gives StopPointIndex 5.
                _trackMsg.StopPointIndex = _nextPointIndex;
            }
            else if (completed == readTrackPointFindFailedTask)
            {
                await InputTrackPointFindFailed.ReadAsync(token);
                // Flags are only set here, never cleared; only a new next index clears them.
                _trackMsg.IsTrackPointFindFailed = true;
            }
            else if (completed == readIntersectFindFailedTask)
            {
                await InputIntersectFindFailed.ReadAsync(token);
                _trackMsg.IsIntersectFindFailed = true;
            }
            else if (completed == readOffPathTask)
            {
                await InputOffPath.ReadAsync(token);
                _trackMsg.IsOffPath = true;
            }

            // Published after every event other than progress, even when the state has not
            // changed.
            await OutputTrackMessage.WriteAsync(StampFactory.Make(_trackMsg), token);
        }
    }
}
