/*
 * Turns chassis command messages from four input ports into serialized Autocan frames on a single
 * byte-array output. Each ExecuteAsync call waits until any port is readable, reads one message
 * from that port and routes it to that port's handler: broadcast, Ackerman VCU, difference VCU or
 * raw debug. The handlers choose the frame's type, id and command bytes from the message type and
 * from whether the message carries content. They then call one of two packers, one for frames with
 * a data payload and one for bare requests. Both packers serialize the frame, stamp it and write
 * it to OutputByteArray, the only output of the class.
 */
using System;
using System.Threading.Tasks;
using System.Threading;
using System.Linq;
using Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype;
using static Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype.Autocan;

namespace Norvilin.Robobase.Component.Driver.ChassisComponent {
    [Serializable]
    public class AutocanEncoder : BaseComponent {
        #region Properties

        /// <summary>
        /// Broadcast messages; the handler reads their Type as a BroadMsgType rather than as an
        /// McuMsgType.
        /// </summary>
        public InputPort<Stamp<IAcMessage>> InputBroadMsg = new InputPort<Stamp<IAcMessage>>();
        /// <summary>
        /// Raw messages that carry their own type, id and command bytes, which are encoded exactly
        /// as given.
        /// </summary>
        public InputPort<Stamp<IAcRawMessage>> InputRawMsg = new InputPort<Stamp<IAcRawMessage>>();
        /// <summary>
        /// Ackerman VCU messages. Null content marks a parameter request, and non-null content
        /// marks a set or motion command.
        /// </summary>
        public InputPort<Stamp<IAcMessage>> InputAckermanMsg = new InputPort<Stamp<IAcMessage>>();
        /// <summary>
        /// Difference VCU messages, split on null content in the same way as the Ackerman port.
        /// </summary>
        public InputPort<Stamp<IAcMessage>> InputDifferenceMsg = new InputPort<Stamp<IAcMessage>>();
        /// <summary>
        /// Each element written here is one complete serialized frame.
        /// </summary>
        public OutputPort<Stamp<byte[]>> OutputByteArray = new OutputPort<Stamp<byte[]>>();

        #endregion

        #region Constants



        #endregion

        #region Attributes



        #endregion

        #region Methods

        /// <summary>
        /// Handles at most one message per call. All four waits are started, the first one to
        /// finish picks the port, and only that port is read. The waits on the other ports are not
        /// awaited here.
        /// </summary>
        public override async Task ExecuteAsync(CancellationToken token) {
            var readVcuMsgTask = InputAckermanMsg.WaitToReadAsync(token);
            var readHandcartMsgTask = InputDifferenceMsg.WaitToReadAsync(token);
            var readDbgMsgTask = InputRawMsg.WaitToReadAsync(token);
            var readBroadMsgTask = InputBroadMsg.WaitToReadAsync(token);

            var tasks = new Task[] {readVcuMsgTask, readHandcartMsgTask, readDbgMsgTask, readBroadMsgTask};
            // Reorders the wait tasks so that, when several ports are already readable, the choice
            // WhenAny makes is not tied to the fixed order in which the array was built.
            tasks.Shuffle();

            // WhenAny returns one of the task instances from the array, so the reference
            // comparisons below can tell which port is ready.
            var taskExecute = await Task.WhenAny(tasks);

            if (taskExecute == readVcuMsgTask) {
                // WaitToReadAsync only signals that a message is available, so ReadAsync is still
                // needed to take it. The handler receives only the payload, without its stamp.
                var vcuMsg = await InputAckermanMsg.ReadAsync(token);
                await ProcessAckermanVcuMsgAsync(vcuMsg.Data, token);
            }
            else if (taskExecute == readHandcartMsgTask) {
                var handcartMsg = await InputDifferenceMsg.ReadAsync(token);
                await ProcessDiffVcuMsgAsync(handcartMsg.Data, token);
            }
            else if (taskExecute == readDbgMsgTask) {
                var dbgMsg = await InputRawMsg.ReadAsync(token);
                await ProcessDbgMsgAsync(dbgMsg.Data, token);
            }
            else if (taskExecute == readBroadMsgTask) {
                var broadMsg = await InputBroadMsg.ReadAsync(token);
                await ProcessBroadMsgAsync(broadMsg.Data, token);
            }
        }

        /// <summary>
        /// Broadcast messages are framed with type 63, id 15 and cmd 255; any type other than
        /// SoftEmergencySet is dropped without output.
        /// </summary>
        private async Task ProcessBroadMsgAsync(IAcMessage broadMsg, CancellationToken token) {
            switch ((BroadMsgType) broadMsg.Type) {
                case BroadMsgType.SoftEmergencySet:
                {
                    // Only McuState.Stop maps to NodeState.Stop; every other McuState value
                    // becomes Running.
                    var res = (McuState) broadMsg.Content == McuState.Stop ? NodeState.Stop :
                        NodeState.Running;
                    // The payload is always 8 bytes: byte 0 holds the NodeState value and bytes 1
                    // to 7 are zero. The frame uses the shared EveryType and EveryIndex addressing
                    // with the Emerge command.
                    await PackDataFiledMessageToSerialAsync(Autocan.EveryType, Autocan.EveryIndex,
                        Autocan.Emerge, new byte[] {(byte) res, 0, 0, 0, 0, 0, 0, 0}, token);

                    break;
                }
            }
        }

        /// <summary>
        /// Maps an Ackerman VCU message to a frame addressed to AckermanVcu.Type with id 0. Null
        /// content gives a request frame without data, and non-null content gives a frame with a
        /// payload. A Type that has no case in the branch taken produces no frame. Examples are a
        /// SoftEmergencySet with null content, or MaxAngularVelocityReq, which only the difference
        /// handler handles.
        /// </summary>
        private async Task ProcessAckermanVcuMsgAsync(IAcMessage vcuMsg, CancellationToken token) {
            if (vcuMsg.Content == null) {
                switch (vcuMsg.Type) {
                    // StateReq uses the shared Autocan.State command rather than a command under
                    // AckermanVcu, but it is still sent with the Ackerman type byte.
                    case McuMsgType.StateReq:
                        await PackRequestToSerialAsync(Autocan.AckermanVcu.Type, 0, Autocan.State,
                            token);
                        break;
                    case McuMsgType.ResetOdom:
                        await PackRequestToSerialAsync(Autocan.AckermanVcu.Type, 0,
                            Autocan.AckermanVcu.ResetOdom, token);
                        break;
                    case McuMsgType.BatteryPercentReq:
                        await PackRequestToSerialAsync(Autocan.AckermanVcu.Type, 0,
                            Autocan.AckermanVcu.BatteryPercent, token);
                        break;
                    case McuMsgType.RemainSecReq:
                        await PackRequestToSerialAsync(Autocan.AckermanVcu.Type, 0,
                            Autocan.AckermanVcu.RemainSec, token);
                        break;
                    case McuMsgType.RemainMAhReq:
                        await PackRequestToSerialAsync(Autocan.AckermanVcu.Type, 0,
                            Autocan.AckermanVcu.RemainCapacity, token);
                        break;
                    case McuMsgType.BatteryVoltageReq:
                        await PackRequestToSerialAsync(Autocan.AckermanVcu.Type, 0,
                            Autocan.AckermanVcu.BatteryVoltage, token);
                        break;
                    case McuMsgType.BatteryCurrentReq:
                        await PackRequestToSerialAsync(Autocan.AckermanVcu.Type, 0,
                            Autocan.AckermanVcu.BatteryCurrent, token);
                        break;
                    case McuMsgType.EmergencyButtonReq:
                        await PackRequestToSerialAsync(Autocan.AckermanVcu.Type, 0,
                            Autocan.AckermanVcu.HardEmergency, token);
                        break;
                    case McuMsgType.SoftEmergencyReq:
                        await PackRequestToSerialAsync(Autocan.AckermanVcu.Type, 0,
                            Autocan.AckermanVcu.SoftEmergency, token);
                        break;
                    case McuMsgType.GamepadEmergencyReq:
                        await PackRequestToSerialAsync(Autocan.AckermanVcu.Type, 0,
                            Autocan.AckermanVcu.GamepadEmergency, token);
                        break;
                    // MaxLinearVelocityReq maps to the MaxSpeed command. The MaxSteer and
                    // RobotLength cases below have no counterpart in the difference handler.
                    case McuMsgType.MaxLinearVelocityReq:
                        await PackRequestToSerialAsync(Autocan.AckermanVcu.Type, 0,
                            Autocan.AckermanVcu.MaxSpeed, token);
                        break;
                    case McuMsgType.MaxSteerReq:
                        await PackRequestToSerialAsync(Autocan.AckermanVcu.Type, 0,
                            Autocan.AckermanVcu.MaxSteer, token);
                        break;
                    case McuMsgType.RobotWidthReq:
                        await PackRequestToSerialAsync(Autocan.AckermanVcu.Type, 0,
                            Autocan.AckermanVcu.RobotWidth, token);
                        break;
                    case McuMsgType.RobotLengthReq:
                        await PackRequestToSerialAsync(Autocan.AckermanVcu.Type, 0,
                            Autocan.AckermanVcu.RobotLength, token);
                        break;
                    case McuMsgType.WheelRadiusReq:
                        await PackRequestToSerialAsync(Autocan.AckermanVcu.Type, 0,
                            Autocan.AckermanVcu.WheelRadius, token);
                        break;
                    case McuMsgType.CtrlPeriodReq:
                        await PackRequestToSerialAsync(Autocan.AckermanVcu.Type, 0,
                            Autocan.AckermanVcu.CtrlPeriod, token);
                        break;
                }
            }
            else {
                switch (vcuMsg.Type) {
                    case McuMsgType.SoftEmergencySet:
                        // Content is expected to hold an McuState here. Stop becomes
                        // NodeState.Stop and any other state becomes Running, sent as an 8-byte
                        // payload with only byte 0 set.
                        var state = (McuState) vcuMsg.Content == McuState.Stop
                            ? NodeState.Stop
                            : NodeState.Running;
                        await PackDataFiledMessageToSerialAsync(Autocan.AckermanVcu.Type, 0,
                            Autocan.Emerge, new byte[] {(byte) state, 0, 0, 0, 0, 0, 0, 0}, token);
                        break;
                    case McuMsgType.AckermanMotionCtrl:
                        // Content is cast to RobotAckermanMotion, so any other content type under
                        // this Type throws at the cast.
                        var ackermanMotion = (RobotAckermanMotion) vcuMsg.Content;

                        // V and Theta are each converted by BitConverter in the machine's byte
                        // order and joined with V first. If both are float, the payload is 8
                        // bytes: bytes 0 to 3 hold V and bytes 4 to 7 hold Theta.
                        var vBytes = BitConverter.GetBytes(ackermanMotion.V);
                        var thetaBytes = BitConverter.GetBytes(ackermanMotion.Theta);
                        var ackermanDataBytes = vBytes.Concat(thetaBytes).ToArray();

                        await PackDataFiledMessageToSerialAsync(Autocan.AckermanVcu.Type, 0,
                            Autocan.AckermanVcu.MotionCtrl, ackermanDataBytes, token);
                        break;
                }
            }
        }

        /// <summary>
        /// Uses the same scheme as the Ackerman handler, addressed to DifferenceVcu.Type with id 0,
        /// but with the difference chassis command set. MaxAngularVelocityReq maps to MaxOmega, and
        /// there are no steering-limit or robot-length requests.
        /// </summary>
        private async Task ProcessDiffVcuMsgAsync(IAcMessage handcartMsg, CancellationToken token) {
            if (handcartMsg.Content == null) {
                switch (handcartMsg.Type) {
                    case McuMsgType.StateReq:
                        // As on the Ackerman side, StateReq takes the shared Autocan.State command
                        // together with this handler's type byte.
                        await PackRequestToSerialAsync(Autocan.DifferenceVcu.Type, 0,
                            Autocan.State, token);
                        break;
                    case McuMsgType.ResetOdom:
                        await PackRequestToSerialAsync(Autocan.DifferenceVcu.Type, 0,
                            Autocan.DifferenceVcu.ResetOdom, token);
                        break;
                    case McuMsgType.BatteryPercentReq:
                        await PackRequestToSerialAsync(Autocan.DifferenceVcu.Type, 0,
                            Autocan.DifferenceVcu.BatteryPercent, token);
                        break;
                    case McuMsgType.RemainSecReq:
                        await PackRequestToSerialAsync(Autocan.DifferenceVcu.Type, 0,
                            Autocan.DifferenceVcu.RemainSec, token);
                        break;
                    case McuMsgType.RemainMAhReq:
                        await PackRequestToSerialAsync(Autocan.DifferenceVcu.Type, 0,
                            Autocan.DifferenceVcu.RemainCapacity, token);
                        break;
                    case McuMsgType.BatteryVoltageReq:
                        await PackRequestToSerialAsync(Autocan.DifferenceVcu.Type, 0,
                            Autocan.DifferenceVcu.BatteryVoltage, token);
                        break;
                    case McuMsgType.BatteryCurrentReq:
                        await PackRequestToSerialAsync(Autocan.DifferenceVcu.Type, 0,
                            Autocan.DifferenceVcu.BatteryCurrent, token);
                        break;
                    case McuMsgType.EmergencyButtonReq:
                        await PackRequestToSerialAsync(Autocan.DifferenceVcu.Type, 0,
                            Autocan.DifferenceVcu.HardEmergency, token);
                        break;
                    case McuMsgType.SoftEmergencyReq:
                        await PackRequestToSerialAsync(Autocan.DifferenceVcu.Type, 0,
                            Autocan.DifferenceVcu.SoftEmergency, token);
                        break;
                    case McuMsgType.GamepadEmergencyReq:
                        await PackRequestToSerialAsync(Autocan.DifferenceVcu.Type, 0,
                            Autocan.DifferenceVcu.GamepadEmergency, token);
                        break;
                    case McuMsgType.MaxLinearVelocityReq:
                        await PackRequestToSerialAsync(Autocan.DifferenceVcu.Type, 0,
                            Autocan.DifferenceVcu.MaxSpeed, token);
                        break;
                    case McuMsgType.MaxAngularVelocityReq:
                        await PackRequestToSerialAsync(Autocan.DifferenceVcu.Type, 0,
                            Autocan.DifferenceVcu.MaxOmega, token);
                        break;
                    case McuMsgType.RobotWidthReq:
                        await PackRequestToSerialAsync(Autocan.DifferenceVcu.Type, 0,
                            Autocan.DifferenceVcu.RobotWidth, token);
                        break;
                    case McuMsgType.WheelRadiusReq:
                        await PackRequestToSerialAsync(Autocan.DifferenceVcu.Type, 0,
                            Autocan.DifferenceVcu.WheelRadius, token);
                        break;
                    case McuMsgType.CtrlPeriodReq:
                        await PackRequestToSerialAsync(Autocan.DifferenceVcu.Type, 0,
                            Autocan.DifferenceVcu.CtrlPeriod, token);
                        break;
                }
            }
            else {
                switch (handcartMsg.Type) {
                    case McuMsgType.SoftEmergencySet:
                        var state = (McuState) handcartMsg.Content == McuState.Stop
                            ? NodeState.Stop
                            : NodeState.Running;
                        await PackDataFiledMessageToSerialAsync(Autocan.DifferenceVcu.Type, 0,
                            Autocan.Emerge, new byte[] {(byte) state, 0, 0, 0, 0, 0, 0, 0}, token);
                        break;
                    // ResetOdom has a case in both branches, so a ResetOdom that carries content
                    // is still sent as a bare request and its content is ignored.
                    case McuMsgType.ResetOdom:
                        await PackRequestToSerialAsync(Autocan.DifferenceVcu.Type, 0,
                            Autocan.DifferenceVcu.ResetOdom, token);
                        break;
                    case McuMsgType.DifferenceMotionCtrl:
                        // Content must be a RobotDifferenceMotion. The payload is V followed by W,
                        // each in the machine's byte order, with no header or padding added here.
                        var differenceMotion = (RobotDifferenceMotion) handcartMsg.Content;

                        var vBytes = BitConverter.GetBytes(differenceMotion.V);
                        var wBytes = BitConverter.GetBytes(differenceMotion.W);
                        var differenceDataBytes = vBytes.Concat(wBytes).ToArray();

                        await PackDataFiledMessageToSerialAsync(Autocan.DifferenceVcu.Type, 0,
                            Autocan.DifferenceVcu.MotionCtrl, differenceDataBytes, token);
                        break;
                }
            }
        }

        /// <summary>
        /// Passes the caller's type, id and command bytes through unchanged, so any frame can be
        /// produced from here. Null content gives a request frame. A float gives a 4-byte payload.
        /// An McuState gives the same 8-byte state payload that the emergency handlers send.
        /// Content of any other type produces nothing.
        /// </summary>
        private async Task ProcessDbgMsgAsync(IAcRawMessage dbgMsg, CancellationToken token) {
            if (dbgMsg.Content == null)
                await PackRequestToSerialAsync(dbgMsg.Type, dbgMsg.Id, dbgMsg.Cmd, token);
            else {
                switch (dbgMsg.Content) {
                    case float f:
                        // A float converts to exactly 4 bytes, so this payload is shorter than the
                        // 8-byte state payload.
                        var params_bytes = BitConverter.GetBytes(f);
                        await PackDataFiledMessageToSerialAsync(dbgMsg.Type, dbgMsg.Id, dbgMsg.Cmd,
                            params_bytes, token);
                        break;
                    case McuState state:
                        var res = (McuState) dbgMsg.Content == McuState.Stop ? NodeState.Stop :
                            NodeState.Running;
                        await PackDataFiledMessageToSerialAsync(dbgMsg.Type, dbgMsg.Id, dbgMsg.Cmd,
                            new byte[] {(byte) res, 0, 0, 0, 0, 0, 0, 0}, token);
                        break;
                }
            }
        }

        #endregion

        #region Utility Methods

        /// <summary>
        /// Builds a frame with a data payload. It differs from PackRequestToSerialAsync only in
        /// passing true and the data array where that method passes false and null; the other
        /// arguments, 0 and 3, are the same in both.
        /// </summary>
        private async Task PackDataFiledMessageToSerialAsync(byte type, byte id, byte cmd, byte[] data,
            CancellationToken token) {
            var autocanMsg = Message.Create(0, true, 3, type, id, cmd, data);
            var res = StampFactory.Make(autocanMsg.as_bytes());
            // The write is awaited, so a handler does not return until the output port has taken
            // the frame.
            await OutputByteArray.WriteAsync(res, token);
        }

        /// <summary>
        /// Builds a request frame without data. Every null-content branch, the raw null-content
        /// case and both ResetOdom cases on the difference side go through here.
        /// </summary>
        private async Task PackRequestToSerialAsync(byte type, byte id, byte cmd, CancellationToken token) {
            var autocanMsg = Message.Create(0, false, 3, type, id, cmd, null);
            var res = StampFactory.Make(autocanMsg.as_bytes());
            await OutputByteArray.WriteAsync(res, token);
        }

        #endregion
    }
}
