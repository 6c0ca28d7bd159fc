/*
 * Remembers the latest value from each named input and forwards values to output ports with the
 * same name. A value on an ordinary input is passed on at once and stored, and an item on the
 * trigger port replays all stored values. _inputTasks keeps one pending wait per input port across
 * calls, so each ExecuteAsync call serves a single ready port.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Norvilin.Robobase.Component.Tools.Channel
{
    [Serializable]
    public class ChannelBufferN : BaseComponent
    {
        /// <summary>
        /// Slot i holds the pending wait for _inputPorts[i]; null means a fresh wait is started on
        /// the next call.
        /// </summary>
        private List<Task> _inputTasks;
        private Dictionary<string, object> _buffer;

        protected override void OnEnable()
        {
            _inputTasks = new Task[_inputPorts.Count].ToList();
            _buffer = new Dictionary<string, object>();
            // ExecuteAsync recognises the trigger by this exact name, so both strings must stay
            // equal.
            InputTrigger.Name = "NativeTrigger";
        }

        public override async Task ExecuteAsync(CancellationToken token)
        {
            for (int i = 0; i < _inputPorts.Count; i++)
                if (_inputTasks[i] == null)
                    _inputTasks[i] = Tools.ChannelUtils.WaitToReadTaskAsync(_inputPorts[i], token);

            var task = await Task.WhenAny(_inputTasks);
            var index = _inputTasks.IndexOf(task);
            var name = _inputPorts[index].Name;

            if (task.Status != TaskStatus.RanToCompletion)
                return;

            if (name == "NativeTrigger")
            {
                await InputTrigger.ReadAsync(token);
                foreach (var basePort in _outputPorts.Where(basePort => _buffer.ContainsKey(basePort.Name)))
                    await Tools.ChannelUtils.ParseAsync(basePort, _buffer[basePort.Name], token);
            }
            else
            {
                var data = await Tools.ChannelUtils.ReadTaskAsync(_inputPorts[index], token);
                foreach (var basePort in _outputPorts.Where(basePort => basePort.Name == _inputPorts[index].Name))
                    await Tools.ChannelUtils.ParseAsync(basePort, data, token);
                // The value is stored after forwarding, so the next trigger replays it; a later
                // value on the same port replaces it.
                _buffer[_inputPorts[index].Name] = data;
            }

            _inputTasks[index] = null;
        }
        public InputPort<Stamp<Trigger>> InputTrigger = new InputPort<Stamp<Trigger>>();
    }
}
