/*
 * Turns control, steering and IO command messages into 8-byte CAN frames on one shared output.
 * Each call to ExecuteAsync waits on all three inputs and serves whichever becomes readable first.
 * It writes that command type's heartbeat counter into the command, serialises it and publishes
 * one frame, then returns. The waits on the other inputs are left pending, and their messages are
 * read on a later call.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Communication;
using Norvilin.Robobase.Component.Driver.WellanixChassis.DataType;

namespace Norvilin.Robobase.Component.Driver.WellanixChassis
{
    [Serializable]
    public class WellanixCmdEncoder : BaseComponent
    {
        public InputPort<Stamp<CtrlCmd>> InputCtrlCmd = new InputPort<Stamp<CtrlCmd>>();
        public InputPort<Stamp<SteeringCtrlCmd>> InputSteeringCtrlCmd = new InputPort<Stamp<SteeringCtrlCmd>>();
        public InputPort<Stamp<IoCmd>> InputIoCmd = new InputPort<Stamp<IoCmd>>();

        public OutputPort<Stamp<CanFrame>> OutputCanFrame = new OutputPort<Stamp<CanFrame>>();
        /// <summary>
        /// Rolling heartbeat counters, one per command type, so each CAN ID carries its own
        /// sequence; as bytes they wrap from 255 back to 0.
        /// </summary>
        private byte _ctrlCmdHeartbeat;
        private byte _steeringCtrlCmdHeartbeat;
        private byte _ioCmdHeartbeat;

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var recCtrlCmdTask = InputCtrlCmd.WaitToReadAsync(token);
            var recSteeringCtrlCmdTask = InputSteeringCtrlCmd.WaitToReadAsync(token);
            var recIoCmdTask = InputIoCmd.WaitToReadAsync(token);
            // WhenAny only tells which input has data first; the message itself is still taken
            // with ReadAsync below, so an input that lost this race keeps its message for a later
            // call.
            var completedTask = await Task.WhenAny(recCtrlCmdTask, recSteeringCtrlCmdTask, recIoCmdTask);
            if (completedTask == recCtrlCmdTask)
            {
                var cmd = (await InputCtrlCmd.ReadAsync(token)).Data;
                cmd.SetHeartbeat(_ctrlCmdHeartbeat);
                var canFrame = new CanFrame { CanId = CtrlCmd.CAN_ID, Length = 8, Data = cmd.ToBytes() };
                await OutputCanFrame.WriteAsync(StampFactory.Make(canFrame), token);
                // The counter advances only after the write returns, so a write that throws leaves
                // the same heartbeat value for the next command of this type.
                _ctrlCmdHeartbeat += 1;
                return;
            }

            if (completedTask == recSteeringCtrlCmdTask)
            {
                var cmd = (await InputSteeringCtrlCmd.ReadAsync(token)).Data;
                cmd.SetHeartbeat(_steeringCtrlCmdHeartbeat);
                var canFrame = new CanFrame { CanId = SteeringCtrlCmd.CAN_ID, Length = 8, Data = cmd.ToBytes() };
                await OutputCanFrame.WriteAsync(StampFactory.Make(canFrame), token);
                _steeringCtrlCmdHeartbeat += 1;
                return;
            }

            if (completedTask == recIoCmdTask)
            {
                var cmd = (await InputIoCmd.ReadAsync(token)).Data;
                cmd.SetHeartbeat(_ioCmdHeartbeat);
                var canFrame = new CanFrame { CanId = IoCmd.CAN_ID, Length = 8, Data = cmd.ToBytes() };
                await OutputCanFrame.WriteAsync(StampFactory.Make(canFrame), token);
                _ioCmdHeartbeat += 1;
            }
        }
    }
}
