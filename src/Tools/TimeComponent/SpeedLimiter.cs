/*
 * Throttles a stream to the latest value per interval. Inputs overwrite a single held item, and a
 * delay task that persists across ExecuteAsync calls writes that item when it fires, then restarts
 * itself. At most one item is written per interval, and of the items received between firings only
 * the last is kept.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Norvilin.Robobase.Component.Tools.TimeComponent
{
    [Serializable]
    public class SpeedLimiter<T>:BaseComponent
    {
        Task _delayTask;
        private Stamp<T> _lastInput;
        private int _outputIntervalMs = 1000;
        private bool _isLastSend = true;
        public InputPort<Stamp<T>> Input = new InputPort<Stamp<T>>();
        public OutputPort<Stamp<T>> Output = new OutputPort<Stamp<T>>();
          public SpeedLimiter()
        {
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Property,
                PropertyName = "OutputIntervalMs",
                PropertyType = typeof(int),
                Required = true
            });
        }

        protected override void OnEnable()
        {
            _outputIntervalMs = (int)GetProperty("OutputIntervalMs");
        }

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var recInputTask=Input.WaitToReadAsync(token);

            var taskList = new List<Task>() { recInputTask };
            if(_delayTask!=null)
                taskList.Add(_delayTask);
            var task=await Task.WhenAny(taskList);
            // A faulted or cancelled winner ends the call without reading or writing.
            if(task.Status!=TaskStatus.RanToCompletion)
                return;
            
                
            if (task == recInputTask)
            {
                var input = await Input.ReadAsync(token);
                 
                // Only the first input ever starts the timer; later inputs leave the running delay
                // alone. Example with 1000 ms: inputs at 0, 200 and 500 ms give one output at 1000
                // ms, carrying the 500 ms item.
                _delayTask??= Task.Delay(_outputIntervalMs,_globalTokenSource.Token);
                _lastInput = input;
                _isLastSend = false;
               
            }
            else 
            {
                _delayTask = Task.Delay(_outputIntervalMs,_globalTokenSource.Token);
                if(_lastInput==null)return;
                if(_isLastSend)return;

                await Output.WriteAsync(_lastInput,token);

                _isLastSend = true;
            }
        }
    }
}
