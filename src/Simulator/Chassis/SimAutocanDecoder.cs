/*
 * Reads stamped byte chunks from its input port, feeds them into a MessageBuffer and routes each
 * message the buffer returns to a decoder chosen by the header's node type. The decoders turn
 * messages into typed objects on four output ports. Messages without a data field become request
 * objects (McuReqMsg or AcRawReqMessage). Messages with data become motion commands, emergency
 * states or raw float readings. The buffer is only created in OnEnable, so ExecuteAsync relies on
 * the component being enabled first, and node types outside the five handled cases produce no
 * output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype;

namespace Norvilin.Robobase.Component.Simulator.Chassis
{
	[Serializable]
	public class SimAutocanDecoder : BaseComponent
	{
		/// <summary>
		/// The 1024 default is always replaced in OnEnable by the required BufferSize property.
		/// </summary>
		private int _bufferSize = 1024;
		/// <summary>
		/// Null until OnEnable runs; every ExecuteAsync call reads from it.
		/// </summary>
		private MessageBuffer _messageBuffer;

		public InputPort<Stamp<byte[]>> InputByteArray = new InputPort<Stamp<byte[]>>();
		/// <summary>
		/// Carries only broadcast soft-emergency states built from EveryType messages.
		/// </summary>
		public OutputPort<Stamp<IAcMessage>> OutputBroadMsg = new OutputPort<Stamp<IAcMessage>>();
		/// <summary>
		/// Shared by the ECU and TCU decoders, so consumers tell the sources apart by the node type
		/// stored in each raw message.
		/// </summary>
		public OutputPort<Stamp<IAcRawMessage>> OutputRawMsg = new OutputPort<Stamp<IAcRawMessage>>();
		public OutputPort<Stamp<IAcMessage>> OutputDiffMsg = new OutputPort<Stamp<IAcMessage>>();
		public OutputPort<Stamp<IAcMessage>> OutputAckermanMsg = new OutputPort<Stamp<IAcMessage>>();

		public SimAutocanDecoder()
		{
			// Declares BufferSize as a required int property, which OnEnable then reads without a
			// fallback.
			Constraints.Add(new Constraint
			{
				Type = ConstraintType.ComponentProperty,
				PropertyName = "BufferSize",
				PropertyType = typeof(int),
				Required = true
			});
		}

		protected override void OnEnable()
		{
			// Unboxing with a cast needs the stored value to be a boxed int exactly; a boxed long
			// or a string would throw InvalidCastException here.
			_bufferSize = (int) GetProperty("BufferSize");
			// A fresh buffer on each enable drops any bytes held from an earlier enabled period.
			_messageBuffer = new MessageBuffer(_bufferSize);
		}

		public override async Task ExecuteAsync(CancellationToken token)
		{
			// Each call handles exactly one incoming chunk, waiting until one arrives or the token
			// is cancelled.
			Stamp<byte[]> bytes = await InputByteArray.ReadAsync(token);
			_messageBuffer.NotifyReceived(bytes.Data, bytes.Data.Length);
			IEnumerable<Message> messages = _messageBuffer.ProcessBuffer();
			// Messages are decoded one at a time and each write is awaited, so outputs keep the
			// order in which the buffer returned the messages.
			foreach (Message message in messages)
			{
				// No default branch: a message whose node type matches none of these cases is
				// skipped without any output.
				switch (message.Header.NodeType)
				{
					case Autocan.AckermanVcu.Type:
						await DecodeAckermanVcuMsgAsync(message, token);
						break;
					case Autocan.Ecu.Type:
						await DecodeEcuMsgAsync(message, token);
						break;
					case Autocan.Tcu.Type:
						await DecodeTcuMsgAsync(message, token);
						break;
					case Autocan.DifferenceVcu.Type:
						await DecodeDiffVcuMsgAsync(message, token);
						break;
					case Autocan.EveryType:
						await DecodeBroadMsgAsync(message, token);
						break;
				}
			}
		}

		private async Task DecodeBroadMsgAsync(Message message, CancellationToken token)
		{
			// Only the Emerge message type is decoded for broadcasts; other broadcast types are
			// ignored.
			if (message.Header.MsgType == Autocan.Emerge)
			{
				// The first data byte decides the state: 0xFF gives Stop, and any other value, for
				// example 0x00 or 0x01, gives Running. An empty payload would throw
				// IndexOutOfRangeException.
				McuState state = message.Data[0] == byte.MaxValue ? McuState.Stop : McuState.Running;
				var msg = new BroadMsg<McuState>(BroadMsgType.SoftEmergencySet, state);
				await OutputBroadMsg.WriteAsync(StampFactory.Make<IAcMessage>(msg), token);
			}
		}

		private async Task DecodeAckermanVcuMsgAsync(Message message, CancellationToken token)
		{
			// The data-field flag separates commands that carry values from requests that carry
			// none, and most cases below are guarded on it.
			bool dataField = message.Header.DataField;
			switch (message.Header.MsgType)
			{
				// MotionCtrl uses an inner if instead of a when guard, so a MotionCtrl header
				// without data still matches here and emits nothing.
				case Autocan.AckermanVcu.MotionCtrl:
					if (dataField)
					{
						// The constructor gets the whole payload as its first argument and a copy
						// of bytes 4 to 7 as its second. For an 8-byte payload the second array
						// holds indexes 4, 5, 6 and 7. A payload shorter than 8 bytes gives a
						// shorter second array, because Take does not pad.
						var motion = new RobotAckermanMotion(message.Data,
							message.Data.Skip(4).Take(4).ToArray());
						var msg = new McuMsg<RobotAckermanMotion>(McuMsgType.AckermanMotionCtrl, motion);
						await OutputAckermanMsg.WriteAsync(StampFactory.Make<IAcMessage>(msg), token);
					}

					break;
				// Each request case matches only without a data field; the same message type with
				// data matches no case and is dropped.
				case Autocan.AckermanVcu.ResetOdom when !dataField:
					await OutputAckermanMsg.WriteAsync(StampFactory.Make<IAcMessage>(
							new McuReqMsg(McuMsgType.ResetOdom)),
						token);
					break;
				case Autocan.AckermanVcu.BatteryPercent when !dataField:
					await OutputAckermanMsg.WriteAsync(StampFactory.Make<IAcMessage>(
							new McuReqMsg(McuMsgType.BatteryPercentReq)),
						token);
					break;
				case Autocan.AckermanVcu.RemainSec when !dataField:
					await OutputAckermanMsg.WriteAsync(StampFactory.Make<IAcMessage>(
							new McuReqMsg(McuMsgType.RemainSecReq)),
						token);
					break;
				case Autocan.AckermanVcu.RemainCapacity when !dataField:
					await OutputAckermanMsg.WriteAsync(StampFactory.Make<IAcMessage>(
							new McuReqMsg(McuMsgType.RemainMAhReq)),
						token);
					break;
				case Autocan.AckermanVcu.BatteryVoltage when !dataField:
					await OutputAckermanMsg.WriteAsync(StampFactory.Make<IAcMessage>(
							new McuReqMsg(McuMsgType.BatteryVoltageReq)),
						token);
					break;
				case Autocan.AckermanVcu.BatteryCurrent when !dataField:
					await OutputAckermanMsg.WriteAsync(StampFactory.Make<IAcMessage>(
							new McuReqMsg(McuMsgType.BatteryCurrentReq)),
						token);
					break;
				case Autocan.AckermanVcu.HardEmergency when !dataField:
					await OutputAckermanMsg.WriteAsync(StampFactory.Make<IAcMessage>(
							new McuReqMsg(McuMsgType.EmergencyButtonReq)),
						token);
					break;
				case Autocan.AckermanVcu.SoftEmergency when !dataField:
					await OutputAckermanMsg.WriteAsync(StampFactory.Make<IAcMessage>(
							new McuReqMsg(McuMsgType.SoftEmergencyReq)),
						token);
					break;
				case Autocan.AckermanVcu.GamepadEmergency when !dataField:
					await OutputAckermanMsg.WriteAsync(
						StampFactory.Make<IAcMessage>(new McuReqMsg(McuMsgType.GamepadEmergencyReq)),
						token);
					break;
				case Autocan.AckermanVcu.MaxSpeed when !dataField:
					await OutputAckermanMsg.WriteAsync(StampFactory.Make<IAcMessage>(
							new McuReqMsg(McuMsgType.MaxLinearVelocityReq)),
						token);
					break;
				case Autocan.AckermanVcu.MaxSteer when !dataField:
					await OutputAckermanMsg.WriteAsync(StampFactory.Make<IAcMessage>(
							new McuReqMsg(McuMsgType.MaxSteerReq)),
						token);
					break;
				case Autocan.AckermanVcu.RobotWidth when !dataField:
					await OutputAckermanMsg.WriteAsync(
						StampFactory.Make<IAcMessage>(new McuReqMsg(McuMsgType.RobotWidthReq)),
						token);
					break;
				case Autocan.AckermanVcu.RobotLength when !dataField:
					await OutputAckermanMsg.WriteAsync(
						StampFactory.Make<IAcMessage>(new McuReqMsg(McuMsgType.RobotLengthReq)),
						token);
					break;
				case Autocan.AckermanVcu.WheelRadius when !dataField:
					await OutputAckermanMsg.WriteAsync(
						StampFactory.Make<IAcMessage>(new McuReqMsg(McuMsgType.WheelRadiusReq)),
						token);
					break;
				// State comes from the shared Autocan constants, not the Ackerman set, so the same
				// value is also matched in the difference decoder.
				case Autocan.State when !dataField:
					await OutputAckermanMsg.WriteAsync(
						StampFactory.Make<IAcMessage>(new McuReqMsg(McuMsgType.StateReq)),
						token);
					break;
				case Autocan.AckermanVcu.CtrlPeriod when !dataField:
					await OutputAckermanMsg.WriteAsync(
						StampFactory.Make<IAcMessage>(new McuReqMsg(McuMsgType.CtrlPeriodReq)),
						token);
					break;
				// Emerge with data uses the same 0xFF rule as the broadcast path but emits an
				// McuMsg on the Ackerman port instead of a BroadMsg.
				case Autocan.Emerge when dataField:
					McuState state = message.Data[0] == byte.MaxValue ? McuState.Stop : McuState.Running;
					var stateMsg = new McuMsg<McuState>(McuMsgType.SoftEmergencySet, state);
					await OutputAckermanMsg.WriteAsync(StampFactory.Make<IAcMessage>(stateMsg), token);
					break;
			}
		}

		/// <summary>
		/// Follows the same structure as the Ackerman decoder but writes to OutputDiffMsg. It maps
		/// MaxOmega to an angular velocity request and has no RobotLength or MaxSteer case.
		/// </summary>
		private async Task DecodeDiffVcuMsgAsync(Message message, CancellationToken token)
		{
			bool dataField = message.Header.DataField;
			switch (message.Header.MsgType)
			{
				case Autocan.DifferenceVcu.MotionCtrl:
					if (dataField)
					{
						// Splits the payload the same way as the Ackerman motion: the full array
						// first, then bytes 4 to 7.
						var motion = new RobotDifferenceMotion(message.Data,
							message.Data.Skip(4).Take(4).ToArray());
						var msg = new McuMsg<RobotDifferenceMotion>(McuMsgType.DifferenceMotionCtrl, motion);
						await OutputDiffMsg.WriteAsync(StampFactory.Make<IAcMessage>(msg), token);
					}

					break;
				case Autocan.DifferenceVcu.ResetOdom when !dataField:
					await OutputDiffMsg.WriteAsync(StampFactory.Make<IAcMessage>(
							new McuReqMsg(McuMsgType.ResetOdom)),
						token);
					break;
				case Autocan.DifferenceVcu.BatteryPercent when !dataField:
					await OutputDiffMsg.WriteAsync(StampFactory.Make<IAcMessage>(
							new McuReqMsg(McuMsgType.BatteryPercentReq)),
						token);
					break;
				case Autocan.DifferenceVcu.RemainSec when !dataField:
					await OutputDiffMsg.WriteAsync(StampFactory.Make<IAcMessage>(
							new McuReqMsg(McuMsgType.RemainSecReq)),
						token);
					break;
				case Autocan.DifferenceVcu.RemainCapacity when !dataField:
					await OutputDiffMsg.WriteAsync(StampFactory.Make<IAcMessage>(
							new McuReqMsg(McuMsgType.RemainMAhReq)),
						token);
					break;
				case Autocan.DifferenceVcu.BatteryVoltage when !dataField:
					await OutputDiffMsg.WriteAsync(StampFactory.Make<IAcMessage>(
							new McuReqMsg(McuMsgType.BatteryVoltageReq)),
						token);
					break;
				case Autocan.DifferenceVcu.BatteryCurrent when !dataField:
					await OutputDiffMsg.WriteAsync(StampFactory.Make<IAcMessage>(
							new McuReqMsg(McuMsgType.BatteryCurrentReq)),
						token);
					break;
				case Autocan.DifferenceVcu.HardEmergency when !dataField:
					await OutputDiffMsg.WriteAsync(StampFactory.Make<IAcMessage>(
							new McuReqMsg(McuMsgType.EmergencyButtonReq)),
						token);
					break;
				case Autocan.DifferenceVcu.SoftEmergency when !dataField:
					await OutputDiffMsg.WriteAsync(StampFactory.Make<IAcMessage>(
							new McuReqMsg(McuMsgType.SoftEmergencyReq)),
						token);
					break;
				case Autocan.DifferenceVcu.GamepadEmergency when !dataField:
					await OutputDiffMsg.WriteAsync(
						StampFactory.Make<IAcMessage>(new McuReqMsg(McuMsgType.GamepadEmergencyReq)),
						token);
					break;
				case Autocan.DifferenceVcu.MaxSpeed when !dataField:
					await OutputDiffMsg.WriteAsync(StampFactory.Make<IAcMessage>(
							new McuReqMsg(McuMsgType.MaxLinearVelocityReq)),
						token);
					break;
				case Autocan.DifferenceVcu.MaxOmega when !dataField:
					await OutputDiffMsg.WriteAsync(StampFactory.Make<IAcMessage>(
							new McuReqMsg(McuMsgType.MaxAngularVelocityReq)),
						token);
					break;
				case Autocan.DifferenceVcu.RobotWidth when !dataField:
					await OutputDiffMsg.WriteAsync(
						StampFactory.Make<IAcMessage>(new McuReqMsg(McuMsgType.RobotWidthReq)),
						token);
					break;
				case Autocan.DifferenceVcu.WheelRadius when !dataField:
					await OutputDiffMsg.WriteAsync(
						StampFactory.Make<IAcMessage>(new McuReqMsg(McuMsgType.WheelRadiusReq)),
						token);
					break;
				case Autocan.State when !dataField:
					await OutputDiffMsg.WriteAsync(
						StampFactory.Make<IAcMessage>(new McuReqMsg(McuMsgType.StateReq)),
						token);
					break;
				case Autocan.DifferenceVcu.CtrlPeriod when !dataField:
					await OutputDiffMsg.WriteAsync(
						StampFactory.Make<IAcMessage>(new McuReqMsg(McuMsgType.CtrlPeriodReq)),
						token);
					break;
				case Autocan.Emerge when dataField:
					McuState state = message.Data[0] == byte.MaxValue ? McuState.Stop : McuState.Running;
					var stateMsg = new McuMsg<McuState>(McuMsgType.SoftEmergencySet, state);
					await OutputDiffMsg.WriteAsync(StampFactory.Make<IAcMessage>(stateMsg), token);
					break;
			}
		}

		/// <summary>
		/// Unlike the VCU decoders, this does not translate requests into McuMsgType values; it
		/// forwards the raw node type, node ID and message type.
		/// </summary>
		private async Task DecodeEcuMsgAsync(Message message, CancellationToken token)
		{
			bool dataField = message.Header.DataField;
			byte nodeType = message.Header.NodeType;
			byte nodeId = message.Header.NodeID;
			byte msgType = message.Header.MsgType;
			if (dataField)
			{
				// Among data-carrying ECU messages only message type 1 is decoded; any other type
				// with data produces no output.
				switch (msgType)
				{
					case 1:
						var msgHall = new AcRawMessage<float>(nodeType, nodeId, msgType,
							BitConverter.ToSingle(message.Data, 0));
						await OutputRawMsg.WriteAsync(StampFactory.Make<IAcRawMessage>(msgHall), token);
						break;
				}
			}
			else
			{
				// Every ECU message without data is forwarded as a request, whatever its message
				// type.
				await OutputRawMsg.WriteAsync(StampFactory.Make<IAcRawMessage>(
						new AcRawReqMessage(nodeType, nodeId, msgType)),
					token);
			}
		}

		/// <summary>
		/// Same shape as the ECU decoder. Data-carrying type 1 becomes a float reading, and every
		/// message without data becomes a raw request on the shared raw port.
		/// </summary>
		private async Task DecodeTcuMsgAsync(Message message, CancellationToken token)
		{
			bool dataField = message.Header.DataField;
			byte nodeType = message.Header.NodeType;
			byte nodeId = message.Header.NodeID;
			byte msgType = message.Header.MsgType;
			if (dataField)
			{
				switch (msgType)
				{
					case 1:
						var msgMethaneValue = new AcRawMessage<float>(nodeType, nodeId, msgType,
							BitConverter.ToSingle(message.Data, 0));
						await OutputRawMsg.WriteAsync(
							StampFactory.Make<IAcRawMessage>(msgMethaneValue), token);
						break;
				}
			}
			else
			{
				await OutputRawMsg.WriteAsync(StampFactory.Make<IAcRawMessage>(
						new AcRawReqMessage(nodeType, nodeId, msgType)),
					token);
			}
		}
	}
}
