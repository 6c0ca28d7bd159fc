/*
 * Forwards target Ackerman motions to the MCU, attaching the chassis speed and steer limits. Each
 * ExecuteAsync call waits on the parameter and target-motion ports and reads one message from
 * whichever is ready first. It then either stores new limits or emits one MCU control message.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype;

namespace Norvilin.Robobase.Component.Driver.ChassisComponent.AckermanModel
{
    [Serializable]
    public class AckermanMotionController : BaseComponent
    {
        public InputPort<Stamp<RobotAckermanParameters>>
            InputRobotParam = new InputPort<Stamp<RobotAckermanParameters>>();

        public InputPort<Stamp<RobotAckermanMotion>>
            InputTargetMotion = new InputPort<Stamp<RobotAckermanMotion>>();

        public OutputPort<Stamp<IAcMessage>>
            OutputMcuMsg = new OutputPort<Stamp<IAcMessage>>();


        /// <summary>
        /// Each parameter message replaces this field whole. Targets are dropped while it is null
        /// or incomplete.
        /// </summary>
        private RobotAckermanParameters _robotAckermanParam;

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var recParamTask = InputRobotParam.WaitToReadAsync(token);
            var recVelocityTask = InputTargetMotion.WaitToReadAsync(token);
            var task = await Task.WhenAny(new List<Task> {recParamTask, recVelocityTask});
            // After cancellation the call returns without reading anything, even if a message is
            // already waiting.
            if (token.IsCancellationRequested)
            {
                return;
            }

            if (task == recParamTask)
            {
                Stamp<RobotAckermanParameters> robotAckermanParameters = await InputRobotParam.ReadAsync(token);
                _robotAckermanParam = robotAckermanParameters.Data;
            }
            else if (task == recVelocityTask)
            {
                Stamp<RobotAckermanMotion> robotMotionStamp = await InputTargetMotion.ReadAsync(token);
                if (_robotAckermanParam == null ||
                    !_robotAckermanParam.IsComplete)
                {
                    // The target was already read, so it is consumed and discarded rather than
                    // held until limits arrive.
                    return;
                }

                var motion = robotMotionStamp.Data;
                // The motion is rebuilt here rather than passed through, so the MCU message
                // carries MaxSpeed and MaxSteer from the latest parameter set.
                var msg = new McuMsg<RobotAckermanMotion>(
                    McuMsgType.AckermanMotionCtrl,
                    new RobotAckermanMotion(
                        motion.V, motion.Theta,
                        _robotAckermanParam.MaxSpeed, _robotAckermanParam.MaxSteer
                    )
                );
                await OutputMcuMsg.WriteAsync(StampFactory.Make(msg as IAcMessage), token);
            }
        }
    }
}
