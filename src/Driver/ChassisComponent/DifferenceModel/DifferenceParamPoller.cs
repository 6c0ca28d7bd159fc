/*
 * Polls the MCU for robot parameters and relays motion feedback. OnEnable reads the interval,
 * queues five parameter requests and starts a timer. Each ExecuteAsync call waits for either an
 * incoming MCU message or that timer. Each tick sends the next queued request until the collected
 * parameters report complete; then the timer stops and the parameters are published. Replies fill
 * their matching field.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype;

namespace Norvilin.Robobase.Component.Driver.ChassisComponent.DifferenceModel {
    [Serializable]
    public class DifferenceParamPoller : BaseComponent {
        public InputPort<Stamp<IAcMessage>>                   InputMcuMsg      = new InputPort<Stamp<IAcMessage>>();
        public OutputPort<Stamp<IAcMessage>>                  OutputMcuMsg     = new OutputPort<Stamp<IAcMessage>>();
        public OutputPort<Stamp<RobotDifferenceParameters>>   OutputRobotParam = new OutputPort<Stamp<RobotDifferenceParameters>>();
        public OutputPort<Stamp<RobotDifferenceMotion>>       OutputCurMotion  = new OutputPort<Stamp<RobotDifferenceMotion>>();

        /// <summary>
        /// 激活间隔时间，单位ms
        /// </summary>
        private                        int                           _intervalMs = 100;
        /// <summary>
        /// Filled field by field from replies; its IsComplete decides when polling stops.
        /// </summary>
        private                        RobotDifferenceParameters     _parameters = new RobotDifferenceParameters();
        /// <summary>
        /// Circular list of requests. Each tick moves the head to the tail, so requests keep
        /// cycling, answered ones included.
        /// </summary>
        private                        Queue<IAcMessage>             _requestQueue = new Queue<IAcMessage >();
        /// <summary>
        /// Current poll timer. It is null once the parameters are complete, so ExecuteAsync then
        /// waits on input alone.
        /// </summary>
        private                        Task                          _queryTask;

        public DifferenceParamPoller() {
            Constraints.Add(new Constraint {
                Type         = ConstraintType.Mandatory,
                PropertyName = "IntervalMs",
                PropertyType = typeof(int),
                Required     = true
            });
        }

        protected override void OnEnable() {
            _intervalMs = (int)GetProperty("IntervalMs");

            _requestQueue.Enqueue(new McuReqMsg(McuMsgType.MaxLinearVelocityReq));
            _requestQueue.Enqueue(new McuReqMsg(McuMsgType.MaxAngularVelocityReq));
            _requestQueue.Enqueue(new McuReqMsg(McuMsgType.WheelRadiusReq));
            _requestQueue.Enqueue(new McuReqMsg(McuMsgType.RobotWidthReq));
            _requestQueue.Enqueue(new McuReqMsg(McuMsgType.CtrlPeriodReq));
            // The timer uses the shared _globalTokenSource token rather than the token passed to
            // ExecuteAsync, so it persists across calls.
            _queryTask = Task.Delay(_intervalMs, _globalTokenSource.Token);
        }

        public override async Task ExecuteAsync(CancellationToken token) {
            var recMcuMsgTask = InputMcuMsg.WaitToReadAsync(token);
            var taskList      = new List<Task> { recMcuMsgTask };
            if (_queryTask != null) {
                taskList.Add(_queryTask);
            }

            var finishTask = await Task.WhenAny(taskList);
            if (finishTask == _queryTask) {
                if (!_parameters.IsComplete) {
                    // The timer restarts before sending, so the next request follows one interval
                    // after this tick.
                    _queryTask = Task.Delay(_intervalMs, _globalTokenSource.Token);
                    // 循环发送丢失的参数信息
                    var request = _requestQueue.Dequeue(); //获取并移除队列头部元素
                    _requestQueue.Enqueue(request); //将取出的元素重新入队列
                    await OutputMcuMsg.WriteAsync(StampFactory.Make(request), token);
                } else {
                    // Parameters are published once, on the first tick after they become complete,
                    // not on the reply that completes them.
                    _queryTask = null;
                    await OutputRobotParam.WriteAsync(StampFactory.Make(_parameters), token);
                }
            } else if (finishTask == recMcuMsgTask) {
                var stampMessage = await InputMcuMsg.ReadAsync(token);
                // Replies are matched on the request's type code. Type is an object, so messages
                // whose type is none of these McuMsgType values fall through untouched.
                switch (stampMessage.Data.Type) {
                    case McuMsgType.MaxLinearVelocityReq:
                        // Unboxing requires Content to be a boxed float; any other boxed type
                        // throws InvalidCastException.
                        _parameters.MaxLinearVelocity = (float)stampMessage.Data.Content;
                        break;
                    case McuMsgType.MaxAngularVelocityReq:
                        _parameters.MaxAngularVelocity = (float)stampMessage.Data.Content;
                        break;
                    case McuMsgType.RobotWidthReq:
                        _parameters.RobotWidth = (float)stampMessage.Data.Content;
                        break;
                    case McuMsgType.WheelRadiusReq:
                        _parameters.WheelRadius = (float)stampMessage.Data.Content;
                        break;
                    case McuMsgType.CtrlPeriodReq:
                        // Content must be a boxed short, which is divided by 1000, so 20 becomes
                        // 0.02.
                        _parameters.ControlPeriod = (short)stampMessage.Data.Content / 1000f;
                        break;
                    case McuMsgType.DifferenceMotionFeedback:
                        var curMotion = (RobotDifferenceMotion) stampMessage.Data.Content;
                        await OutputCurMotion.WriteAsync(StampFactory.Make(curMotion), token);
                        break;
                }
            }
        }
    }
}
