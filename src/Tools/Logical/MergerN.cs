/*
 * Merges a constructor-chosen number of same-typed inputs into one output, forwarding one stamp
 * per call from whichever port becomes readable first. Ports are created, named Input0 upward and
 * registered in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component;

namespace Norvilin.Robobase.Component.Tools.Logical
{
    [Serializable()]
    public class MergerN<T> : BaseComponent
    {
        public InputPort<Stamp<T>>[] InputN;
        public OutputPort<Stamp<T>> Output = new OutputPort<Stamp<T>>();
        int _count = 0;
        public MergerN(int count)
        {
            _count = count;
            InputN=new InputPort<Stamp<T>>[_count];
            for(int i=0;i< _count; i++)
            {
                var input = new InputPort<Stamp<T>>();
                input.Id = string.Format("Input{0}", i);
                InputN[i]=input;
                RegisterInputPort(input);
            }
            RegisterOutputPort(Output);
        }
        public override async Task ExecuteAsync(CancellationToken token)
        {
            // Each wait is paired with its port before Shuffle, so reordering moves both together.
            // The index of the completed task in taskList then addresses the matching port in
            // portList.
            var TaskList = new List<(Task task,InputPort<Stamp<T>> port)>();
            foreach (var item in InputN)
            {
                Task<bool> task = item.WaitToReadAsync(token);
                TaskList.Add((task, item));
            }
            TaskList.Shuffle();
            var taskList = TaskList.Select(item => item.task).ToList();
            var portList = TaskList.Select(item => item.port).ToList();
            // With a count of 0 the list is empty, and Task.WhenAny throws ArgumentException.
            Task readTask = await Task.WhenAny(taskList);
            var i = taskList.IndexOf(readTask);
            var data = await portList[i].ReadAsync(token);
            await Output.WriteAsync(data,token);
            return;
         }
    }
}
