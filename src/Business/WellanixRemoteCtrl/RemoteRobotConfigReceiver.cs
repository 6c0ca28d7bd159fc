/*
 * Listens for UDP datagrams on a configured port, decodes each one as a JSON ChannelPack, and
 * splits the pack into five typed outputs: a reference-query trigger, an RTK account, the lidar
 * mounting pose, and the left and right MPC boundaries. Bytes pass from UdpReceiver to
 * JsonDeserializer to ChannelNameUnPacker, and the unpacker's outputs are exposed directly as this
 * group's public ports. No package combiner sits in the chain, which matches
 * RemoteRobotConfigSender, since that sender serializes without splitting.
 */
using System;
using Norvilin.Robobase.Component.Communication.Udp;
using Norvilin.Robobase.Component.Driver.DataType;
using Norvilin.Robobase.Component.Driver.Joystick;
using Norvilin.Robobase.Component.Driver.Rtk.DataType;
using Norvilin.Robobase.Component.Tools.Channel;
using Norvilin.Robobase.Component.Tools.Channel.DataType;
using Norvilin.Robobase.Component.Tools.JsonSerializer;
using Norvilin.Robobase.Geometry;

namespace Norvilin.Robobase.Component.Business.WellanixRemoteCtrl
{
    [Serializable]
    public class RemoteRobotConfigReceiver: GroupComponent
    {
        public OutputPort<Stamp<Trigger>> OutputQueryReferTrigger; // 查询RTK原点回调

        public OutputPort<Stamp<RtkAccount>> OutputRtkAccount; // RTK原点

        public OutputPort<Stamp<Pose2D>> OutputLidarSetupOrigin; // 雷达安装偏差（从外部关节到当前部件的坐标系变换）
        
        public OutputPort<Stamp<double>> OutputMpcBoundaryLeft; // 车宽最左边界
        
        public OutputPort<Stamp<double>> OutputMpcBoundaryRight; // 车宽最右边界

        public RemoteRobotConfigReceiver()
        {
            // 部件实例化
            var udpReceiver = new UdpReceiver();
            var jsonDeserializer = new JsonDeserializer<ChannelPack>();
            var unpacker = new ChannelNameUnPacker();

            // 配置组件属性
            udpReceiver.SetProperty(@"listenPort", @"{remote.config.listen.port}");
            // Raw byte arrays are needed because the next stage is the JSON deserializer's byte
            // input.
            udpReceiver.SetProperty(@"outputType", typeof(byte[]));

            // 配置输出名字
            OutputQueryReferTrigger = new OutputPort<Stamp<Trigger>> { Name = @"QueryReferTrigger" };
            OutputRtkAccount = new OutputPort<Stamp<RtkAccount>> { Name = @"RtkAccount" };
            OutputLidarSetupOrigin = new OutputPort<Stamp<Pose2D>> { Name = @"LidarSetupOrigin" };
            OutputMpcBoundaryLeft = new OutputPort<Stamp<double>> { Name = @"MpcBoundaryLeft" };
            OutputMpcBoundaryRight = new OutputPort<Stamp<double>> { Name = @"MpcBoundaryRight" };
            
            // 绑定输出
            unpacker.AddOutputPort(OutputQueryReferTrigger);
            unpacker.AddOutputPort(OutputRtkAccount);
            unpacker.AddOutputPort(OutputLidarSetupOrigin);
            unpacker.AddOutputPort(OutputMpcBoundaryLeft);
            unpacker.AddOutputPort(OutputMpcBoundaryRight);

            // 构建图
            udpReceiver.OutputBytes.Connect(jsonDeserializer.Input);
            jsonDeserializer.Output.Connect(unpacker.InputPortData);

            // 部件管理
            this.Add(udpReceiver);
            this.Add(jsonDeserializer);
            this.Add(unpacker);
        }
    }
}
