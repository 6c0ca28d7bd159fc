/*
 * Two-input version of the merge. Each call forwards one stamp, unchanged, from whichever of
 * Input1 or Input2 is readable first, and Shuffle sets the tie-break order when both are ready.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component;

namespace Norvilin.Robobase.Component.Tools.Logical
{
    [Serializable()]
    public class Merger<T> : BaseComponent
    {
        public InputPort<Stamp<T>> Input1 = new InputPort<Stamp<T>>();
        public InputPort<Stamp<T>> Input2 = new InputPort<Stamp<T>>();
        public OutputPort<Stamp<T>> Output = new OutputPort<Stamp<T>>();
        public override async Task ExecuteAsync(CancellationToken token)
        {
            var recInput1Task = Input1.WaitToReadAsync(token);
            var recInput2Task = Input2.WaitToReadAsync(token);
            var task = new Task[] { recInput1Task, recInput2Task };
            task.Shuffle();
            var completeTask = await Task.WhenAny(task);
            // Comparing against the named task variables rather than array indexes keeps the match
            // correct after the array has been reordered.
            if (completeTask == recInput1Task)
            {
                var input = await Input1.ReadAsync(token);
                await Output.WriteAsync(input,token);
                return;
            }
            if (completeTask == recInput2Task)
            {
                var input = await Input2.ReadAsync(token);
                await Output.WriteAsync(input,token);
                return;
            }
        }
    }
}
