/*
 * Splits joystick messages into two plain boolean streams: an emergency-stop flag taken from
 * emerge messages and a control-right flag taken from right messages. Each run waits on both
 * inputs, then reads and forwards only the one that signals first.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Norvilin.Robobase.Component.Driver.Joystick
{
    [System.Serializable]
    public class JoystickChassisConverter : BaseComponent
    {
        public InputPort<Stamp<JoystickChassisRight>> InputRight = new InputPort<Stamp<JoystickChassisRight>>();
        public InputPort<Stamp<JoystickChassisEmerge>> InputEmerge = new InputPort<Stamp<JoystickChassisEmerge>>();

        public OutputPort<Stamp<bool>> OutputEmergencyStop = new OutputPort<Stamp<bool>>();
        public OutputPort<Stamp<bool>> OutputControlRight = new OutputPort<Stamp<bool>>();

        public override async Task ExecuteAsync(CancellationToken token)
        {
            // Both waits start before WhenAny so whichever port has data first wins; the other
            // port is not read in this run.
            var recRightTask = InputRight.WaitToReadAsync(token);
            var recEmergeTask = InputEmerge.WaitToReadAsync(token);

            var completedTask = await Task.WhenAny(recRightTask, recEmergeTask);

            // WhenAny returns a single task, so at most one branch runs per call, and a message
            // waiting on the other port is handled on a later run.
            if (completedTask == recEmergeTask)
            {
                var strongEmergencyStop = await InputEmerge.ReadAsync(token);
                // Only the IsEmerge flag is passed on, wrapped by StampFactory.Make; the incoming
                // stamp is not reused.
                await OutputEmergencyStop.WriteAsync(StampFactory.Make(strongEmergencyStop.Data.IsEmerge), token);
            }
            if (completedTask == recRightTask)
            {
                var strongControlRight = await InputRight.ReadAsync(token);
                await OutputControlRight.WriteAsync(StampFactory.Make(strongControlRight.Data.HasRight), token);
            }
        }
    }
}
