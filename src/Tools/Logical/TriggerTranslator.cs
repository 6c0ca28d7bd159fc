/*
 * Converts each incoming stamp of any type into a Trigger stamp with the same BornTime. The data
 * itself is dropped, so only the arrival and its timing are passed on.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component;

namespace Norvilin.Robobase.Component.Tools.Logical
{
    [Serializable()]
    public class TriggerTranslator<T> : BaseComponent
    {
        public InputPort<Stamp<T>> Input = new InputPort<Stamp<T>>();
        public OutputPort<Stamp<Trigger>> Output = new OutputPort<Stamp<Trigger>>();

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var stamp = await Input.ReadAsync(token);
            await Output.WriteAsync(new Stamp<Trigger> { BornTime= stamp.BornTime, Data=new Trigger()},token);
        }
    }
}
