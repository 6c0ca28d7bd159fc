/*
 * Serializes values from any number of registered input ports onto one byte output. One pending
 * wait task is kept per port across calls, so a port that loses WhenAny keeps its wait for the
 * next call. Only the winning port's slot is cleared, and it gets a fresh wait on the next call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Tools.Channel.Tools;
using Norvilin.Robobase.Component.Tools.SerializerData.Tools;

namespace Norvilin.Robobase.Component.Tools.SerializerData
{
    [Serializable]
    public class BinarySerializerN : BaseComponent
    {
        public OutputPort<Stamp<byte[]>> OutputBinary = new OutputPort<Stamp<byte[]>>();
        private List<Task> _inputTasks;

        protected override void OnEnable()
        {
            // One null slot per input port is created when the component is enabled; ports
            // registered later have no slot.
            _inputTasks = new Task[_inputPorts.Count].ToList();
        }

        public override async Task ExecuteAsync(CancellationToken token)
        {
            for (int i = 0; i < _inputPorts.Count; i++)
            {
                _inputTasks[i] ??= ChannelUtils.WaitToReadTaskAsync(_inputPorts[i], token);
            }

            var task = await Task.WhenAny(_inputTasks);
            var index = _inputTasks.IndexOf(task);
            // A faulted or cancelled wait is not read, but its slot is still cleared so that a
            // fresh wait is started on the next call.
            if (task.Status == TaskStatus.RanToCompletion)
            {
                var result = await ChannelUtils.ReadTaskAsync(_inputPorts[index], token);
                var serialize = BinarySerializeUtils.Serialize(result);
                // A null serialization result produces no output.
                if (serialize == null) return;
                await OutputBinary.WriteAsync(StampFactory.Make(serialize), token);
            }

            _inputTasks[index] = null;
        }
    }
}
