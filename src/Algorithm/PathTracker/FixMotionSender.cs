/*
 * Emits a constant Ackerman motion, built from the V and Theta properties, once for every trigger
 * received. The trigger's content is ignored.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Algorithm.PathTracker;
using Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype;

namespace Norvilin.Robobase.Component.Algorithm.PathTracker
{
    /// <summary>
    /// 固定运动输出器
    /// </summary>
    [Serializable]
    public class FixMotionSender : BaseComponent
    {
        public InputPort<Stamp<Trigger>> InputTrigger = new InputPort<Stamp<Trigger>>();
        public OutputPort<Stamp<RobotAckermanMotion>> OutputMotion = new OutputPort<Stamp<RobotAckermanMotion>>();

        /// <summary>
        /// Both constructors pass their arguments to the base and then run Init, which registers
        /// the two ports and declares V and Theta as required double properties.
        /// </summary>
        public FixMotionSender(IComponentLogger logger, string id) : base(logger, id) { Init(); }
        public FixMotionSender(IComponentLogger logger) : base(logger) { Init(); }

        private void Init()
        {
            RegisterInputPort(InputTrigger);
            RegisterOutputPort(OutputMotion);
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Property,
                PropertyName = "V",
                PropertyType = typeof(double),
                Required = true
            });
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Property,
                PropertyName = "Theta",
                PropertyType = typeof(double),
                Required = true
            });
        }

        private double _theta;
        private double _v;

        protected override void OnEnable()
        {
            object v = GetProperty("V");
            // A null property keeps the previous value, which is 0 before the first successful
            // read.
            if (v != null)
            {
                _v = (double)v;
            }
            object theta = GetProperty("Theta");
            if (theta != null)
            {
                _theta = (double)theta;
            }
        }

        /// <summary>
        /// Each call waits for one trigger, discards it and writes one motion, so the output rate
        /// follows the trigger rate.
        /// </summary>
        public override async Task ExecuteAsync(CancellationToken token)
        {
            await InputTrigger.ReadAsync(token);
            await OutputMotion.WriteAsync(StampFactory.Make(new RobotAckermanMotion(_v, _theta)), token);
        }
    }
}
