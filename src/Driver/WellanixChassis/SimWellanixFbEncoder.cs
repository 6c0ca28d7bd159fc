/*
 * Encodes simulated chassis feedback into CAN frames on a single output. Each ExecuteAsync call
 * waits on five feedback inputs, takes whichever becomes readable first, and reads one item from
 * it. It stamps that item with its per-type heartbeat and writes it as an 8-byte frame. The five
 * byte counters persist across calls, so each message type carries its own rolling sequence.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Communication;
using Norvilin.Robobase.Component.Driver.WellanixChassis.DataType;

namespace Norvilin.Robobase.Component.Driver.WellanixChassis
{
    [Serializable]
    public class SimWellanixFbEncoder : BaseComponent
    {
        /// <summary>
        /// Each counter holds the heartbeat for the next frame of its type, starting at 0. It is
        /// incremented after every write. In the default unchecked context it wraps from 255 back
        /// to 0.
        /// </summary>
        private byte _ctrlFbHeartbeat;
        private byte _steeringCtrlFbHeartbeat;
        private byte _ioFbHeartbeat;
        private byte _bmsFbHeartbeat;
        private byte _bmsFlagFbHeartbeat;

        public InputPort<Stamp<CtrlFb>> InputCtrlFb=new InputPort<Stamp<CtrlFb>>();
        public InputPort<Stamp<SteeringCtrlFb>> InputSteeringCtrlFb=new InputPort<Stamp<SteeringCtrlFb>>();
        public InputPort<Stamp<IoFb>> InputIoFb=new InputPort<Stamp<IoFb>>();
        public InputPort<Stamp<BmsFb>> InputBmsFb=new InputPort<Stamp<BmsFb>>();
        public InputPort<Stamp<BmsFlagFb>> InputBmsFlagFb=new InputPort<Stamp<BmsFlagFb>>();

        public OutputPort<Stamp<CanFrame>> OutputCanFrame=new OutputPort<Stamp<CanFrame>>();

        public override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            // The waits only signal that data is ready and do not consume it. Inputs that lose the
            // race keep their items for a later call, where their wait completes at once.
            var recCtrlFbTask = InputCtrlFb.WaitToReadAsync(cancellationToken);
            var recSteeringCtrlFbTask = InputSteeringCtrlFb.WaitToReadAsync(cancellationToken);
            var recIoFbTask = InputIoFb.WaitToReadAsync(cancellationToken);
            var recBmsFbTask = InputBmsFb.WaitToReadAsync(cancellationToken);
            var recBmsFlagFbTask = InputBmsFlagFb.WaitToReadAsync(cancellationToken);

            // Task.WhenAny returns exactly one task, so at most one of the branches below runs per
            // call. If several inputs are ready together, the rest are served on following calls.
            var completeTask = await Task.WhenAny(recCtrlFbTask, recSteeringCtrlFbTask, recIoFbTask, recBmsFbTask, recBmsFlagFbTask);
            if (completeTask == recCtrlFbTask)
            {
                var ctrlFb = (await InputCtrlFb.ReadAsync(cancellationToken)).Data;
                // The heartbeat is set before ToBytes, so the value ends up inside the frame data.
                // For example, the third CtrlFb frame carries 2.
                ctrlFb.SetHeartbeat(_ctrlFbHeartbeat);
                var frame = new CanFrame {CanId = CtrlFb.CAN_ID, Length = 8, Data = ctrlFb.ToBytes()};
                await OutputCanFrame.WriteAsync(StampFactory.Make(frame), cancellationToken);
                // The increment comes after the awaited write. If the write is cancelled, the
                // counter stays unchanged.
                _ctrlFbHeartbeat++;
            }

            if (completeTask == recSteeringCtrlFbTask)
            {
                var steeringCtrlFb = (await InputSteeringCtrlFb.ReadAsync(cancellationToken)).Data;
                steeringCtrlFb.SetHeartbeat(_steeringCtrlFbHeartbeat);
                var frame = new CanFrame { CanId = SteeringCtrlFb.CAN_ID, Length = 8, Data = steeringCtrlFb.ToBytes() };
                await OutputCanFrame.WriteAsync(StampFactory.Make(frame), cancellationToken);
                _steeringCtrlFbHeartbeat++;
            }

            if (completeTask == recIoFbTask)
            {
                var ioFb = (await InputIoFb.ReadAsync(cancellationToken)).Data;
                ioFb.SetHeartbeat(_ioFbHeartbeat);
                var frame = new CanFrame { CanId = IoFb.CAN_ID, Length = 8, Data = ioFb.ToBytes() };
                await OutputCanFrame.WriteAsync(StampFactory.Make(frame), cancellationToken);
                _ioFbHeartbeat++;
            }

            if (completeTask == recBmsFbTask)
            {
                var bmsFb = (await InputBmsFb.ReadAsync(cancellationToken)).Data;
                bmsFb.SetHeartbeat(_bmsFbHeartbeat);
                var frame = new CanFrame { CanId = BmsFb.CAN_ID, Length = 8, Data = bmsFb.ToBytes() };
                await OutputCanFrame.WriteAsync(StampFactory.Make(frame), cancellationToken);
                _bmsFbHeartbeat++;
            }

            if (completeTask == recBmsFlagFbTask)
            {
                var bmsFlagFb = (await InputBmsFlagFb.ReadAsync(cancellationToken)).Data;
                bmsFlagFb.SetHeartbeat(_bmsFlagFbHeartbeat);
                var frame = new CanFrame { CanId = BmsFlagFb.CAN_ID, Length = 8, Data = bmsFlagFb.ToBytes() };
                await OutputCanFrame.WriteAsync(StampFactory.Make(frame), cancellationToken);
                _bmsFlagFbHeartbeat++;
            }
        }
    }
}
