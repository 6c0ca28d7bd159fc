/*
 * Turns a stream of received byte chunks into typed chassis messages and publishes each one on one
 * of four output ports. Each ExecuteAsync call reads one stamped byte array and appends it to a
 * MessageBuffer created in OnEnable. It then takes the messages that buffer returns and sends each
 * one to a decoder chosen by the NodeType in its header. Each decoder switches on MsgType and
 * reads the payload with BitConverter, or hands the whole Data array to a data type's constructor.
 * It then wraps the result with StampFactory.Make and awaits the write before moving on. OnEnable
 * has to run before ExecuteAsync, because the buffer it builds is the only state carried between
 * calls.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype;

namespace Norvilin.Robobase.Component.Driver.ChassisComponent
{
    /// <summary>
    /// A pipeline component with one byte input and four message outputs. The constructor declares
    /// BufferSize as an essential, required int property, which OnEnable then reads to size the
    /// buffer.
    /// </summary>
    [Serializable]
    public class AutocanDecoder : BaseComponent
    {
        /// <summary>
        /// Starts at 1024, but OnEnable always overwrites it with the configured BufferSize. It is
        /// read nowhere else in this class.
        /// </summary>
        private int                _bufferSize = 1024;
        /// <summary>
        /// Holds bytes between ExecuteAsync calls. It stays null until OnEnable runs, so an
        /// ExecuteAsync before that throws NullReferenceException at NotifyReceived.
        /// </summary>
        private MessageBuffer _messageBuffer;

        /// <summary>
        /// Each ExecuteAsync call reads one stamped chunk from here. Only its Data array goes into
        /// the buffer; the incoming stamp is discarded, and every output gets a fresh stamp from
        /// StampFactory.Make.
        /// </summary>
        public InputPort<Stamp<byte[]>> InputByteArray = new InputPort<Stamp<byte[]>>();

        /// <summary>
        /// Receives messages with NodeType 63, and only their MsgType 255 produces any output here.
        /// </summary>
        public OutputPort<Stamp<IAcMessage>>    OutputBroadMsg      = new OutputPort<Stamp<IAcMessage>>();
        /// <summary>
        /// Shared by the NodeType 18 and 17 decoders. Raw messages keep NodeType, NodeID and
        /// MsgType from the header, so a reader can tell which node and which message type produced
        /// the value.
        /// </summary>
        public OutputPort<Stamp<IAcRawMessage>> OutputRawMsg        = new OutputPort<Stamp<IAcRawMessage>>();
        /// <summary>
        /// Receives NodeType 16 messages after DecodeAckermanVcuMsgAsync has decoded them.
        /// </summary>
        public OutputPort<Stamp<IAcMessage>>    OutputAckermanMsg   = new OutputPort<Stamp<IAcMessage>>();
        /// <summary>
        /// Receives NodeType 32 messages after DecodeDiffVcuMsgAsync has decoded them.
        /// </summary>
        public OutputPort<Stamp<IAcMessage>>    OutputDifferenceMsg = new OutputPort<Stamp<IAcMessage>>();

        public AutocanDecoder()
        {
            // Declares BufferSize as an essential, required int, so that GetProperty in OnEnable
            // has a declared value to return.
            Constraints.Add(new Constraint
            {
                Type         = ConstraintType.Essential,
                PropertyName = "BufferSize",
                PropertyType = typeof(int),
                Required     = true,
            });
        }


        protected override void OnEnable()
        {
            // Unboxing with (int) throws InvalidCastException if the property holds a boxed value
            // of any other type, such as a long or a string.
            _bufferSize    = (int) GetProperty("BufferSize");
            // Builds a new buffer every time the component is enabled, so whatever the previous
            // instance held is not carried over.
            _messageBuffer = new MessageBuffer(_bufferSize);
        }

        /// <summary>
        /// Handles one input chunk per call. After that single read it may publish zero, one or
        /// several messages, depending on how many messages ProcessBuffer returns.
        /// </summary>
        public override async Task ExecuteAsync(CancellationToken token)
        {
            // token 监听线程关闭事件
            // Function:解包，解析串口数据，发布数据包、广播包和运动状态查询包
            var paket = await InputByteArray.ReadAsync(token);

            // Passes the array's own length, so the whole chunk is appended. A null Data throws on
            // .Length before the buffer is touched.
            _messageBuffer.NotifyReceived(paket.Data, paket.Data.Length);

            // The loop below handles the returned messages strictly one after another and awaits
            // each write. Publishes across all ports therefore keep the order in which
            // ProcessBuffer yields the messages.
            var messages = _messageBuffer.ProcessBuffer();
            foreach (var message in messages)
                switch (message.Header.NodeType)
                {
                    // Dispatch uses NodeType alone and NodeID plays no part. Two nodes of the same
                    // type share one decoder and one output port.
                    case 63:
                        await DecodeBroadMsgAsync(message, token);
                        break;
                    // For example, a message with NodeType 32 whose MsgType equals
                    // Autocan.DifferenceVcu.OdomTheta is published as an McuMsg<float> on
                    // OutputDifferenceMsg.
                    case 32:
                        await DecodeDiffVcuMsgAsync(message, token);
                        break;
                    case 16:
                        await DecodeAckermanVcuMsgAsync(message, token);
                        break;
                    // NodeTypes 18 and 17 both end up on OutputRawMsg, with the header fields
                    // copied into each message.
                    case 18:
                        await DecodeTcuMsgAsync(message, token);
                        break;
                    case 17:
                        await DecodeEcuMsgAsync(message, token);
                        break;

                    // Any other NodeType is dropped with no output and no error.
                    default:
                        break;
                }
        }

        /// <summary>
        /// Only MsgType 255 is decoded; every other message type for this node type is ignored.
        /// </summary>
        private async Task DecodeBroadMsgAsync(Message message, CancellationToken token)
        {
            switch (message.Header.MsgType)
            {
                case 255:
                    // Only the exact byte 255 means Stop: a Data[0] of 0, 1 or 254 all give
                    // Running. An empty Data throws IndexOutOfRangeException here.
                    var state = message.Data[0] == 255 ? McuState.Stop : McuState.Running;
                    var msg = new BroadMsg<McuState>(BroadMsgType.SoftEmergencySet, state);
                    // The cast to IAcMessage makes StampFactory.Make infer the interface the port
                    // is declared with, rather than the concrete BroadMsg<McuState>. Every other
                    // write in this class uses the same pattern.
                    await OutputBroadMsg.WriteAsync(StampFactory.Make(msg as IAcMessage), token);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Maps each known MsgType from NodeType 32 to one McuMsg on OutputDifferenceMsg and
        /// ignores unknown MsgTypes. BitConverter reads in the host's byte order, so little-endian
        /// bytes {0x64, 0, 0, 0} give 100 in the int cases. Each read throws if Data holds too few
        /// bytes from the offset: four for int and float, two for short.
        /// </summary>
        private async Task DecodeDiffVcuMsgAsync(Message message, CancellationToken token)
        {
            switch (message.Header.MsgType)
            {
                // Matches the shared Autocan.State constant rather than a DifferenceVcu one, and
                // applies the same rule as the broadcast case: 255 means Stop.
                case Autocan.State:
                    var stateReq = new McuMsg<McuState>(McuMsgType.StateReq,
                                                        message.Data[0] == 255 ? McuState.Stop : McuState.Running);
                    await OutputDifferenceMsg.WriteAsync(StampFactory.Make(stateReq as IAcMessage), token);
                    break;
                case Autocan.DifferenceVcu.BatteryPercent:
                    var batteryPercent = new McuMsg<int>(McuMsgType.BatteryPercentReq,
                                                         BitConverter.ToInt32(message.Data, 0));
                    await OutputDifferenceMsg.WriteAsync(StampFactory.Make(batteryPercent as IAcMessage), token);
                    break;
                case Autocan.DifferenceVcu.RemainSec:
                    var remainSec = new McuMsg<int>(McuMsgType.RemainSecReq,
                                                    BitConverter.ToInt32(message.Data, 0));
                    await OutputDifferenceMsg.WriteAsync(StampFactory.Make(remainSec as IAcMessage), token);
                    break;
                case Autocan.DifferenceVcu.RemainCapacity:
                    var remainMah = new McuMsg<int>(McuMsgType.RemainMAhReq,
                                                    BitConverter.ToInt32(message.Data, 0));
                    await OutputDifferenceMsg.WriteAsync(StampFactory.Make(remainMah as IAcMessage), token);
                    break;
                // Unlike the other battery values this is a two-byte short, so only Data[0] and
                // Data[1] are read. Bytes {0x10, 0x27} give 10000 on a little-endian host.
                case Autocan.DifferenceVcu.BatteryVoltage:
                    var batteryVoltage = new McuMsg<short>(McuMsgType.BatteryVoltageReq,
                                                    BitConverter.ToInt16(message.Data, 0));
                    await OutputDifferenceMsg.WriteAsync(StampFactory.Make(batteryVoltage as IAcMessage), token);
                    break;
                case Autocan.DifferenceVcu.BatteryCurrent:
                    var batteryCurrent = new McuMsg<int>(McuMsgType.BatteryCurrentReq,
                                                         BitConverter.ToInt32(message.Data, 0));
                    await OutputDifferenceMsg.WriteAsync(StampFactory.Make(batteryCurrent as IAcMessage), token);
                    break;
                // The three emergency cases reverse the State rule: only 0 means Release, and any
                // non-zero byte, 1 or 255 alike, means Stop.
                case Autocan.DifferenceVcu.HardEmergency:
                    var emergencyState = message.Data[0] == 0 ? EmergencyState.Release : EmergencyState.Stop;
                    var emergencyReq = new McuMsg<EmergencyState>(McuMsgType.EmergencyButtonReq,emergencyState);
                    await OutputDifferenceMsg.WriteAsync(StampFactory.Make(emergencyReq as IAcMessage), token);
                    break;
                case Autocan.DifferenceVcu.SoftEmergency:
                    var softEmergencyState = message.Data[0] == 0 ? EmergencyState.Release : EmergencyState.Stop;
                    var softEmergencyReq = new McuMsg<EmergencyState>(McuMsgType.SoftEmergencyReq, softEmergencyState);
                    await OutputDifferenceMsg.WriteAsync(StampFactory.Make(softEmergencyReq as IAcMessage), token);
                    break;
                case Autocan.DifferenceVcu.GamepadEmergency:
                    var gamepadEmergencyState = message.Data[0] == 0 ? EmergencyState.Release : EmergencyState.Stop;
                    var gamepadEmergencyReq = new McuMsg<EmergencyState>(McuMsgType.GamepadEmergencyReq, gamepadEmergencyState);
                    await OutputDifferenceMsg.WriteAsync(StampFactory.Make(gamepadEmergencyReq as IAcMessage), token);
                    break;
                // Passes the whole Data array on, so OdomXYData decides how many bytes are needed
                // and how they split into fields.
                case Autocan.DifferenceVcu.OdomXy:
                    var odomXY = new McuMsg<OdomXYData>(McuMsgType.OdomXY, new OdomXYData(message.Data));
                    await OutputDifferenceMsg.WriteAsync(StampFactory.Make(odomXY as IAcMessage), token);
                    break;
                case Autocan.DifferenceVcu.OdomTheta:
                    // Float payloads are four bytes from offset 0. For example, bytes {0, 0, 0x80,
                    // 0x3F} read as 1.0f on a little-endian host.
                    var odomTheta = new McuMsg<float>(McuMsgType.OdomTheta, BitConverter.ToSingle(message.Data, 0));
                    await OutputDifferenceMsg.WriteAsync(StampFactory.Make(odomTheta as IAcMessage), token);
                    break;
                case Autocan.DifferenceVcu.MaxSpeed:
                    var maxLinearVelocity = new McuMsg<float>(McuMsgType.MaxLinearVelocityReq, BitConverter.ToSingle(message.Data, 0));
                    await OutputDifferenceMsg.WriteAsync(StampFactory.Make(maxLinearVelocity as IAcMessage), token);
                    break;
                case Autocan.DifferenceVcu.MaxOmega:
                    var maxAngularVelocity = new McuMsg<float>(McuMsgType.MaxAngularVelocityReq, BitConverter.ToSingle(message.Data, 0));
                    await OutputDifferenceMsg.WriteAsync(StampFactory.Make(maxAngularVelocity as IAcMessage), token);
                    break;
                case Autocan.DifferenceVcu.RobotWidth:
                    var robotWidth = new McuMsg<float>(McuMsgType.RobotWidthReq, BitConverter.ToSingle(message.Data, 0));
                    await OutputDifferenceMsg.WriteAsync(StampFactory.Make(robotWidth as IAcMessage), token);
                    break;
                case Autocan.DifferenceVcu.WheelRadius:
                    var wheelRadius = new McuMsg<float>(McuMsgType.WheelRadiusReq, BitConverter.ToSingle(message.Data, 0));
                    await OutputDifferenceMsg.WriteAsync(StampFactory.Make(wheelRadius as IAcMessage), token);
                    break;
                // Read as a two-byte short, like BatteryVoltage, and not as an int.
                case Autocan.DifferenceVcu.CtrlPeriod:
                    var ctrlPeriod = new McuMsg<short>(McuMsgType.CtrlPeriodReq, BitConverter.ToInt16(message.Data, 0));
                    await OutputDifferenceMsg.WriteAsync(StampFactory.Make(ctrlPeriod as IAcMessage), token);
                    break;
                // Two floats packed back to back: linear velocity from bytes 0–3 and angular
                // velocity from bytes 4–7. Data needs at least eight bytes, or the ToSingle at
                // offset 4 throws.
                case Autocan.DifferenceVcu.VelFeedback:
                    var vLinerNow = BitConverter.ToSingle(message.Data, 0);
                    var vAngularNow = BitConverter.ToSingle(message.Data, 4);
                    var differenceMotion = new McuMsg<RobotDifferenceMotion>(McuMsgType.DifferenceMotionFeedback,
                                                                             new RobotDifferenceMotion(vLinerNow,
                                                                                                       vAngularNow));
                    await OutputDifferenceMsg.WriteAsync(StampFactory.Make(differenceMotion as IAcMessage), token);
                    break;
                default:
                    break;
            }
        }
        
        /// <summary>
        /// Follows the NodeType 32 decoder but matches Autocan.AckermanVcu constants and writes to
        /// OutputAckermanMsg. It has no MaxOmega case and adds MaxSteer, RobotLength, CtrlTimeout
        /// and ControllerMonitor. Its velocity feedback pairs linear speed with a steering value
        /// instead of angular velocity.
        /// </summary>
        private async Task DecodeAckermanVcuMsgAsync(Message message, CancellationToken token)
        {
            switch (message.Header.MsgType)
            {
                // Shares Autocan.State with the other decoders: a Data[0] of 255 gives Stop, and
                // anything else gives Running.
                case Autocan.State:
                    var stateReq = new McuMsg<McuState>(McuMsgType.StateReq,
                                                        message.Data[0] == 255 ? McuState.Stop : McuState.Running);
                    await OutputAckermanMsg.WriteAsync(StampFactory.Make(stateReq as IAcMessage), token);
                    break;
                case Autocan.AckermanVcu.BatteryPercent:
                    var batteryPercent = new McuMsg<int>(McuMsgType.BatteryPercentReq,
                                                         BitConverter.ToInt32(message.Data, 0));
                    await OutputAckermanMsg.WriteAsync(StampFactory.Make(batteryPercent as IAcMessage), token);
                    break;
                case Autocan.AckermanVcu.RemainSec:
                    var remainSec = new McuMsg<int>(McuMsgType.RemainSecReq,
                                                    BitConverter.ToInt32(message.Data, 0));
                    await OutputAckermanMsg.WriteAsync(StampFactory.Make(remainSec as IAcMessage), token);
                    break;
                case Autocan.AckermanVcu.RemainCapacity:
                    var remainMah = new McuMsg<int>(McuMsgType.RemainMAhReq,
                                                    BitConverter.ToInt32(message.Data, 0));
                    await OutputAckermanMsg.WriteAsync(StampFactory.Make(remainMah as IAcMessage), token);
                    break;
                // Read as a two-byte short here too, while the NodeType 18 and 17 decoders read
                // their MsgType 17 value as a four-byte float.
                case Autocan.AckermanVcu.BatteryVoltage:
                    var batteryVoltage = new McuMsg<short>(McuMsgType.BatteryVoltageReq,
                                                    BitConverter.ToInt16(message.Data, 0));
                    await OutputAckermanMsg.WriteAsync(StampFactory.Make(batteryVoltage as IAcMessage), token);
                    break;
                case Autocan.AckermanVcu.BatteryCurrent:
                    var batteryCurrent = new McuMsg<int>(McuMsgType.BatteryCurrentReq,
                                                         BitConverter.ToInt32(message.Data, 0));
                    await OutputAckermanMsg.WriteAsync(StampFactory.Make(batteryCurrent as IAcMessage), token);
                    break;
                // For all three emergency sources, a zero byte means Release and any other byte
                // means Stop.
                case Autocan.AckermanVcu.HardEmergency:
                    var emergencyState = message.Data[0] == 0 ? EmergencyState.Release : EmergencyState.Stop;
                    var emergencyReq = new McuMsg<EmergencyState>(McuMsgType.EmergencyButtonReq, emergencyState);
                    await OutputAckermanMsg.WriteAsync(StampFactory.Make(emergencyReq as IAcMessage), token);
                    break;
                case Autocan.AckermanVcu.SoftEmergency:
                    var softEmergencyState = message.Data[0] == 0 ? EmergencyState.Release : EmergencyState.Stop;
                    var softEmergencyReq = new McuMsg<EmergencyState>(McuMsgType.SoftEmergencyReq, softEmergencyState);
                    await OutputAckermanMsg.WriteAsync(StampFactory.Make(softEmergencyReq as IAcMessage), token);
                    break;
                case Autocan.AckermanVcu.GamepadEmergency:
                    var gamepadEmergencyState = message.Data[0] == 0 ? EmergencyState.Release : EmergencyState.Stop;
                    var gamepadEmergencyReq = new McuMsg<EmergencyState>(McuMsgType.GamepadEmergencyReq, gamepadEmergencyState);
                    await OutputAckermanMsg.WriteAsync(StampFactory.Make(gamepadEmergencyReq as IAcMessage), token);
                    break;
                case Autocan.AckermanVcu.MaxSpeed:
                    var maxLinearVelocity = new McuMsg<float>(McuMsgType.MaxLinearVelocityReq, BitConverter.ToSingle(message.Data, 0));
                    await OutputAckermanMsg.WriteAsync(StampFactory.Make(maxLinearVelocity as IAcMessage), token);
                    break;
                case Autocan.AckermanVcu.MaxSteer:
                    var maxSteer = new McuMsg<float>(McuMsgType.MaxSteerReq, BitConverter.ToSingle(message.Data, 0));
                    await OutputAckermanMsg.WriteAsync(StampFactory.Make(maxSteer as IAcMessage), token);
                    break;
                case Autocan.AckermanVcu.RobotWidth:
                    var robotWidth = new McuMsg<float>(McuMsgType.RobotWidthReq, BitConverter.ToSingle(message.Data, 0));
                    await OutputAckermanMsg.WriteAsync(StampFactory.Make(robotWidth as IAcMessage), token);
                    break;
                case Autocan.AckermanVcu.RobotLength:
                    var robotLength = new McuMsg<float>(McuMsgType.RobotLengthReq, BitConverter.ToSingle(message.Data, 0));
                    await OutputAckermanMsg.WriteAsync(StampFactory.Make(robotLength as IAcMessage), token);
                    break;
                case Autocan.AckermanVcu.WheelRadius:
                    var wheelRadius = new McuMsg<float>(McuMsgType.WheelRadiusReq, BitConverter.ToSingle(message.Data, 0));
                    await OutputAckermanMsg.WriteAsync(StampFactory.Make(wheelRadius as IAcMessage), token);
                    break;
                case Autocan.AckermanVcu.CtrlPeriod:
                    var ctrlPeriod = new McuMsg<short>(McuMsgType.CtrlPeriodReq, BitConverter.ToInt16(message.Data, 0));
                    await OutputAckermanMsg.WriteAsync(StampFactory.Make(ctrlPeriod as IAcMessage), token);
                    break;
                // Bytes 0–3 are linear velocity and bytes 4–7 the steering value, passed to
                // RobotAckermanMotion in that order. Fewer than eight bytes throws at the second
                // read.
                case Autocan.AckermanVcu.VelFeedback:
                    var vLinerNow = BitConverter.ToSingle(message.Data, 0);
                    var vSteerNow = BitConverter.ToSingle(message.Data, 4);
                    var AckMotion = new McuMsg<RobotAckermanMotion>(McuMsgType.AckermanMotionFeedback, 
                                                              new RobotAckermanMotion(vLinerNow, vSteerNow));
                    await OutputAckermanMsg.WriteAsync(StampFactory.Make(AckMotion as IAcMessage), token);
                    break;
                case Autocan.AckermanVcu.OdomXy:
                    var odomXY = new McuMsg<OdomXYData>(McuMsgType.OdomXY, new OdomXYData(message.Data));
                    await OutputAckermanMsg.WriteAsync(StampFactory.Make(odomXY as IAcMessage), token);
                    break;
                case Autocan.AckermanVcu.OdomTheta:
                    var odomTheta = new McuMsg<float>(McuMsgType.OdomTheta, BitConverter.ToSingle(message.Data, 0));
                    await OutputAckermanMsg.WriteAsync(StampFactory.Make(odomTheta as IAcMessage), token);
                    break;
                // Carries no payload and never reads Data, so the message is published even when
                // Data is empty.
                case Autocan.AckermanVcu.CtrlTimeout:
                    var ctrlTimeout = new McuInfoMsg(McuMsgType.CtrlTimeout);
                    await OutputAckermanMsg.WriteAsync(StampFactory.Make(ctrlTimeout as IAcMessage), token);
                    break;
                // As with OdomXy, the whole Data array goes to the CtrlMonitorMsg constructor,
                // which decides how it is parsed.
                case Autocan.AckermanVcu.ControllerMonitor:
                    var ctrlMonitor = new McuMsg<CtrlMonitorMsg>(McuMsgType.CtrlMonitor,
                                                                 new CtrlMonitorMsg(message.Data));
                    await OutputAckermanMsg.WriteAsync(StampFactory.Make(ctrlMonitor as IAcMessage), token);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Unlike the VCU decoders, this one keeps messages in raw form, copying NodeType, NodeID
        /// and MsgType from the header into each output. Only MsgType 17 and State carry a decoded
        /// value. The other handled types become AcRawInfoMessage with no payload, so their Data
        /// bytes are dropped, and any MsgType not listed is ignored.
        /// </summary>
        private async Task DecodeTcuMsgAsync(Message message, CancellationToken token)
        {
            switch (message.Header.MsgType)
            {
                // Reads MsgType 17 as a four-byte float from offset 0. The number stays in the raw
                // message, so consumers recognise it by its MsgType.
                case 17:
                    var batteryVoltage = new AcRawMessage<float>(
                                                                 message.Header.NodeType,
                                                                 message.Header.NodeID,
                                                                 message.Header.MsgType,
                                                                 BitConverter.ToSingle(message.Data, 0));
                    await OutputRawMsg.WriteAsync(StampFactory.Make(batteryVoltage as IAcRawMessage), token);
                    break;
                // Autocan.State must differ from 17, 33, 34 and 36 to 39, because C# rejects
                // duplicate case labels at compile time.
                case Autocan.State:
                    var state = message.Data[0] == 255 ? McuState.Stop : McuState.Running;
                    var stateReq = new AcRawMessage<McuState>(
                                                              message.Header.NodeType,
                                                              message.Header.NodeID,
                                                              message.Header.MsgType,
                                                              state);
                    await OutputRawMsg.WriteAsync(StampFactory.Make(stateReq as IAcRawMessage), token);
                    break;
                // Cases 34, 33 and 36 to 39 are handled alike: only the header is forwarded and
                // Data is never read, so an empty payload is accepted.
                case 34:
                    var deviceNameRsp = new AcRawInfoMessage(
                                                             message.Header.NodeType,
                                                             message.Header.NodeID,
                                                             message.Header.MsgType);
                    await OutputRawMsg.WriteAsync(StampFactory.Make(deviceNameRsp as IAcRawMessage), token);
                    break;
                case 33:
                    var versionInfoRsp = new AcRawInfoMessage(
                                                              message.Header.NodeType,
                                                              message.Header.NodeID,
                                                              message.Header.MsgType);
                    await OutputRawMsg.WriteAsync(StampFactory.Make(versionInfoRsp as IAcRawMessage), token);
                    break;
                case 36:
                    var softwareVersionRsp = new AcRawInfoMessage(
                                                                  message.Header.NodeType,
                                                                  message.Header.NodeID,
                                                                  message.Header.MsgType);
                    await OutputRawMsg.WriteAsync(StampFactory.Make(softwareVersionRsp as IAcRawMessage), token);
                    break;
                case 37:
                    var protocolVersionRsp = new AcRawInfoMessage(
                                                                  message.Header.NodeType,
                                                                  message.Header.NodeID,
                                                                  message.Header.MsgType);
                    await OutputRawMsg.WriteAsync(StampFactory.Make(protocolVersionRsp as IAcRawMessage), token);
                    break;
                case 38:
                    var hardwareVersionRsp = new AcRawInfoMessage(
                                                                  message.Header.NodeType,
                                                                  message.Header.NodeID,
                                                                  message.Header.MsgType);
                    await OutputRawMsg.WriteAsync(StampFactory.Make(hardwareVersionRsp as IAcRawMessage), token);
                    break;
                case 39:
                    var emergencyReleasedRsp = new AcRawInfoMessage(
                                                                    message.Header.NodeType,
                                                                    message.Header.NodeID,
                                                                    message.Header.MsgType);
                    await OutputRawMsg.WriteAsync(StampFactory.Make(emergencyReleasedRsp as IAcRawMessage), token);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Has the same output port and message shapes as the NodeType 18 decoder but handles fewer
        /// types: 17, State, 33 and 34. Types 36 to 39 fall to the default and are ignored here.
        /// </summary>
        private async Task DecodeEcuMsgAsync(Message message, CancellationToken token)
        {
            switch (message.Header.MsgType)
            {
                // Uses the same four-byte float read as the NodeType 18 decoder. Data shorter than
                // four bytes makes BitConverter throw.
                case 17:
                    var batteryVoltage = new AcRawMessage<float>(message.Header.NodeType,
                                                                 message.Header.NodeID,
                                                                 message.Header.MsgType,
                                                                 BitConverter.ToSingle(message.Data, 0));
                    await OutputRawMsg.WriteAsync(StampFactory.Make(batteryVoltage as IAcRawMessage), token);
                    break;
                // A 255 in Data[0] gives Stop and any other byte gives Running, wrapped as a raw
                // message together with the header fields.
                case Autocan.State:
                    var state = message.Data[0] == 255 ? McuState.Stop : McuState.Running;
                    var stateReq = new AcRawMessage<McuState>(message.Header.NodeType,
                                                              message.Header.NodeID,
                                                              message.Header.MsgType,
                                                              state);
                    await OutputRawMsg.WriteAsync(StampFactory.Make(stateReq as IAcRawMessage), token);
                    break;
                // For 33 and 34 only the header is forwarded, and any payload bytes are dropped.
                case 33:
                    var versionInfoRsp = new AcRawInfoMessage(message.Header.NodeType,
                                                              message.Header.NodeID,
                                                              message.Header.MsgType);
                    await OutputRawMsg.WriteAsync(StampFactory.Make(versionInfoRsp as IAcRawMessage), token);
                    break;
                case 34:
                    var deviceNameRsp = new AcRawInfoMessage(message.Header.NodeType,
                                                             message.Header.NodeID,
                                                             message.Header.MsgType);
                    await OutputRawMsg.WriteAsync(StampFactory.Make(deviceNameRsp as IAcRawMessage), token);
                    break;
                default:
                    break;
            }
        }
    }
}
