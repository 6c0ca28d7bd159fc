/*
 * Merges four inputs of the same type into one output, forwarding one unchanged stamp per call
 * from whichever input is readable first. Only one port is read per call. The waits on the other
 * ports are left behind and new ones are created on the next call.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component;

namespace Norvilin.Robobase.Component.Tools.Logical
{
    [Serializable()]
    public class Four2OneMerger<T> : BaseComponent
    {
        public InputPort<Stamp<T>> Input1 = new InputPort<Stamp<T>>();
        public InputPort<Stamp<T>> Input2 = new InputPort<Stamp<T>>();
        public InputPort<Stamp<T>> Input3 = new InputPort<Stamp<T>>();
        public InputPort<Stamp<T>> Input4 = new InputPort<Stamp<T>>();
        public OutputPort<Stamp<T>> Output = new OutputPort<Stamp<T>>();

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var inputTask1 = Input1.WaitToReadAsync(token);
            var inputTask2 = Input2.WaitToReadAsync(token);
            var inputTask3 = Input3.WaitToReadAsync(token);
            var inputTask4 = Input4.WaitToReadAsync(token);
            var inputTask = new Task[] { inputTask1, inputTask2, inputTask3, inputTask4 };
            // When more than one port already has data, WhenAny returns the first completed task
            // in array order, so the shuffled order decides which port wins this call.
            inputTask.Shuffle();
            var taskComplete = await Task.WhenAny(inputTask);
            // Matching is done by reference against the original task variables, because after
            // Shuffle an array position no longer identifies a port.
            if (taskComplete == inputTask1)
            {
                var data = await Input1.ReadAsync(token);
                await Output.WriteAsync(data, token);
                return;
            }
            if (taskComplete == inputTask2)
            {
                var data = await Input2.ReadAsync(token);
                await Output.WriteAsync(data, token);
                return;
            }
            if (taskComplete == inputTask3)
            {
                var data = await Input3.ReadAsync(token);
                await Output.WriteAsync(data, token);
                return;
            }
            if (taskComplete == inputTask4)
            {
                var data = await Input4.ReadAsync(token);
                await Output.WriteAsync(data, token);
                return;
            }
        }
    }
}
