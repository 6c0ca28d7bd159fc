/*
 * Logs values from a configurable number of inputs at a chosen NLog level. The constructor creates
 * and registers the input ports, OnEnable settles the level, and each ExecuteAsync call waits on
 * all inputs, reads one value from the first port that is ready and logs its Data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using TestKit;
using LogLevel = NLog.LogLevel;

namespace Norvilin.Robobase.Component.Tools.Channel
{
    [Serializable]
    public class ChannelProbe<T> : BaseComponent
    {
        private int _count;

        /// <summary>
        /// Port Ids run Input0, Input1 and so on, in array order.
        /// </summary>
        public InputPort<Stamp<T>>[] Inputs;

        private LogLevel _level = LogLevel.Trace;

        public ChannelProbe(int count)
        {
            // count should be at least 1: with no inputs, Task.WhenAny gets an empty list and
            // throws ArgumentException.
            Init(count);
        }

        private void Init(int count)
        {
            _count = count;
            Inputs = new InputPort<Stamp<T>>[_count];
            for (var i = 0; i < _count; i++)
            {
                var port = new InputPort<Stamp<T>>();
                port.Id = string.Format("Input{0}", i);
                Inputs[i] = port;
                RegisterInputPort(port);
            }
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Enter,
                PropertyName = "level",
                PropertyType = typeof(LogLevel),
                Required = false,
            });
        }

        protected override void OnEnable()
        {
            // The optional level property is cast to LogLevel, so a value of another type makes
            // enabling fail with InvalidCastException.
            var level = GetProperty("level");
            if (level != null)
            {
                _level = (LogLevel)level;
            }
            
            // Trace, Info, Error in _level otherwise Trace
            var levels = new[] { LogLevel.Trace, LogLevel.Info, LogLevel.Error };
            if (!levels.Contains(_level))
            {
                TestKit.Logger.Info("The log level is not supported, the default log level is Trace");
                _level = LogLevel.Trace;
            }
        }

        public override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            var tasks = new List<(Task, InputPort<Stamp<T>>)>();
            foreach (var input in Inputs)
            {
                // Fresh waits are started on every input on each call; the ones not chosen are
                // left behind rather than reused.
                var task = input.WaitToReadAsync(cancellationToken);
                tasks.Add((task, input));
            }

            // Tasks and ports stay paired through Shuffle, so the index of the finished task still
            // picks its own port.
            tasks.Shuffle();
            var taskList = tasks.Select(item => item.Item1).ToList();
            var portList = tasks.Select(item => item.Item2).ToList();
            var doneTask = await Task.WhenAny(taskList);
            var index = taskList.IndexOf(doneTask);

            var data = await portList[index].ReadAsync(cancellationToken);
            
            if (_level == LogLevel.Trace)
            {
                Logger.Trace(data.Data);
            }
            else if (_level == LogLevel.Info)
            {
                Logger.Info(data.Data);
            }
            else if (_level == LogLevel.Error)
            {
                Logger.Error(data.Data);
            }
        }
    }
}
