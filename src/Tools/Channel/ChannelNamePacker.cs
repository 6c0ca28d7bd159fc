/*
 * Merges several input ports into one output stream by wrapping each value in a ChannelPack with
 * the name of the port it came from, which ChannelNameUnPacker routes back by name. Pending waits
 * persist in _inputTasks between calls, and each call sends at most one pack.
 */
using Norvilin.Robobase.Component.Tools.Channel.DataType;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Norvilin.Robobase.Component.Tools.Channel
{
    [Serializable]
    public class ChannelNamePacker : BaseComponent
    {
        private List<Task> _inputTasks;

        protected override void OnEnable()
        {
            _inputTasks = new Task[_inputPorts.Count].ToList();
        }

        public override async Task ExecuteAsync(CancellationToken token)
        {
            for (int i = 0; i < _inputPorts.Count; i++)
                if (_inputTasks[i] == null)
                    _inputTasks[i] = Tools.ChannelUtils.WaitToReadTaskAsync(_inputPorts[i], token);

            var task = await Task.WhenAny(_inputTasks);
            var index = _inputTasks.IndexOf(task);

            if (task.Status == TaskStatus.RanToCompletion)
            {
                var data = await Tools.ChannelUtils.ReadTaskAsync(_inputPorts[index], token);
                var portData = new ChannelPack
                {
                    PortName = _inputPorts[index].Name,
                    Data = data
                };
                await OutputPortData.WriteAsync(StampFactory.Make(portData), token);
            }

            // Clearing the slot makes the next call start a new wait on this port while the other
            // pending waits are reused.
            _inputTasks[index] = null;
        }
        public OutputPort<Stamp<ChannelPack>> OutputPortData = new OutputPort<Stamp<ChannelPack>>();
    }
}
