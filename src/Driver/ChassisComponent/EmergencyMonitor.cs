/*
 * Polls the microcontroller for its run state and three emergency-stop sources, and turns the
 * replies into a stop flag and a state report. OnEnable fills a queue with four request messages
 * and starts a delay task. Each ExecuteAsync pass then waits on either that delay or an incoming
 * message. When the delay ends, the next request is sent and the delay is restarted, so the
 * requests rotate. Replies update the shared _mcuStateReport; state replies also publish a copy of
 * it and, when run or stop changes, a stop flag.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype;
namespace Norvilin.Robobase.Component.Driver.ChassisComponent
{

    /// <summary>
    /// 急停状态检测
    /// </summary>
    [Serializable]
    public class EmergencyMonitor : BaseComponent
    {
        /// <summary>
        /// 微控制器消息输入端口
        /// </summary>
        public InputPort<Stamp<IAcMessage>> InputMcuMsg = new InputPort<Stamp<IAcMessage>>();

        /// <summary>
        /// 电机急停标志输出端口
        /// </summary>
        public OutputPort<Stamp<bool>> OutputMotionStop = new OutputPort<Stamp<bool>>();

        /// <summary>
        /// 微控制器消息输出端口
        /// </summary>
        public OutputPort<Stamp<IAcMessage>> OutputMcuMsg = new OutputPort<Stamp<IAcMessage>>();

        /// <summary>
        /// 微控制器状态输出端口
        /// </summary>
        public OutputPort<Stamp<McuStateReport>> OutputMcuStateReport = new OutputPort<Stamp<McuStateReport>>();

        /// <summary>
        /// 轮询请求消息队列
        /// </summary>
        private Queue<IAcMessage> _requestQueue = new Queue<IAcMessage>();

        /// <summary>
        /// 查询微控制器的任务
        /// </summary>
        private Task _queryTask;

        /// <summary>
        /// 微控制器状态报告
        /// </summary>
        private McuStateReport _mcuStateReport = new McuStateReport();
        
        /// <summary>
        /// 查询间隔时间
        /// </summary>
        private int _intervalMs = 300;

        /// <summary>
        /// 构造方法
        /// </summary>
        public EmergencyMonitor()
        {
            // IntervalMs is the delay between two successive requests and is read in OnEnable.
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Interval,
                PropertyName = "IntervalMs",
                PropertyType = typeof(int),
                Required = true
            });
        }

        protected override void OnEnable()
        {
            _intervalMs = (int) GetProperty("IntervalMs");
            // The four requests are sent one per interval in this order and then repeat; at 300
            // ms, each kind is requested every 1200 ms.
            _requestQueue.Enqueue(new McuReqMsg(McuMsgType.StateReq));
            _requestQueue.Enqueue(new McuReqMsg(McuMsgType.EmergencyButtonReq));
            _requestQueue.Enqueue(new McuReqMsg(McuMsgType.SoftEmergencyReq));
            _requestQueue.Enqueue(new McuReqMsg(McuMsgType.GamepadEmergencyReq));
            // The delay uses the component-wide token rather than the per-call one, so it keeps
            // running across passes until it completes.
            _queryTask = Task.Delay(_intervalMs, _globalTokenSource.Token);
        }

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var recInputVcuMsg = InputMcuMsg.WaitToReadAsync(token);

            var runningTasks = new List<Task> { recInputVcuMsg };
            // Until OnEnable has created the timer, only incoming messages are awaited.
            if (_queryTask != null)
            {
                runningTasks.Add(_queryTask);
            }

            var finishedTask = await Task.WhenAny(runningTasks);
            
            // A cancelled or faulted wait ends the pass without reading or sending anything.
            if (finishedTask.Status != TaskStatus.RanToCompletion)
            {
                return;
            }

            if (finishedTask == _queryTask)
            {
                // The delay is restarted before the write, so the period is measured from when the
                // previous delay ended, not from when the send finishes.
                _queryTask = Task.Delay(_intervalMs, _globalTokenSource.Token);
                // Dequeue followed by Enqueue moves the head request to the tail, which gives a
                // round-robin over the four kinds.
                var req = _requestQueue.Dequeue();
                _requestQueue.Enqueue(req);
                await OutputMcuMsg.WriteAsync(StampFactory.Make(req), token);
            }
            else if (finishedTask == recInputVcuMsg)
            {
                var data = (await InputMcuMsg.ReadAsync(token)).Data;
                if ((McuMsgType) data.Type == McuMsgType.OdomTheta
                    || (McuMsgType) data.Type == McuMsgType.OdomXY)
                {
                    // Odometry messages arriving on this port are consumed and ignored.
                    return;
                }
                switch ((McuMsgType) data.Type)
                {
                    case McuMsgType.StateReq:
                        // Only a change of state is signalled. Running after a stop writes false,
                        // so motion is allowed, and Stop after running writes true; a repeated
                        // identical state sends no flag.
                        if ((McuState) data.Content == McuState.Running && !_mcuStateReport.IsMcuRunning)
                        {
                            await OutputMotionStop.WriteAsync(StampFactory.Make(false), token);
                            _mcuStateReport.IsMcuRunning = true;
                        }
                        else if ((McuState) data.Content == McuState.Stop && _mcuStateReport.IsMcuRunning)
                        {
                            await OutputMotionStop.WriteAsync(StampFactory.Make(true), token);
                            _mcuStateReport.IsMcuRunning = false;
                        }
                        // A clone is published on every state reply, so button states set by the
                        // other replies reach listeners only with the next state reply.
                        await OutputMcuStateReport.WriteAsync(
                            StampFactory.Make((McuStateReport) _mcuStateReport.Clone()), token);
                        break;
                    case McuMsgType.EmergencyButtonReq:
                        _mcuStateReport.IsEmergencyButtonPressed =
                            (EmergencyState) data.Content == EmergencyState.Stop;
                        break;
                    case McuMsgType.SoftEmergencyReq:
                        _mcuStateReport.IsSoftEmergencyPressed = (EmergencyState) data.Content == EmergencyState.Stop;
                        break;
                    case McuMsgType.GamepadEmergencyReq:
                        _mcuStateReport.IsGamepadEmergencyPressed = (EmergencyState) data.Content == EmergencyState.Stop;
                        break;
                    // Any other message type is consumed without effect.
                    default:
                        return;
                }
            }
        }
    }
}
