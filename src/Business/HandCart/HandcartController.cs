/*
 * Tracks one handcart path session and reports its state. Each ExecuteAsync run waits on all seven
 * inputs and handles only the one WhenAny returns first. It updates the single shared
 * HandcartTrackMessage and then publishes that message. A path name resets the message and emits a
 * true tracking signal. Arrival, finish, off-path and search-failure triggers set their flags and
 * emit false through StopTrackingAsync. Progress only updates its value.
 */
using Norvilin.Robobase.Component.Algorithm.PathRecordAndLoad.DataType;
using Norvilin.Robobase.Geometry;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Norvilin.Robobase.Component.Business.HandCart
{
    [Serializable]
    public class HandcartController : BaseComponent
    {
        #region InputPort

        public InputPort<Stamp<String>> InputPathName = new InputPort<Stamp<String>>();                      //输入路径名称
        public InputPort<Stamp<Trigger>> InputArrivalTrigger = new InputPort<Stamp<Trigger>>();              //输入到达终点触发器
        public InputPort<Stamp<Trigger>> InputFinishTrigger = new InputPort<Stamp<Trigger>>();               //输入完成触发器
        public InputPort<Stamp<Trigger>> InputOffPathTrigger = new InputPort<Stamp<Trigger>>();              //输入脱轨触发器
        public InputPort<Stamp<Trigger>> InputTrackPointFindFailed = new InputPort<Stamp<Trigger>>();        //输入跟踪点搜索失败
        public InputPort<Stamp<Trigger>> InputIntersectFindFailed = new InputPort<Stamp<Trigger>>();         //输入相交点搜索失败
        public InputPort<Stamp<Double>> InputProgress = new InputPort<Stamp<Double>>();                       //输入进度
        #endregion

        #region OutputPort

        public OutputPort<Stamp<HandcartTrackMessage>> OutputTrackMessage = new OutputPort<Stamp<HandcartTrackMessage>>();//输出载具跟踪消息
        public OutputPort<Stamp<Boolean>> OutputTrackSignal = new OutputPort<Stamp<Boolean>>();                   //输出跟踪信号
        #endregion

        #region Property

        /// <summary>
        /// Kept across runs, and mutated in place rather than replaced. Before the first path name
        /// arrives, PathName is null and IsTracking is false.
        /// </summary>
        private HandcartTrackMessage _handcartTrack = new HandcartTrackMessage();
        #endregion

        public override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            // WaitToReadAsync only waits for data. The item stays queued until the matching
            // ReadAsync in the chosen branch consumes it.
            var recPathName = InputPathName.WaitToReadAsync(cancellationToken);
            var recArrivalTrigger = InputArrivalTrigger.WaitToReadAsync(cancellationToken);
            var recFinishTrigger = InputFinishTrigger.WaitToReadAsync(cancellationToken);
            var recOffPathTrigger = InputOffPathTrigger.WaitToReadAsync(cancellationToken);
            var recTrackPointFindFailed = InputTrackPointFindFailed.WaitToReadAsync(cancellationToken);
            var recIntersectFindFailed = InputIntersectFindFailed.WaitToReadAsync(cancellationToken);
            var recProgress = InputProgress.WaitToReadAsync(cancellationToken);

            // If several inputs are ready at once, only the task WhenAny returns is handled. The
            // others keep their queued items for a later run, where fresh wait tasks are created.
            var task = await Task.WhenAny(recPathName, recArrivalTrigger, recFinishTrigger, recOffPathTrigger,
                                recTrackPointFindFailed, recIntersectFindFailed, recProgress);

            if (task == recPathName)
            {
                var pathName = await InputPathName.ReadAsync(cancellationToken);
                // Reset clears every flag, sets Progress to 0 and sets IsTracking to true, so
                // stale errors from the previous path disappear.
                _handcartTrack.Reset(pathName.Data);

                await OutputTrackSignal.WriteAsync(StampFactory.Make(true), cancellationToken);
            }
            else if (task == recProgress)
            {
                var progress = await InputProgress.ReadAsync(cancellationToken);
                // Progress changes nothing else, but the message is still published below for
                // every progress value.
                _handcartTrack.Progress = progress.Data;
            }
            else if (task == recArrivalTrigger)
            {
                await InputArrivalTrigger.ReadAsync(cancellationToken);
                // The flag is set before stopping, so the published message shows IsArrival true
                // together with IsTracking false.
                _handcartTrack.IsArrival = true;
                await StopTrackingAsync(cancellationToken);
            }
            else if (task == recFinishTrigger)
            {
                // Finish sets no flag of its own. Only IsTracking becomes false, which separates a
                // finish from an arrival in the message.
                await InputFinishTrigger.ReadAsync(cancellationToken);
                await StopTrackingAsync(cancellationToken);
            }
            else if (task == recOffPathTrigger)
            {
                await InputOffPathTrigger.ReadAsync(cancellationToken);
                // Setting this flag makes IsError true and adds its text to ErrorInfo in the
                // published message.
                _handcartTrack.IsOffPath = true;
                await StopTrackingAsync(cancellationToken);
            }
            else if (task == recIntersectFindFailed)
            {
                await InputIntersectFindFailed.ReadAsync(cancellationToken);
                _handcartTrack.IsIntersectFindFailed = true;
                await StopTrackingAsync(cancellationToken);
            }
            else if (task == recTrackPointFindFailed)
            {
                await InputTrackPointFindFailed.ReadAsync(cancellationToken);
                _handcartTrack.IsTrackPointFindFailed = true;
                await StopTrackingAsync(cancellationToken);
            }
            // Runs after whichever branch was taken. Each run therefore publishes exactly one
            // message.
            await OutputTrackMessage.WriteAsync(StampFactory.Make(_handcartTrack), cancellationToken);
        }

        /// <summary>
        /// 发送停止跟踪信号
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public async Task StopTrackingAsync(CancellationToken cancellationToken)
        {
            // Cleared here rather than in each branch, so every stop path marks the session as no
            // longer tracking before the false signal is written.
            _handcartTrack.IsTracking = false;
            await OutputTrackSignal.WriteAsync(StampFactory.Make(false), cancellationToken);
        }
    }
}
