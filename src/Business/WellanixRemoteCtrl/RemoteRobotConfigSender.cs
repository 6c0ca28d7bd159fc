/*
 * Mirrors RemoteRobotConfigReceiver: ChannelNamePacker gathers five typed inputs into one
 * ChannelPack, which is serialized to JSON and sent over UDP to a configured remote port. The
 * serialized bytes go straight to the UDP sender with no splitting, so each pack reaches the
 * sender whole. A sixth public input, InputConnectDevice, bypasses the packing chain and feeds the
 * UDP sender's device-status input.
 */
using System;
using Norvilin.Robobase.Component.Communication.Udp;
using Norvilin.Robobase.Component.Communication.Udp.DataType;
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
    public class RemoteRobotConfigSender: GroupComponent
    {
        /// <summary>
        /// Unlike the other inputs, this one is not created here. The constructor aliases it to the
        /// UDP sender's own device-status input, so whatever connects to it drives the sender
        /// directly.
        /// </summary>
        public InputPort<Stamp<UdpDeviceStatus>> InputConnectDevice; // 设备连接事件

        public InputPort<Stamp<Trigger>> InputQueryReferTrigger; // 查询RTK原点回调

        public InputPort<Stamp<RtkAccount>> InputRtkAccount; // RTK原点

        public InputPort<Stamp<Pose2D>> InputLidarSetupOrigin; // 雷达安装偏差（从外部关节到当前部件的坐标系变换）
        
        public InputPort<Stamp<double>> InputMpcBoundaryLeft; // 车宽最左边界
        
        public InputPort<Stamp<double>> InputMpcBoundaryRight; // 车宽最右边界

        public RemoteRobotConfigSender()
        {
            // 部件实例化
            var channelPack = new ChannelNamePacker();
            var jsonSerializer = new JsonSerializer<ChannelPack>();
            var udpSender = new UdpDeviceSender();
            
            // 配置组件属性
            udpSender.SetProperty("remotePort", "{remote.config.send.port}");
            
            // 配置输入名字
            InputQueryReferTrigger = new InputPort<Stamp<Trigger>> { Name = @"QueryReferTrigger" };
            InputRtkAccount = new InputPort<Stamp<RtkAccount>> { Name = @"RtkAccount" };
            InputLidarSetupOrigin = new InputPort<Stamp<Pose2D>> { Name = @"LidarSetupOrigin" };
            InputMpcBoundaryLeft = new InputPort<Stamp<double>> { Name = @"MpcBoundaryLeft" };
            InputMpcBoundaryRight = new InputPort<Stamp<double>> { Name = @"MpcBoundaryRight" };
            
            // 绑定输入
            channelPack.AddInputPort(InputQueryReferTrigger);
            channelPack.AddInputPort(InputRtkAccount);
            channelPack.AddInputPort(InputLidarSetupOrigin);
            channelPack.AddInputPort(InputMpcBoundaryLeft);
            channelPack.AddInputPort(InputMpcBoundaryRight);

            // 构建图
            channelPack.OutputPortData.Connect(jsonSerializer.Input);
            jsonSerializer.Output.Connect(udpSender.InputByteArray);
            
            // This is the only public input not bound to the packer. It is a reference to the
            // sender's port, not a new port, so replacing it afterwards would detach it from the
            // sender.
            this.InputConnectDevice = udpSender.InputDeviceStatus;
        
            // 部件管理
            this.Add(channelPack);
            this.Add(jsonSerializer);
            this.Add(udpSender);
        }
    }
}
