/*
 * Turns two separate input streams into one boolean stream. A stamp that arrives on InputTrue
 * gives true, and one that arrives on InputFalse gives false; in both cases the output keeps the
 * input's BornTime and ignores the P or Q payload. Each ExecuteAsync call serves at most one port.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Norvilin.Robobase.Component.Tools.Logical
{
    [Serializable]
    public class BoolTranslator<P, Q> : BaseComponent
    {
        public InputPort<Stamp<P>> InputTrue = new InputPort<Stamp<P>>();
        public InputPort<Stamp<Q>> InputFalse = new InputPort<Stamp<Q>>();
        public OutputPort<Stamp<bool>> OutputBoolean = new OutputPort<Stamp<bool>>();

        public override async Task ExecuteAsync(CancellationToken token)
        {
            Task<bool> readInput1 = InputTrue.WaitToReadAsync(token);
            Task<bool> readInput2 = InputFalse.WaitToReadAsync(token);
            Task[] tasks = {readInput1, readInput2};
            // When both ports are already readable, WhenAny returns whichever completed task comes
            // first in the array, so the order set here decides which port is served.
            tasks.Shuffle();
            var task = await Task.WhenAny(tasks);

            // Only the winning port is read in this call; the other port's wait task is discarded.
            if (task == readInput1)
            {
                var value = await InputTrue.ReadAsync(token);
                await OutputBoolean.WriteAsync(new Stamp<bool>()
                {
                    BornTime = value.BornTime,
                    Data = true
                }, token);
            }
            else if (task == readInput2)
            {
                var value = await InputFalse.ReadAsync(token);
                await OutputBoolean.WriteAsync(new Stamp<bool>()
                {
                    BornTime = value.BornTime,
                    Data = false
                }, token);
            }
        }
    }
}
