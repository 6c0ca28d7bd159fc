/*
 * Groups an Ld19 frame unpacker, encoder and UDP sender into one component that turns polar point
 * arrays into bytes sent over UDP. Points enter at the unpacker's exported port, pass to the
 * encoder and then to the sender. Child settings are given as brace names bound to the group's own
 * lidar.* and remote.* properties, which SimLidarRpcServer sets before enabling.
 */
using System;
using Norvilin.Robobase.Component.Coordinate.DataType;
using Norvilin.Robobase.Component.Driver.Lidar;
using Norvilin.Robobase.Component.Communication.Udp;
using Norvilin.Robobase.Component.Driver.Lidar.DataType;

namespace Norvilin.Robobase.Component.Simulator.Lidar
{
    [Serializable]
    public class SimLd19Composite : GroupComponent
    {
        public InputPort<Stamp<PolarPoint[]>> InputPolarArray;

        public SimLd19Composite()
        {
            var encoder = new Ld19Encoder();
            var unpacker = new Ld19FrameUnpacker();
            var udpSender = new UdpSender();
            //内部连接
            unpacker.OutputLdMsg.Connect(encoder.InputLdMessage);
            encoder.OutputByteArray.Connect(udpSender.BytesInputPort);
            //连接性约束
            unpacker.SetProperty("StartRad", "{lidar.startRad}");
            unpacker.SetProperty("RangeRad", "{lidar.rangeRad}");
            encoder.SetProperty("Rotation", "{lidar.rotation}");
            encoder.SetProperty("Flip", "{lidar.flip}");
            udpSender.SetProperty("remotePort", "{remote.port}");
            udpSender.SetProperty("remoteAddress", "{remote.ip}");
            //导出
            InputPolarArray = unpacker.InputPolarArray;
            //加入组合
            _components.Add(unpacker);
            _components.Add(encoder);
            _components.Add(udpSender);
        }
    }
}
