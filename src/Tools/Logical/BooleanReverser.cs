/*
 * Negates each boolean stamp read from Input and forwards it to Output with the original BornTime,
 * one stamp per ExecuteAsync call.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Norvilin.Robobase.Component.Tools.Logical
{
    [Serializable]
    public class BooleanReverser : BaseComponent
    {
        public InputPort<Stamp<bool>> Input = new InputPort<Stamp<bool>>();
        public OutputPort<Stamp<bool>> Output = new OutputPort<Stamp<bool>>();

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var value = await Input.ReadAsync(token);
            await Output.WriteAsync(new Stamp<bool>()
            {
                BornTime = value.BornTime,
                Data = !value.Data
            }, token);
        }
    }
}
