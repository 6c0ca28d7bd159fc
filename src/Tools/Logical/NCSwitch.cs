/*
 * Normally closed gate: data stamps pass to Output until true arrives on InputSignal, and pass
 * again after a later false. Each call serves one readable input, and the latest signal value is
 * kept in _isDisConnect across calls.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component;

namespace Norvilin.Robobase.Component.Tools.Logical
{
    [Serializable()]
    public class NCSwitch<T> : BaseComponent
    {
        public InputPort<Stamp<T>> Input=new InputPort<Stamp<T>>();
        public InputPort<Stamp<bool>> InputSignal = new InputPort<Stamp<bool>>();
        public OutputPort<Stamp<T>> Output = new OutputPort<Stamp<T>>();

        bool _isDisConnect=false;
        public override async Task ExecuteAsync(CancellationToken token)
        {
            var readSignal = InputSignal.WaitToReadAsync(token);
            var readInput = Input.WaitToReadAsync(token);
            var readTask = new Task[] { readSignal, readInput };
            readTask.Shuffle();
            var price = await Task.WhenAny(readTask);
            if (price == readInput)
            {
                var data = await Input.ReadAsync(token);
                // Data that arrives while the gate is disconnected is still read from Input, then
                // discarded rather than held for later.
                if (!_isDisConnect)
                {
                    await Output.WriteAsync(data,token);
                }
                return;
            }
            if (price == readSignal)
            {
                var data = await InputSignal.ReadAsync(token);
                _isDisConnect = data.Data;
                return;
            }
        }
    }
}
