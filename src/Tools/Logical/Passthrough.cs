/*
 * Forwards each stamp from Input to Output, one per call, passing the same stamp instance so that
 * BornTime and Data are unchanged.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component;

namespace Norvilin.Robobase.Component.Tools.Logical
{
    [Serializable()]
    public class Passthrough<T> : BaseComponent
    {
        public InputPort<Stamp<T>> Input = new InputPort<Stamp<T>>();
        public OutputPort<Stamp<T>> Output = new OutputPort<Stamp<T>>();

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var data = await Input.ReadAsync(token);
            await Output.WriteAsync(data,token);
        }
    }
}
