// Stand-in of the Robobase host SDK: ports. Input ports buffer what arrives on a channel;
// output ports fan out to every connected input port.
using System.Threading.Channels;

namespace Norvilin.Robobase
{
    public abstract class BasePort
    {
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>();
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Name { get; set; }
        public abstract bool IsInput { get; }
        public void SetProperty(string name, object value) => _properties[name] = value;
        public object GetProperty(string name) => _properties.TryGetValue(name, out var value) ? value : null;
        /// <summary>Drops what the port holds and has not been read yet.</summary>
        public abstract void CleanCache();
    }

    public class InputPort<T> : BasePort
    {
        private readonly Channel<T> _channel = Channel.CreateUnbounded<T>();
        public override bool IsInput => true;

        public Task<bool> WaitToReadAsync(CancellationToken token = default) => _channel.Reader.WaitToReadAsync(token).AsTask();
        public Task<T> ReadAsync(CancellationToken token = default) => _channel.Reader.ReadAsync(token).AsTask();
        public bool TryRead(out T item) => _channel.Reader.TryRead(out item);
        public Task WriteAsync(T item, CancellationToken token = default) => _channel.Writer.WriteAsync(item, token).AsTask();

        /// <summary>Drops everything buffered and not yet read.</summary>
        public override void CleanCache()
        {
            while (_channel.Reader.TryRead(out _)) { }
        }
    }

    public class OutputPort<T> : BasePort
    {
        private readonly List<InputPort<T>> _targets = new List<InputPort<T>>();
        public override bool IsInput => false;

        public void Connect(InputPort<T> input)
        {
            lock (_targets)
                if (!_targets.Contains(input)) _targets.Add(input);
        }

        /// <summary>Drops what the connected input ports hold and have not read yet.</summary>
        public override void CleanCache()
        {
            lock (_targets)
                foreach (var target in _targets) target.CleanCache();
        }

        public async Task WriteAsync(T item, CancellationToken token = default)
        {
            InputPort<T>[] targets;
            lock (_targets) targets = _targets.ToArray();
            foreach (var target in targets)
                await target.WriteAsync(item, token);
        }
    }
}
