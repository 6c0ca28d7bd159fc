/*
 * Simulates a motor controller node that reports wheel rotation speed. It keeps the latest linear
 * speed from InputSpeed and, each time a trigger arrives, emits a raw message carrying that speed
 * divided by the wheel radius. Each ExecuteAsync call waits on both inputs and handles one event,
 * from whichever input becomes readable first. NodeId and WheelRadius are declared as required
 * properties in Init and read in OnEnable; until then the node id is zero and the radius is the
 * field default.
 */
using System;
using Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype;
using System.Threading;
using System.Threading.Tasks;

namespace Norvilin.Robobase.Component.Simulator.Chassis
{
    [Serializable]
    public class EcuSimulator : BaseComponent
    {
        public InputPort<Stamp<float>> InputSpeed = new InputPort<Stamp<float>>();
        public InputPort<Stamp<Trigger>> InputTrigger = new InputPort<Stamp<Trigger>>();
        public OutputPort<Stamp<IAcRawMessage>> OutputRawMsg = new OutputPort<Stamp<IAcRawMessage>>();


        public EcuSimulator(IComponentLogger NLogger, string id) : base(NLogger, id)
        {
            Init();
        }

        public EcuSimulator(IComponentLogger NLogger) : base(NLogger)
        {
            Init();
        }

        private void Init()
        {
            RegisterInputPort(InputTrigger);
            RegisterInputPort(InputSpeed);
            RegisterOutputPort(OutputRawMsg);

            Constraints.Add(new Constraint()
            {
                Type = ConstraintType.N,
                PropertyName = "NodeId",
                PropertyType = typeof(byte),
                Required = true
            });

            Constraints.Add(new Constraint()
            {
                Type = ConstraintType.N,
                PropertyName = "WheelRadius",
                PropertyType = typeof(double),
                Required = true
            });
        }

        protected override void OnEnable()
        {
            var nodeId = GetProperty("NodeId");
            // The boxed value is unboxed straight to byte, so the stored property must be a byte;
            // a boxed int here would throw InvalidCastException.
            if (nodeId != null) _nodeId = (byte)nodeId;
            var wheelRadius = GetProperty("WheelRadius");
            if (wheelRadius != null) _wheelRadius = (double)wheelRadius;
        }

        private byte _nodeId;

        private float _speed;

        /// <summary>
        /// Used when WheelRadius comes back null. The float literal widens to double, so the value
        /// is float-precise rather than exactly 0.16.
        /// </summary>
        private double _wheelRadius = 0.16f;

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var recTriggerTask = InputTrigger.WaitToReadAsync(token);
            var recSpeedTask = InputSpeed.WaitToReadAsync(token);
            // WhenAny picks whichever wait finishes first. The other wait task is dropped, and the
            // next call creates fresh waits.
            var task = await Task.WhenAny(new[] { recTriggerTask, recSpeedTask });
            if (task == recTriggerTask)
            {
                await InputTrigger.ReadAsync(token);
                // Angular speed equals linear speed over radius. For example, a speed of 1.6 with
                // radius 0.16 gives 10.0.
                var rotSpeed = Convert.ToSingle(_speed / _wheelRadius);
                // The two 0x11 arguments are the same in every message; only the node id and the
                // computed value vary.
                var msg = new AcRawMessage<float>(0x11, _nodeId, 0x11, rotSpeed);
                await OutputRawMsg.WriteAsync(msg.MakeStamp<IAcRawMessage>(), token);
            }
            else if (task == recSpeedTask)
            {
                var speed = await InputSpeed.ReadAsync(token);
                // The stored speed persists, so every later trigger reuses it until a new speed
                // arrives.
                _speed = speed.Data;
            }
        }
    }
}
