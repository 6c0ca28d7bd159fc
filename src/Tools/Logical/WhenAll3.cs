/*
 * Acts as a three-way barrier: each call waits until all three inputs have data, then forwards one
 * stamp from each to its matching output in the order 1, 2, 3. OnEnable can seed any input with
 * its "Default" property value, so that input does not hold up the first pass.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component;

namespace Norvilin.Robobase.Component.Tools.Logical
{
    [Serializable()]
    public class WhenAll3<A,B,C> : BaseComponent
    {
        public InputPort<Stamp<A>> Input1 = new InputPort<Stamp<A>>();
        public InputPort<Stamp<B>> Input2 = new InputPort<Stamp<B>>();
        public InputPort<Stamp<C>> Input3 = new InputPort<Stamp<C>>();

        public OutputPort<Stamp<A>> Output1 = new OutputPort<Stamp<A>>();
        public OutputPort<Stamp<B>> Output2 = new OutputPort<Stamp<B>>();
        public OutputPort<Stamp<C>> Output3 = new OutputPort<Stamp<C>>();

        protected override void OnEnable()
        {
            foreach (var port in InputPorts)
            {
                var value = port.GetProperty("Default");
                if (value != null)
                {
                    // For an InputPort<Stamp<X>>, the first generic argument is Stamp<X>, and that
                    // type's first generic argument is X, the payload type.
                    var input = port.GetType().GetGenericArguments()[0].GetGenericArguments()[0];
                    // The runtime type must match exactly: a Default of int 5 fits Stamp<int>, but
                    // a long 5 for the same port throws.
                    if (value.GetType() != input)
                        throw new ArgumentException("Default value type does not match port type");
                    var defaultStamp = StampFactory.MakeByType(value, input);
                    // WriteAsync is found and invoked through reflection because the port's
                    // payload type is only known at run time in this loop.
                    port.GetType().GetMethod("WriteAsync").Invoke(port, new object[] { defaultStamp, _globalTokenSource.Token });
                }
            }
        }
        public override async Task ExecuteAsync(CancellationToken token)
        {
            var read1 = Input1.WaitToReadAsync(token);
            var read2 = Input2.WaitToReadAsync(token);
            var read3 = Input3.WaitToReadAsync(token);
            await Task.WhenAll(read1, read2, read3);
            // These .Result reads come after WhenAll on all three readiness waits, so each port
            // already has data when it is read.
            await Output1.WriteAsync(Input1.ReadAsync(token).Result, token);
            await Output2.WriteAsync(Input2.ReadAsync(token).Result, token);
            await Output3.WriteAsync(Input3.ReadAsync(token).Result, token);
        }
    }
}
