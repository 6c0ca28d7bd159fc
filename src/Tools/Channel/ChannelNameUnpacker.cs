/*
 * Reads one ChannelPack per call and writes its payload to every output port whose name equals the
 * pack's PortName; a pack that matches no port is dropped.
 */
using Norvilin.Robobase.Component.Tools.Channel.DataType;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Norvilin.Robobase.Component.Tools.Channel
{
    [Serializable]
    public class ChannelNameUnPacker : BaseComponent
    {
        public override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            var portPack = await InputPortData.ReadAsync(cancellationToken);
            var portData = portPack.Data;

            foreach (var basePort in _outputPorts)
            {
                // Names must match the packing side's input port names exactly, case included.
                if(basePort.Name == portData.PortName)
                    await Tools.ChannelUtils.ParseAsync(basePort, portData.Data, cancellationToken);
            }
        }
        public InputPort<Stamp<ChannelPack>> InputPortData = new InputPort<Stamp<ChannelPack>>();
    }
}
