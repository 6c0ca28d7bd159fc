/*
 * Polls the chassis for battery data at a fixed interval and publishes the collected values. A
 * delay task started in OnEnable and restarted each time it fires paces the polling. On each tick
 * the next of five battery requests is sent, cycling through a queue. Each reply arriving on
 * InputMcuMsg updates one field of a shared RobotBatteryInfo, and the battery-current reply, the
 * last request in the cycle, triggers a publish of the whole record. Polling starts only after
 * OnEnable; before that, ExecuteAsync only processes replies.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype;
using System.Collections.Generic;

namespace Norvilin.Robobase.Component.Driver.ChassisComponent {
    [Serializable]
    public class BatteryInfoPoller : BaseComponent {
        #region Properties

        public InputPort<Stamp<IAcMessage>> InputMcuMsg = new InputPort<Stamp<IAcMessage>>();
        public OutputPort<Stamp<IAcMessage>> OutputMcuMsg = new OutputPort<Stamp<IAcMessage>>();

        public OutputPort<Stamp<RobotBatteryInfo>> OutputBatteryInfo =
            new OutputPort<Stamp<RobotBatteryInfo>>();

        #endregion

        #region State

        private Task _queryTask;

        #endregion

        #region Constants

        #endregion

        #region Attributes

        /// <summary>
        /// This default is replaced in OnEnable by the required IntervalMs property registered in
        /// the constructor.
        /// </summary>
        private int _intervalMs = 500;
        private readonly RobotBatteryInfo _robotBatteryInfo = new RobotBatteryInfo();
        private Queue<IAcMessage> _requestQueue = new Queue<IAcMessage>();

        #endregion

        #region Methods

        public BatteryInfoPoller() {
            Constraints.Add(new Constraint {
                    Type = ConstraintType.Property, PropertyName = "IntervalMs", PropertyType = typeof(int),
                    Required = true
                }
            );
        }

        protected override void OnEnable() {
            _intervalMs = (int) GetProperty("IntervalMs");

            _requestQueue.Enqueue(new McuReqMsg(McuMsgType.BatteryPercentReq));
            _requestQueue.Enqueue(new McuReqMsg(McuMsgType.RemainSecReq));
            _requestQueue.Enqueue(new McuReqMsg(McuMsgType.RemainMAhReq));
            _requestQueue.Enqueue(new McuReqMsg(McuMsgType.BatteryVoltageReq));
            _requestQueue.Enqueue(new McuReqMsg(McuMsgType.BatteryCurrentReq));
            _queryTask = Task.Delay(_intervalMs, _globalTokenSource.Token);
        }

        public override async Task ExecuteAsync(CancellationToken token) {
            var readMcuMsgTask = InputMcuMsg.WaitToReadAsync(token);
            var tasks = new List<Task> {readMcuMsgTask};
            if (_queryTask != null) tasks.Add(_queryTask);

            var task2Execute = await Task.WhenAny(tasks);
            // The delay is restarted before the write, so the spacing between requests follows the
            // timer and not the write time. Dequeue followed by Enqueue rotates the queue, so with
            // IntervalMs 500 each of the five values is requested once every 2500 ms.
            if (task2Execute == _queryTask) {
                _queryTask = Task.Delay(_intervalMs, _globalTokenSource.Token);

                var msg2Send = _requestQueue.Dequeue();
                _requestQueue.Enqueue(msg2Send);
                await OutputMcuMsg.WriteAsync(StampFactory.Make(msg2Send), token);
            }
            else if (task2Execute == readMcuMsgTask) {
                var msg = await InputMcuMsg.ReadAsync(token);
                var msgType = msg.Data.Type;
                // Replies are matched by the request type they answer; a Type that is not an
                // McuMsgType is ignored.
                if (msgType is McuMsgType) {
                    switch ((McuMsgType) msgType) {
                        case McuMsgType.BatteryPercentReq:
                            _robotBatteryInfo.BatteryPercent = (int) msg.Data.Content;
                            break;
                        case McuMsgType.RemainSecReq:
                            _robotBatteryInfo.RemainSec = (int) msg.Data.Content;
                            break;
                        case McuMsgType.RemainMAhReq:
                            _robotBatteryInfo.RemainMAh = (int) msg.Data.Content;
                            break;
                        case McuMsgType.BatteryVoltageReq:
                            // Voltage arrives as a short in hundredths, so 1234 becomes 12.34.
                            _robotBatteryInfo.BatteryVoltage = (short) msg.Data.Content / 100f;
                            break;
                        case McuMsgType.BatteryCurrentReq:
                            // The value is negated and scaled from thousandths, so 1500 becomes
                            // -1.5. This reply then publishes the record with whatever the other
                            // four fields hold at that point.
                            _robotBatteryInfo.BatteryCurrent = -(int) msg.Data.Content / 1000f;

                            await OutputBatteryInfo.WriteAsync(
                                StampFactory.Make<RobotBatteryInfo>(_robotBatteryInfo), token);
                            break;
                    }
                }
            }
        }

        #endregion
    }
}
