/*
 * Gates motion commands with front and rear lidar signals. Each ExecuteAsync waits on six inputs
 * and serves whichever becomes readable first. Signal inputs update the four latched flags, and
 * motion inputs are passed on after being stopped or clamped according to those flags. Emergency
 * signals are also merged into one output that turns on with either side and off only when both
 * sides are clear. A command therefore uses the signal state known when it is read.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase;
using Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype;

namespace Norvilin.Robobase.Component.Algorithm.LidarDetection
{
    [Serializable]
    public class MotionGuard : BaseComponent
    {
        public InputPort<Stamp<bool>> InputFrontEmergencySignal = new InputPort<Stamp<bool>>();
        public InputPort<Stamp<bool>> InputFrontWarningSignal = new InputPort<Stamp<bool>>();
        public InputPort<Stamp<bool>> InputRearEmergencySignal = new InputPort<Stamp<bool>>();
        public InputPort<Stamp<bool>> InputRearWarningSignal = new InputPort<Stamp<bool>>();
        public InputPort<Stamp<RobotAckermanMotion>> InputAckermanMotion = new InputPort<Stamp<RobotAckermanMotion>>();
        public InputPort<Stamp<RobotDifferenceMotion>> InputDifferenceMotion = new InputPort<Stamp<RobotDifferenceMotion>>();
        
        public OutputPort<Stamp<bool>> OutputEmergencySignal = new OutputPort<Stamp<bool>>();
        public OutputPort<Stamp<RobotAckermanMotion>> OutputAckermanMotion = new OutputPort<Stamp<RobotAckermanMotion>>();
        public OutputPort<Stamp<RobotDifferenceMotion>> OutputDifferenceMotion = new OutputPort<Stamp<RobotDifferenceMotion>>();
        
        /// <summary>
        /// Latched signal states, all false at start, so commands pass unchanged until a signal
        /// arrives.
        /// </summary>
        private bool _frontEmergency;
        private bool _frontWarning;
        private bool _rearEmergency;
        private bool _rearWarning;

        public override async Task ExecuteAsync(CancellationToken token)
        {
            Task<bool> recTargetTask = InputAckermanMotion.WaitToReadAsync(token);
            Task<bool> recDifferenceTask = InputDifferenceMotion.WaitToReadAsync(token);
            Task<bool> recFrontWarningTask = InputFrontWarningSignal.WaitToReadAsync(token);
            Task<bool> recFrontEmergencyTask = InputFrontEmergencySignal.WaitToReadAsync(token);
            Task<bool> recRearWarningTask = InputRearWarningSignal.WaitToReadAsync(token);
            Task<bool> recRearEmergencyTask = InputRearEmergencySignal.WaitToReadAsync(token);
            
            // One input is handled per run. If several are ready, the one whose task completed
            // first wins and the others wait for later runs.
            var obj = await Task.WhenAny(recTargetTask, recDifferenceTask, recFrontWarningTask, recFrontEmergencyTask, recRearWarningTask, recRearEmergencyTask);
            if (obj == recTargetTask)
            {
                var targetMotion = await InputAckermanMotion.ReadAsync(token);
                var tempMotion = targetMotion.Data;
                // An emergency on either side replaces the command with a zero motion, whatever
                // its direction.
                if (_frontEmergency || _rearEmergency)
                {
                    tempMotion = new RobotAckermanMotion( 0, 0);
                }
                else
                {
                    // Warnings block only the matching direction: a front warning zeroes positive
                    // V and a rear warning zeroes negative V, and the other fields are kept.
                    // Example: V 0.5 with a front warning gives V 0, while V -0.5 with only a
                    // front warning passes unchanged.
                    if (_frontWarning && tempMotion.V > 0)
                    {
                        tempMotion.V = 0;
                    }
                    if (_rearWarning && tempMotion.V < 0)
                    {
                        tempMotion.V = 0;
                    }
                }

                await OutputAckermanMotion.WriteAsync(StampFactory.Make(tempMotion),token);

            }
            else if (obj == recDifferenceTask)
            {
                var targetMotion = await InputDifferenceMotion.ReadAsync(token);
                var tempMotion = targetMotion.Data;
                if (_frontEmergency || _rearEmergency)
                {
                    tempMotion = new RobotDifferenceMotion( 0, 0);
                }
                else
                {
                    // Unlike the Ackermann branch, a warning here replaces the whole command with
                    // RobotDifferenceMotion(0, 0), so the second component is dropped as well.
                    if (_frontWarning && tempMotion.V > 0)
                    {
                        tempMotion = new RobotDifferenceMotion( 0, 0);
                    }
                    if (_rearWarning && tempMotion.V < 0)
                    {
                        tempMotion = new RobotDifferenceMotion( 0, 0);
                    }
                }

                await OutputDifferenceMotion.WriteAsync(StampFactory.Make(tempMotion),token);
            }
            else if (obj == recFrontWarningTask)
            {
                var frontWarningStamp = await InputFrontWarningSignal.ReadAsync(token);
                _frontWarning = frontWarningStamp.Data;
            }
            else if (obj == recFrontEmergencyTask)
            {
                var frontEmergencyStamp = await InputFrontEmergencySignal.ReadAsync(token);
                // Every true front emergency is forwarded, even a repeat. A false is forwarded
                // only when the front was in emergency and the rear is not, so the merged signal
                // clears once both sides are clear. Example: front true, rear true, then front
                // false writes nothing, and a later rear false writes false.
                if (frontEmergencyStamp.Data)
                {
                    await OutputEmergencySignal.WriteAsync(StampFactory.Make(true),token);
                }
                else if (_frontEmergency && !_rearEmergency)
                {
                    await OutputEmergencySignal.WriteAsync(StampFactory.Make(false),token);
                }
                // Stored after the output decision, so the check above compares against the
                // previous front state.
                _frontEmergency = frontEmergencyStamp.Data;
            }
            else if (obj == recRearWarningTask)
            {
                var rearWarningStamp = await InputRearWarningSignal.ReadAsync(token);
                _rearWarning = rearWarningStamp.Data;
            }
            else if (obj == recRearEmergencyTask)
            {
                var rearEmergencyStamp = await InputRearEmergencySignal.ReadAsync(token);
                // Mirrors the front branch with the two sides swapped.
                if (rearEmergencyStamp.Data)
                {
                    await OutputEmergencySignal.WriteAsync(StampFactory.Make(true),token);
                }
                else if (_rearEmergency && !_frontEmergency)
                {
                    await OutputEmergencySignal.WriteAsync(StampFactory.Make(false),token);
                }
                _rearEmergency = rearEmergencyStamp.Data;
            }
        }
    }
}
