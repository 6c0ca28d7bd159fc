/*
 * Turns chassis messages from four input ports into serialized Autocan frames on the single
 * byte-array output, simulating what an Ackerman VCU, a differential VCU and a broadcast node
 * would put on the bus. ExecuteAsync waits on all four inputs, reads one message from whichever
 * becomes ready first, and hands its payload to the matching encoder. Each encoder picks the
 * frame's type, id and command from the message kind and converts the content to a byte payload.
 * It then calls PackCommandToSerialAsync, or PackInfoToSerialAsync for frames that carry no
 * payload. Message kinds an encoder has no case for produce no output.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Communication;
using Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype;

namespace Norvilin.Robobase.Component.Simulator.Chassis
{
    /// <summary>
    /// Holds no state of its own between calls, so each ExecuteAsync call depends only on what is
    /// waiting on the ports.
    /// </summary>
    [Serializable]
    public class SimAutocanEncoder : BaseComponent
    {
        /// <summary>
        /// Only a BroadMsgType of SoftEmergencySet on this port produces a frame.
        /// </summary>
        public InputPort<Stamp<IAcMessage>> InputBroadMsg = new InputPort<Stamp<IAcMessage>>();
        /// <summary>
        /// Raw messages that already carry their own type, id and command; the payload is chosen
        /// from the content's runtime type.
        /// </summary>
        public InputPort<Stamp<IAcRawMessage>> InputRawMsg = new InputPort<Stamp<IAcRawMessage>>();
        /// <summary>
        /// Messages on this port are encoded with the Ackerman VCU node type and node id 0.
        /// </summary>
        public InputPort<Stamp<IAcMessage>> InputAckermanVcuMsg = new InputPort<Stamp<IAcMessage>>();
        /// <summary>
        /// Messages on this port are encoded with the differential VCU node type and node id 0.
        /// </summary>
        public InputPort<Stamp<IAcMessage>> InputDiffVcuMsg = new InputPort<Stamp<IAcMessage>>();

        /// <summary>
        /// Every encoded frame leaves through this port as the bytes returned by Message.as_bytes.
        /// </summary>
        public OutputPort<Stamp<byte[]>> OutputByteArray = new OutputPort<Stamp<byte[]>>();

        /// <summary>
        /// Handles one message per call: the wait tasks for the inputs that did not win are
        /// discarded, and the next call creates fresh ones. A message is taken from its port only
        /// by the ReadAsync in the chosen branch.
        /// </summary>
        public override async Task ExecuteAsync(CancellationToken token)
        {
            var readAckermanVcuMsg = this.InputAckermanVcuMsg.WaitToReadAsync(token);
            var readDiffVcuMsg = this.InputDiffVcuMsg.WaitToReadAsync(token);
            var readBroadMsg = this.InputBroadMsg.WaitToReadAsync(token);
            var readDebugMsg = this.InputRawMsg.WaitToReadAsync(token);

            //为了性能，以下代码只执行其中一个任务

            var task = await Task.WhenAny(
                readAckermanVcuMsg,
                readDiffVcuMsg,
                readBroadMsg,
                readDebugMsg
            );

            // Task.WhenAny returns the completed task object itself, so a reference comparison
            // against each wait task identifies the ready input.
            if (task == readAckermanVcuMsg)
            {
                //阿克曼vcu消息编码
                var res = await this.InputAckermanVcuMsg.ReadAsync(token);
                // Only the payload inside the Stamp is passed on to the encoder.
                await this.AckermanVcuMsgEncodeAsync(res.Data, token);
            }
            else if (task == readDiffVcuMsg)
            {
                //差速vcu消息编码
                var res = await this.InputDiffVcuMsg.ReadAsync(token);
                await this.DiffVcuMsgEncodeAsync(res.Data, token);
            }
            else if (task == readBroadMsg)
            {
                //广播消息编码
                var res = await this.InputBroadMsg.ReadAsync(token);
                await this.BroadMsgEncodeAsync(res.Data, token);
            }
            else if (task == readDebugMsg)
            {
                //调试消息编码
                var res = await this.InputRawMsg.ReadAsync(token);
                await this.DebugMsgEncodeAsync(res.Data, token);
            }
        }

        /// <summary>
        /// Maps each McuMsgType to an Ackerman VCU command with node id 0. The payload width
        /// follows the cast applied to msg.Content, so the content must be boxed as exactly that
        /// type; for example, a boxed long in an int case throws InvalidCastException.
        /// </summary>
        private async Task AckermanVcuMsgEncodeAsync(IAcMessage msg, CancellationToken token)
        {
            // Because this is a type pattern, a msg.Type that is not an McuMsgType matches nothing
            // and no frame is sent.
            switch (msg.Type)
            {
                case McuMsgType type:
                    {
                        switch (type)
                        {
                            // State frames use the shared Autocan.State command rather than a
                            // VCU-specific one. The payload is 8 bytes: the node state in the
                            // first byte and zeros after it. Only McuState.Stop maps to Stop;
                            // every other McuState reports Running.
                            case McuMsgType.StateReq:
                                {
                                    Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype.Autocan.NodeState mcuState =
                                        (McuState)msg.Content == McuState.Stop ? Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype.Autocan.NodeState.Stop : Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype.Autocan.NodeState.Running;
                                    await this.PackCommandToSerialAsync(Autocan.AckermanVcu.Type, 0, Autocan.State, new byte[] { (byte)mcuState, 0, 0, 0, 0, 0, 0, 0 }, token);
                                    break;
                                }
                            case McuMsgType.BatteryPercentReq:
                                // BitConverter.GetBytes on an int yields 4 bytes in host byte
                                // order; for example, 85 becomes {85,0,0,0} on a little-endian
                                // host.
                                await this.PackCommandToSerialAsync(Autocan.AckermanVcu.Type, 0, Autocan.AckermanVcu.BatteryPercent, BitConverter.GetBytes((int)msg.Content), token);
                                break;
                            case McuMsgType.RemainSecReq:
                                await this.PackCommandToSerialAsync(Autocan.AckermanVcu.Type, 0, Autocan.AckermanVcu.RemainSec, BitConverter.GetBytes((int)msg.Content), token);
                                break;
                            case McuMsgType.RemainMAhReq:
                                await this.PackCommandToSerialAsync(Autocan.AckermanVcu.Type, 0, Autocan.AckermanVcu.RemainCapacity, BitConverter.GetBytes((int)msg.Content), token);
                                break;
                            case McuMsgType.BatteryVoltageReq:
                                // Voltage is cast to short, so this payload is only 2 bytes,
                                // unlike the 4-byte int fields around it.
                                await this.PackCommandToSerialAsync(Autocan.AckermanVcu.Type, 0, Autocan.AckermanVcu.BatteryVoltage, BitConverter.GetBytes((short)msg.Content), token);
                                break;
                            case McuMsgType.BatteryCurrentReq:
                                await this.PackCommandToSerialAsync(Autocan.AckermanVcu.Type, 0, Autocan.AckermanVcu.BatteryCurrent, BitConverter.GetBytes((int)msg.Content), token);
                                break;
                            case McuMsgType.EmergencyButtonReq:
                                {
                                    // Collapses the emergency state to 0 or 1 and sends it as a
                                    // 4-byte int: underlying value 0 stays 0, and any other value,
                                    // e.g. 2, becomes 1.
                                    var temp = (int)(EmergencyState)msg.Content == 0 ? 0 : 1;
                                    await this.PackCommandToSerialAsync(Autocan.AckermanVcu.Type, 0, Autocan.AckermanVcu.HardEmergency, BitConverter.GetBytes(temp), token);
                                    break;
                                }
                            case McuMsgType.SoftEmergencyReq:
                                {
                                    var temp = (int)(EmergencyState)msg.Content == 0 ? 0 : 1;
                                    await this.PackCommandToSerialAsync(Autocan.AckermanVcu.Type, 0, Autocan.AckermanVcu.SoftEmergency, BitConverter.GetBytes(temp), token);
                                    break;
                                }
                            case McuMsgType.GamepadEmergencyReq:
                                {
                                    var temp = (int)(EmergencyState)msg.Content == 0 ? 0 : 1;
                                    await this.PackCommandToSerialAsync(Autocan.AckermanVcu.Type, 0, Autocan.AckermanVcu.GamepadEmergency, BitConverter.GetBytes(temp), token);
                                    break;
                                }
                            case McuMsgType.MaxLinearVelocityReq:
                                // Float parameters go out as 4-byte single-precision values; a
                                // boxed double in the content would fail this unboxing.
                                await this.PackCommandToSerialAsync(Autocan.AckermanVcu.Type, 0, Autocan.AckermanVcu.MaxSpeed, BitConverter.GetBytes((float)msg.Content), token);
                                break;
                            case McuMsgType.MaxSteerReq:
                                await this.PackCommandToSerialAsync(Autocan.AckermanVcu.Type, 0, Autocan.AckermanVcu.MaxSteer, BitConverter.GetBytes((float)msg.Content), token);
                                break;
                            case McuMsgType.RobotWidthReq:
                                await this.PackCommandToSerialAsync(Autocan.AckermanVcu.Type, 0, Autocan.AckermanVcu.RobotWidth, BitConverter.GetBytes((float)msg.Content), token);
                                break;
                            case McuMsgType.RobotLengthReq:
                                await this.PackCommandToSerialAsync(Autocan.AckermanVcu.Type, 0, Autocan.AckermanVcu.RobotLength, BitConverter.GetBytes((float)msg.Content), token);
                                break;
                            case McuMsgType.WheelRadiusReq:
                                await this.PackCommandToSerialAsync(Autocan.AckermanVcu.Type, 0, Autocan.AckermanVcu.WheelRadius, BitConverter.GetBytes((float)msg.Content), token);
                                break;
                            case McuMsgType.CtrlPeriodReq:
                                // The control period is sent as a 2-byte short, like the battery
                                // voltage.
                                await this.PackCommandToSerialAsync(Autocan.AckermanVcu.Type, 0, Autocan.AckermanVcu.CtrlPeriod, BitConverter.GetBytes((short)msg.Content), token);
                                break;
                            case McuMsgType.OdomXY:
                                {
                                    // Composite odometry, monitor and feedback types serialize
                                    // themselves through ToByteArray, so their byte layout is
                                    // defined by those types, not here.
                                    var temp = (OdomXYData)msg.Content;
                                    await this.PackCommandToSerialAsync(Autocan.AckermanVcu.Type, 0, Autocan.AckermanVcu.OdomXy, temp.ToByteArray(), token);
                                    break;
                                }
                            case McuMsgType.OdomTheta:
                                await this.PackCommandToSerialAsync(Autocan.AckermanVcu.Type, 0, Autocan.AckermanVcu.OdomTheta, BitConverter.GetBytes((float)msg.Content), token);
                                break;
                            case McuMsgType.CtrlTimeout:
                                // CtrlTimeout is the only Ackerman case sent as an info frame,
                                // which carries no payload.
                                await this.PackInfoToSerialAsync(Autocan.AckermanVcu.Type, 0, Autocan.AckermanVcu.CtrlTimeout, token);
                                break;
                            case McuMsgType.CtrlMonitor:
                                {
                                    var temp = (CtrlMonitorMsg)msg.Content;
                                    await this.PackCommandToSerialAsync(Autocan.AckermanVcu.Type, 0, Autocan.AckermanVcu.ControllerMonitor, temp.ToByteArray(), token);
                                    break;
                                }
                            case McuMsgType.AckermanMotionFeedback:
                                {
                                    var temp = (RobotAckermanMotion)msg.Content;
                                    await this.PackCommandToSerialAsync(Autocan.AckermanVcu.Type, 0, Autocan.AckermanVcu.VelFeedback, temp.ToByteArray(), token);
                                    break;
                                }
                        }
                        // Leaves the outer case; McuMsgType values with no case above, such as
                        // MaxAngularVelocityReq or DifferenceMotionFeedback, are dropped without
                        // output.
                        break;
                    }
            }
        }

        /// <summary>
        /// Same mapping as the Ackerman encoder, but with the differential VCU's node type and
        /// commands. It adds MaxAngularVelocityReq and DifferenceMotionFeedback. It has no cases
        /// for MaxSteerReq, RobotLengthReq, CtrlTimeout, CtrlMonitor or AckermanMotionFeedback, so
        /// those messages are dropped.
        /// </summary>
        private async Task DiffVcuMsgEncodeAsync(IAcMessage msg, CancellationToken token)
        {
            switch (msg.Type)
            {
                case McuMsgType type:
                    {
                        switch (type)
                        {
                            case McuMsgType.StateReq:
                                {
                                    Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype.Autocan.NodeState mcuState =
                                        (McuState)msg.Content == McuState.Stop ? Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype.Autocan.NodeState.Stop : Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype.Autocan.NodeState.Running;
                                    // The state frame again uses the shared Autocan.State command,
                                    // here under the differential VCU type, with the same 8-byte
                                    // layout.
                                    await this.PackCommandToSerialAsync(Autocan.DifferenceVcu.Type, 0, Autocan.State, new byte[] { (byte)mcuState, 0, 0, 0, 0, 0, 0, 0 }, token);
                                    break;
                                }
                            case McuMsgType.BatteryPercentReq:
                                await this.PackCommandToSerialAsync(Autocan.DifferenceVcu.Type, 0, Autocan.DifferenceVcu.BatteryPercent, BitConverter.GetBytes((int)msg.Content), token);
                                break;
                            case McuMsgType.RemainSecReq:
                                await this.PackCommandToSerialAsync(Autocan.DifferenceVcu.Type, 0, Autocan.DifferenceVcu.RemainSec, BitConverter.GetBytes((int)msg.Content), token);
                                break;
                            case McuMsgType.RemainMAhReq:
                                await this.PackCommandToSerialAsync(Autocan.DifferenceVcu.Type, 0, Autocan.DifferenceVcu.RemainCapacity, BitConverter.GetBytes((int)msg.Content), token);
                                break;
                            case McuMsgType.BatteryVoltageReq:
                                await this.PackCommandToSerialAsync(Autocan.DifferenceVcu.Type, 0, Autocan.DifferenceVcu.BatteryVoltage, BitConverter.GetBytes((short)msg.Content), token);
                                break;
                            case McuMsgType.BatteryCurrentReq:
                                await this.PackCommandToSerialAsync(Autocan.DifferenceVcu.Type, 0, Autocan.DifferenceVcu.BatteryCurrent, BitConverter.GetBytes((int)msg.Content), token);
                                break;
                            case McuMsgType.EmergencyButtonReq:
                                {
                                    var temp = (int)(EmergencyState)msg.Content == 0 ? 0 : 1;
                                    await this.PackCommandToSerialAsync(Autocan.DifferenceVcu.Type, 0, Autocan.DifferenceVcu.HardEmergency, BitConverter.GetBytes(temp), token);
                                    break;
                                }
                            case McuMsgType.SoftEmergencyReq:
                                {
                                    var temp = (int)(EmergencyState)msg.Content == 0 ? 0 : 1;
                                    await this.PackCommandToSerialAsync(Autocan.DifferenceVcu.Type, 0, Autocan.DifferenceVcu.SoftEmergency, BitConverter.GetBytes(temp), token);
                                    break;
                                }
                            case McuMsgType.GamepadEmergencyReq:
                                {
                                    var temp = (int)(EmergencyState)msg.Content == 0 ? 0 : 1;
                                    await this.PackCommandToSerialAsync(Autocan.DifferenceVcu.Type, 0, Autocan.DifferenceVcu.GamepadEmergency, BitConverter.GetBytes(temp), token);
                                    break;
                                }
                            case McuMsgType.MaxLinearVelocityReq:
                                await this.PackCommandToSerialAsync(Autocan.DifferenceVcu.Type, 0, Autocan.DifferenceVcu.MaxSpeed, BitConverter.GetBytes((float)msg.Content), token);
                                break;
                            case McuMsgType.MaxAngularVelocityReq:
                                // Maximum angular velocity exists only on the differential chassis
                                // and is sent as a 4-byte float.
                                await this.PackCommandToSerialAsync(Autocan.DifferenceVcu.Type, 0, Autocan.DifferenceVcu.MaxOmega, BitConverter.GetBytes((float)msg.Content), token);
                                break;
                            case McuMsgType.RobotWidthReq:
                                await this.PackCommandToSerialAsync(Autocan.DifferenceVcu.Type, 0, Autocan.DifferenceVcu.RobotWidth, BitConverter.GetBytes((float)msg.Content), token);
                                break;
                            case McuMsgType.WheelRadiusReq:
                                await this.PackCommandToSerialAsync(Autocan.DifferenceVcu.Type, 0, Autocan.DifferenceVcu.WheelRadius, BitConverter.GetBytes((float)msg.Content), token);
                                break;
                            case McuMsgType.CtrlPeriodReq:
                                await this.PackCommandToSerialAsync(Autocan.DifferenceVcu.Type, 0, Autocan.DifferenceVcu.CtrlPeriod, BitConverter.GetBytes((short)msg.Content), token);
                                break;
                            case McuMsgType.OdomXY:
                                {
                                    var temp = (OdomXYData)msg.Content;
                                    await this.PackCommandToSerialAsync(Autocan.DifferenceVcu.Type, 0, Autocan.DifferenceVcu.OdomXy, temp.ToByteArray(), token);
                                    break;
                                }
                            case McuMsgType.OdomTheta:
                                await this.PackCommandToSerialAsync(Autocan.DifferenceVcu.Type, 0, Autocan.DifferenceVcu.OdomTheta, BitConverter.GetBytes((float)msg.Content), token);
                                break;
                            case McuMsgType.DifferenceMotionFeedback:
                                {
                                    var temp = (RobotDifferenceMotion)msg.Content;
                                    // Differential motion feedback supplies its own byte layout
                                    // through ToByteArray, just as the Ackerman feedback does.
                                    await this.PackCommandToSerialAsync(Autocan.DifferenceVcu.Type, 0, Autocan.DifferenceVcu.VelFeedback, temp.ToByteArray(), token);
                                    break;
                                }
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// The broadcast stop uses type 63, id 0x0F and command 255. Only BroadMsgType.SoftEmergencySet is
        /// encoded.
        /// </summary>
        private async Task BroadMsgEncodeAsync(Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype.IAcMessage msg, CancellationToken token)
        {
            // Although the message kind is an emergency set, the content is unboxed as McuState:
            // McuState.Stop becomes NodeState.Stop and anything else becomes Running. A msg.Type
            // that is not a BroadMsgType sends nothing.
            switch (msg.Type)
            {
                case BroadMsgType type:
                    {
                        switch (type)
                        {
                            case BroadMsgType.SoftEmergencySet:
                                {
                                    Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype.Autocan.NodeState mcuState =
                                        (McuState)msg.Content == McuState.Stop ? Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype.Autocan.NodeState.Stop : Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype.Autocan.NodeState.Running;
                                    // The frame is addressed with Autocan.EveryType and
                                    // Autocan.EveryIndex and the Emerge command instead of a VCU
                                    // type and id 0. The payload uses the same 8-byte state layout
                                    // as the VCU state frames.
                                    await this.PackCommandToSerialAsync(Autocan.EveryType, Autocan.EveryIndex, Autocan.Emerge, new byte[] { (byte)mcuState, 0, 0, 0, 0, 0, 0, 0 }, token);
                                    break;
                                }

                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// Content of any runtime type other than null, float or McuState, e.g. a boxed int or
        /// double, matches no branch, and nothing is written.
        /// </summary>
        private async Task DebugMsgEncodeAsync(Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype.IAcRawMessage msg, CancellationToken token)
        {
            if (msg.Content == null)
            {
                // Null content means an info frame with no payload.
                await this.PackInfoToSerialAsync(msg.Type, msg.Id, msg.Cmd, token);
            }
            else if (msg.Content is float)
            {
                // Only a boxed float matches here, and its 4 bytes are sent in host byte order.
                await this.PackCommandToSerialAsync(msg.Type, msg.Id, msg.Cmd, BitConverter.GetBytes((float)msg.Content), token);
            }
            else if (msg.Content is McuState state)
            {
                Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype.Autocan.NodeState mcuState = 
                    state == McuState.Stop ? Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype.Autocan.NodeState.Stop : Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype.Autocan.NodeState.Running;
                
                // Uses the same 8-byte state layout as the VCU state frames, with the state in the
                // first byte.
                await this.PackCommandToSerialAsync(msg.Type, msg.Id, msg.Cmd, new byte[] { (byte)mcuState, 0, 0, 0, 0, 0, 0, 0 }, token);
            }
        }

        /// <summary>
        /// Wraps the serialized Message bytes in a Stamp from StampFactory and awaits the write, so
        /// encoding does not finish until OutputByteArray accepts the frame.
        /// </summary>
        private async Task PackCommandToSerialAsync(byte type, byte id, byte cmd, byte[] data, CancellationToken token)
        {
            Message message = Message.Create(0, true, 3, type, id, cmd, data);
            await this.OutputByteArray.WriteAsync(StampFactory.Make<byte[]>(message.as_bytes()), token);
        }

        private async Task PackInfoToSerialAsync(byte type, byte id, byte cmd, CancellationToken token)
        {
            // Differs from PackCommandToSerialAsync only in passing false as the second argument
            // and null as the data.
            Message message = Message.Create(0, false, 3, type, id, cmd, null);
            await this.OutputByteArray.WriteAsync(StampFactory.Make<byte[]>(message.as_bytes()), token);
        }
    }
}
