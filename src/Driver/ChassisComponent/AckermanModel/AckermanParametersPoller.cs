/*
 * Queries chassis parameters from the MCU until a full set is known, publishes that set once, and
 * relays motion feedback. OnEnable reads the IntervalMs property, fills a rotating queue with six
 * parameter requests and arms a delay timer. Each ExecuteAsync call waits for either an incoming
 * MCU message or the timer. A timer tick sends the next request and re-arms the timer, while a
 * reply fills the matching parameter field. When a tick finds the set complete, the timer is
 * cleared and the parameters go out on OutputRobotParam; after that, only incoming messages are
 * handled.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype;

namespace Norvilin.Robobase.Component.Driver.ChassisComponent.AckermanModel
{
    [Serializable]
    public class AckermanParametersPoller : BaseComponent
    {
        public InputPort<Stamp<IAcMessage>> InputMcuMsg = new InputPort<Stamp<IAcMessage>>();
        public OutputPort<Stamp<IAcMessage>> OutputMcuMsg = new OutputPort<Stamp<IAcMessage>>();
        public OutputPort<Stamp<RobotAckermanParameters>> OutputRobotParam = new OutputPort<Stamp<RobotAckermanParameters>>();
        public OutputPort<Stamp<RobotAckermanMotion>> OutputCurMotion = new OutputPort<Stamp<RobotAckermanMotion>>();

        private RobotAckermanParameters _robotAckermanParameters = new RobotAckermanParameters();
        /// <summary>
        /// Pending delay between requests. It is null before OnEnable and after the parameters are
        /// published, and it being null stops the polling.
        /// </summary>
        private Task _queryTask;
        private int _intervalMs = 100;
        private Queue<IAcMessage> _paramReqQueue = new Queue<IAcMessage>();

        public AckermanParametersPoller()
        {
            // OnEnable unboxes this property directly as an int, so it must be present and of type
            // int.
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Property,
                PropertyName = "IntervalMs",
                PropertyType = typeof(int),
                Required = true,
            });
        }

        protected override void OnEnable()
        {
            _intervalMs = (int) GetProperty("IntervalMs");
            _paramReqQueue.Enqueue(new McuReqMsg(McuMsgType.MaxLinearVelocityReq));
            _paramReqQueue.Enqueue(new McuReqMsg(McuMsgType.MaxSteerReq));
            _paramReqQueue.Enqueue(new McuReqMsg(McuMsgType.RobotWidthReq));
            _paramReqQueue.Enqueue(new McuReqMsg(McuMsgType.RobotLengthReq));
            _paramReqQueue.Enqueue(new McuReqMsg(McuMsgType.WheelRadiusReq));
            _paramReqQueue.Enqueue(new McuReqMsg(McuMsgType.CtrlPeriodReq));
            // The delay is tied to _globalTokenSource rather than to the per-call token, so it
            // outlives a single ExecuteAsync call and is reused until it fires.
            _queryTask = Task.Delay(_intervalMs, _globalTokenSource.Token);
        }

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var readVcuMsgTask = InputMcuMsg.WaitToReadAsync(token);
            List<Task> tasks = new List<Task> {readVcuMsgTask};
            if (_queryTask != null)
            {
                tasks.Add(_queryTask);
            }

            var task = await Task.WhenAny(tasks);
            // A cancelled or faulted wait ends the call without reading or sending anything.
            if (task.Status != TaskStatus.RanToCompletion)
            {
                return;
            }

            if (task == _queryTask)
            {
                if (!_robotAckermanParameters.IsComplete)
                {
                    _queryTask = Task.Delay(_intervalMs, _globalTokenSource.Token);
                    // Dequeue followed by enqueue rotates the six requests round-robin, including
                    // ones already answered. With IntervalMs at 100, each request is resent every
                    // 600 ms until the set is complete.
                    var queryMsg = _paramReqQueue.Dequeue();
                    _paramReqQueue.Enqueue(queryMsg);
                    await OutputMcuMsg.WriteAsync(StampFactory.Make(queryMsg), token);
                }
                else
                {
                    _queryTask = null;
                    await OutputRobotParam.WriteAsync(StampFactory.Make(_robotAckermanParameters), token);
                }
            }
            else if (task == readVcuMsgTask)
            {
                Stamp<IAcMessage> msgStamp = await InputMcuMsg.ReadAsync(token);
                switch (msgStamp.Data.Type)
                {
                    // Replies of this type are accepted and ignored.
                    case McuMsgType.MaxAngularVelocityReq:
                        break;
                    case McuMsgType.MaxLinearVelocityReq:
                        // Content is unboxed here, so for these five fields it must hold a boxed
                        // float; any other boxed type throws InvalidCastException.
                        _robotAckermanParameters.MaxSpeed = (float) msgStamp.Data.Content;
                        break;
                    case McuMsgType.MaxSteerReq:
                        _robotAckermanParameters.MaxSteer = (float) msgStamp.Data.Content;
                        break;
                    case McuMsgType.RobotWidthReq:
                        _robotAckermanParameters.RobotWidth = (float) msgStamp.Data.Content;
                        break;
                    case McuMsgType.RobotLengthReq:
                        _robotAckermanParameters.RobotLength = (float) msgStamp.Data.Content;
                        break;
                    case McuMsgType.WheelRadiusReq:
                        _robotAckermanParameters.WheelRadius = (float) msgStamp.Data.Content;
                        break;
                    case McuMsgType.CtrlPeriodReq:
                        // Content is unboxed as a short and then divided by 1000, so a reply of 20
                        // becomes 0.02.
                        _robotAckermanParameters.ControlPeriod = (short) msgStamp.Data.Content / 1000f;
                        break;
                    case McuMsgType.AckermanMotionFeedback:
                        RobotAckermanMotion curMotion = (RobotAckermanMotion) msgStamp.Data.Content;
                        await OutputCurMotion.WriteAsync(StampFactory.Make(curMotion), token);
                        break;
                }
            }
        }
    }
}
