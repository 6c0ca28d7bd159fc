/*
 * Deserializes each incoming byte array into an object and passes it to every registered output
 * port through ChannelUtils.ParseAsync, handling one input per ExecuteAsync call.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Tools.Channel.Tools;
using Norvilin.Robobase.Component.Tools.SerializerData.Tools;

namespace Norvilin.Robobase.Component.Tools.SerializerData
{
    [Serializable]
    public class BinaryDeserializeN : BaseComponent
    {
        public InputPort<Stamp<byte[]>> InputBinary = new InputPort<Stamp<byte[]>>();

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var data = await InputBinary.ReadAsync(token);
            var result = BinarySerializeUtils.Deserialize(data.Data);
            // Ports are visited in sequence, and each one is awaited before the next.
            foreach (var output in _outputPorts)
            {
                await ChannelUtils.ParseAsync(output, result, token);
            }
        }
    }
}
