/*
 * Simulates a steering controller node. It keeps the last steering angle in radians and, on each
 * trigger, emits a raw message carrying that angle unchanged. Each ExecuteAsync call waits on the
 * trigger and angle inputs and handles only the one that completes first.
 */
using System;
using Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype;
using System.Threading;
using System.Threading.Tasks;

namespace Norvilin.Robobase.Component.Simulator.Chassis
{
    [Serializable]
    public class TcuSimulator : BaseComponent
    {
        public InputPort<Stamp<float>> InputSteerRad = new InputPort<Stamp<float>>();
        public InputPort<Stamp<Trigger>> InputTrigger = new InputPort<Stamp<Trigger>>();
        public OutputPort<Stamp<IAcRawMessage>> OutputRawMsg = new OutputPort<Stamp<IAcRawMessage>>();

        public TcuSimulator(IComponentLogger NLogger, string id) : base(NLogger, id)
        {
            Init();
        }

        public TcuSimulator(IComponentLogger NLogger) : base(NLogger)
        {
            Init();
        }

        private void Init()
        {
            RegisterInputPort(InputTrigger);
            RegisterInputPort(InputSteerRad);
            RegisterOutputPort(OutputRawMsg);
        }

        /// <summary>
        /// Starts at zero and is never reset on enable, so it holds the last angle seen.
        /// </summary>
        private float _steerRad;

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var receiveTrigger = InputTrigger.WaitToReadAsync(token);
            var receiveSteerRad = InputSteerRad.WaitToReadAsync(token);
            var task = await Task.WhenAny(new[] { receiveTrigger, receiveSteerRad });
            if (task == receiveTrigger)
            {
                await InputTrigger.ReadAsync(token);
                // The node id argument is fixed at 0 here, unlike EcuSimulator, which reads it
                // from a property.
                var msg = new AcRawMessage<float>(0x12, 0, 0x11, _steerRad);
                await OutputRawMsg.WriteAsync(msg.MakeStamp<IAcRawMessage>(), token);
            }
            else if (task == receiveSteerRad)
            {
                var steerRad = await InputSteerRad.ReadAsync(token);
                // Later triggers reuse this value until a new angle arrives.
                _steerRad = steerRad.Data;
            }
        }
    }
}
