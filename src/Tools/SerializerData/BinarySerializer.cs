/*
 * Serializes the Data of each incoming stamp with BinarySerializeUtils and writes the bytes in a
 * new stamp from StampFactory.Make, one stamp per call; BornTime is not included in the bytes.
 */
using Norvilin.Robobase.Component.Tools.SerializerData.Tools;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Norvilin.Robobase.Component.Tools.SerializerData
{
    [Serializable]
    public class BinarySerializer<T> : BaseComponent
    {
        public InputPort<Stamp<T>> Input = new InputPort<Stamp<T>>();
        public OutputPort<Stamp<byte[]>> Output = new OutputPort<Stamp<byte[]>>();

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var data = await Input.ReadAsync(token);
            var result = BinarySerializeUtils.Serialize(data.Data);
            await Output.WriteAsync(StampFactory.Make(result), token);
        }
    }
}
