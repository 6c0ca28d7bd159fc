/*
 * Publishes simulated odometry. The most recent pose from InputPose2D is held, and each trigger
 * sends it as two MCU messages: position first, then heading. Each ExecuteAsync call waits on both
 * inputs and serves only the one that becomes readable first. The pose resets to zero on every
 * enable, so triggers that arrive before any pose report the origin.
 */
using Norvilin.Robobase.Component.Driver.ChassisComponent;
using Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype;
using Norvilin.Robobase.Geometry;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Norvilin.Robobase.Component.Simulator.Chassis
{
    [Serializable]
    public class OdomSimulator : BaseComponent
    {
        public InputPort<Stamp<Pose2D>> InputPose2D = new InputPort<Stamp<Pose2D>>();
        public InputPort<Stamp<Trigger>> InputTrigger = new InputPort<Stamp<Trigger>>();
        public OutputPort<Stamp<IAcMessage>> OutputVcuMsg = new OutputPort<Stamp<IAcMessage>>();


        public OdomSimulator(IComponentLogger NLogger, string id) : base(NLogger, id)
        {
            Init();
        }

        public OdomSimulator(IComponentLogger NLogger) : base(NLogger)
        {
            Init();
        }

        private void Init()
        {
            RegisterInputPort(InputTrigger);
            RegisterInputPort(InputPose2D);
            RegisterOutputPort(OutputVcuMsg);
        }

        /// <summary>
        /// Holds the last pose received. It is replaced whole on each pose message and read only
        /// when a trigger arrives.
        /// </summary>
        private Pose2D _currentPose2D = Pose2D.Zero;

        protected override void OnEnable()
        {
            _currentPose2D = Pose2D.Zero;
        }

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var recTriggerTask = InputTrigger.WaitToReadAsync(token);
            var recPose2DTask =
                InputPose2D.WaitToReadAsync(token);
            // Only one event is handled per call; when both inputs are ready, the second is picked
            // up on a later call.
            var task = await Task.WhenAny(new Task[] { recTriggerTask, recPose2DTask });
            if (task == recTriggerTask)
            {
                await InputTrigger.ReadAsync(token);
                // X and Y travel together in one OdomXY message, taken from the same stored pose.
                var xyMsg =
                    new McuMsg<OdomXYData>(McuMsgType.OdomXY,
                        new OdomXYData(_currentPose2D.Position.X, _currentPose2D.Position.Y));
                await OutputVcuMsg.WriteAsync(xyMsg.MakeStamp<IAcMessage>(), token);
                // The direction is narrowed to float for the message payload.
                var thetaMsg =
                    new McuMsg<float>(McuMsgType.OdomTheta, Convert.ToSingle(_currentPose2D.Direction));
                // The theta message always follows the XY message, so each trigger yields that
                // pair in that order.
                await OutputVcuMsg.WriteAsync(thetaMsg.MakeStamp<IAcMessage>(), token);
            }
            else if (task == recPose2DTask)
            {
                var pose2D = await InputPose2D.ReadAsync(token);
                _currentPose2D = pose2D.Data;
            }
        }
    }
}
