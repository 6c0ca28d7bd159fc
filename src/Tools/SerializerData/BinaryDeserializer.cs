/*
 * Turns each incoming byte array back into a T with BinarySerializeUtils and emits it in a new
 * stamp from StampFactory.Make, without copying the input's BornTime.
 */
using Norvilin.Robobase.Component.Tools.SerializerData.Tools;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Norvilin.Robobase.Component.Tools.SerializerData
{
    [Serializable]
    public class BinaryDeserializer<T> : BaseComponent
    {
        public InputPort<Stamp<byte[]>> Input = new InputPort<Stamp<byte[]>>();
        public OutputPort<Stamp<T>> Output = new OutputPort<Stamp<T>>();

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var data = await Input.ReadAsync(token);
            // The cast throws if the bytes hold a different type.
            var result = BinarySerializeUtils.Deserialize<T>(data.Data);
            await Output.WriteAsync(StampFactory.Make(result), token);
        }
    }
}
