/*
 * Two composite components that carry time-stamped Pose2D arrays and GridMap2D maps over UDP. The
 * sender tags each input with its port name, serializes the resulting channel pack to compressed
 * JSON and splits it into packages (maximum package size 1024) for a UDP device sender, whose
 * target device status is supplied from outside. The receiver runs the reverse chain: raw UDP
 * bytes are recombined (with a 2000 ms timeout setting), deserialized and routed by channel name
 * to the output port of the same name.
 */
using System;
using Norvilin.Robobase.Component.Communication.Udp;
using Norvilin.Robobase.Component.Communication.Udp.DataType;
using Norvilin.Robobase.Component.Tools.Channel;
using Norvilin.Robobase.Component.Tools.Channel.DataType;
using Norvilin.Robobase.Component.Tools.JsonSerializer;
using Norvilin.Robobase.Component.Tools.SerializerData;
using Norvilin.Robobase.Geometry;
using Newtonsoft.Json;

namespace Norvilin.Robobase.Component.Business.WellanixRemoteCtrl
{
    /// <summary>
    /// 远程大数据接收端
    /// </summary>
    [Serializable]
    public class RemoteLargeDataReceiver : GroupComponent
    {
        public OutputPort<Stamp<GridMap2D>> OutputObstacleMap;
        public OutputPort<Stamp<Pose2D[]>> OutputFrontLidar;

        public RemoteLargeDataReceiver() : base()
        {
            var udpReceiver = new UdpReceiver();
            var jsonDeserialize = new JsonCompressDeserializer<ChannelPack>();
            var combiner = new BinaryPackageCombiner();
            var nameUnpack = new ChannelNameUnPacker();

            combiner.SetProperty("timeoutMs", 2000);
            udpReceiver.SetProperty("listenPort", "{remote.large.listen.port}");
            udpReceiver.SetProperty("outputType", typeof(byte[]));

            // These names must equal the sender's input port names (FrontLidar, ObstacleMap),
            // because packing and unpacking pair the data up by name.
            OutputFrontLidar = new OutputPort<Stamp<Pose2D[]>>() { Name = "FrontLidar" };
            OutputObstacleMap = new OutputPort<Stamp<GridMap2D>>() { Name = "ObstacleMap" };
            nameUnpack.AddOutputPort(OutputFrontLidar);
            nameUnpack.AddOutputPort(OutputObstacleMap);

            // The wiring fixes the data path: raw datagrams, then the recombined payload, then the
            // deserialized channel pack, then the outputs selected by name.
            udpReceiver.OutputBytes.Connect(combiner.InputPackage);
            combiner.OutputData.Connect(jsonDeserialize.Input);
            jsonDeserialize.Output.Connect(nameUnpack.InputPortData);

            Add(udpReceiver);
            Add(combiner);
            Add(jsonDeserialize);
            Add(nameUnpack);
        }
    }

    /// <summary>
    /// 远程大数据发送端
    /// </summary>
    [Serializable]
    public class RemoteLargeDataSender : GroupComponent
    {
        public InputPort<Stamp<UdpDeviceStatus>> InputConnectDevice;
        public InputPort<Stamp<Pose2D[]>> InputFrontLidar;
        public InputPort<Stamp<GridMap2D>> InputObstacleMap;

        public RemoteLargeDataSender() : base()
        {
            var namePack = new ChannelNamePacker();
            var jsonSerialize = new JsonCompressSerializer<ChannelPack>();
            var split = new BinaryPackageSplit();
            var udpSender = new UdpDeviceSender();

            split.SetProperty("maxPackageSize", 1024);
            udpSender.SetProperty("remotePort", "{remote.large.send.port}");

            InputFrontLidar = new InputPort<Stamp<Pose2D[]>>() { Name = "FrontLidar" };
            InputObstacleMap = new InputPort<Stamp<GridMap2D>>() { Name = "ObstacleMap" };
            namePack.AddInputPort(InputFrontLidar);
            namePack.AddInputPort(InputObstacleMap);

            namePack.OutputPortData.Connect(jsonSerialize.Input);
            jsonSerialize.Output.Connect(split.InputData);
            split.OutputPackage.Connect(udpSender.InputByteArray);
            // The device status port is exposed directly, so whatever is connected to
            // InputConnectDevice feeds the UDP sender itself.
            InputConnectDevice = udpSender.InputDeviceStatus;

            Add(namePack);
            Add(jsonSerialize);
            Add(split);
            Add(udpSender);
        }
    }
}
