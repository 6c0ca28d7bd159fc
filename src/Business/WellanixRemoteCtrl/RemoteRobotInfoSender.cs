/*
 * Collects robot status from ten data inputs and sends it as JSON over UDP to a configured remote
 * port, in pieces of at most 1024. Four channels (joystick speed level, right-wheel state, current
 * pose and GGA data) go straight into ChannelNamePacker. The three diagnostics, RTK reference, RTK
 * account and MPC parameters first pass through a ChannelBufferN, whose trigger is fed by
 * device-status events. Each status event enters a passthrough that forwards it both to the UDP
 * sender and, through a TriggerTranslator, to that buffer trigger. The packed ChannelPack is
 * serialized, cut by BinaryPackageSplit and handed to UdpDeviceSender; RemoteRobotInfoReceiver
 * reverses these steps.
 */
using System;
using Norvilin.Robobase.Component.Algorithm.PathTracker.Mpc.DateType;
using Norvilin.Robobase.Component.Communication.Udp;
using Norvilin.Robobase.Component.Communication.Udp.DataType;
using Norvilin.Robobase.Component.Driver.DataType;
using Norvilin.Robobase.Component.Driver.Joystick;
using Norvilin.Robobase.Component.Driver.Rtk.DataType;
using Norvilin.Robobase.Component.Tools.Channel;
using Norvilin.Robobase.Component.Tools.Channel.DataType;
using Norvilin.Robobase.Component.Tools.JsonSerializer;
using Norvilin.Robobase.Component.Tools.Logical;
using Norvilin.Robobase.Component.Tools.SerializerData;
using Norvilin.Robobase.Geometry;

namespace Norvilin.Robobase.Component.Business.WellanixRemoteCtrl
{
    [Serializable]
    public class RemoteRobotInfoSender: GroupComponent
    {
        /// <summary>
        /// Backed by the passthrough's input, which is assigned near the end of the constructor, so
        /// one status event reaches both the UDP sender and the buffer trigger.
        /// </summary>
        public InputPort<Stamp<UdpDeviceStatus>> InputConnectDevice; // 设备连接事件
        
        public InputPort<Stamp<Diagnostics>> InputFrontLidarDiagnostic; // 前雷达诊断
        
        public InputPort<Stamp<Diagnostics>> InputRtkDiagnostic; // Rtk诊断
        
        public InputPort<Stamp<Diagnostics>> InputChassisDiagnostic; // 底盘诊断

        public InputPort<Stamp<double>> InputJoystickSpeedLevel; // 遥控器速度档位
        
        public InputPort<Stamp<JoystickChassisRight>> InputJoystickChassisRight; // 遥控器右轮状态
        
        public InputPort<Stamp<Pose2D>> InputCurrentPose; // 当前位姿
        
        public InputPort<Stamp<Gpgga>> InputGpgga; // Gpgga诊断
        
        public InputPort<Stamp<Wgs84>> InputRtkRefer; // RTK原点经纬度
        
        public InputPort<Stamp<RtkAccount>> InputRtkAccount; // RTK原点

        public InputPort<Stamp<NMpcParameter>> InputNMpcParameter; // MPC参数

        public RemoteRobotInfoSender()
        {
            // 部件实例化
            var passthrough = new Passthrough<UdpDeviceStatus>();
            // Its output is the only connection to buffer.InputTrigger, so the six buffered
            // channels depend on device-status events arriving here.
            var normalizer = new TriggerTranslator<UdpDeviceStatus>();
            var buffer = new ChannelBufferN();
            var channelPack = new ChannelNamePacker();
            var jsonSerializer = new JsonSerializer<ChannelPack>();
            var splitter = new BinaryPackageSplit();
            var udpSender = new UdpDeviceSender();
            
            // 配置
            splitter.SetProperty("maxPackageSize", 1024);
            udpSender.SetProperty("remotePort", "{remote.info.send.port}");

            // 配置输入名字
            InputFrontLidarDiagnostic = new InputPort<Stamp<Diagnostics>> { Name = @"FrontLidarDiagnostic" };
            InputRtkDiagnostic = new InputPort<Stamp<Diagnostics>> { Name = @"RtkDiagnostic" };
            InputChassisDiagnostic = new InputPort<Stamp<Diagnostics>> { Name = @"ChassisDiagnostic" };
            
            InputJoystickSpeedLevel = new InputPort<Stamp<double>> { Name = @"JoystickSpeedLevel" };
            InputJoystickChassisRight =
                new InputPort<Stamp<JoystickChassisRight>> { Name = @"JoystickChassisRight" };

            InputCurrentPose = new InputPort<Stamp<Pose2D>> { Name = @"CurrentPose" };
            InputGpgga = new InputPort<Stamp<Gpgga>> { Name = @"Gpgga" };
            InputRtkRefer = new InputPort<Stamp<Wgs84>> { Name = @"RtkRefer" };
            InputRtkAccount = new InputPort<Stamp<RtkAccount>> { Name = @"RtkAccount" };
            
            InputNMpcParameter = new InputPort<Stamp<NMpcParameter>>() { Name = @"NMpcParameter" };

            // 触发类型归一化
            var frontLidarDiagnostic = new OutputPort<Stamp<Diagnostics>> { Name = @"FrontLidarDiagnostic" };
            var rtkDiagnostic = new OutputPort<Stamp<Diagnostics>> { Name = @"RtkDiagnostic" };
            var chassisDiagnostic = new OutputPort<Stamp<Diagnostics>> { Name = @"ChassisDiagnostic" };
            
            var rtkRefer = new OutputPort<Stamp<Wgs84>> { Name = @"RtkRefer" };
            var rtkAccount = new OutputPort<Stamp<RtkAccount>> { Name = @"RtkAccount" };

            var nMpcParameter = new OutputPort<Stamp<NMpcParameter>>() { Name = @"NMpcParameter" };
            
            // Six of the ten data inputs are registered with the buffer rather than the packer.
            // The joystick, pose and GGA inputs skip it.
            buffer.AddInputPort(InputFrontLidarDiagnostic);
            buffer.AddInputPort(InputRtkDiagnostic);
            buffer.AddInputPort(InputChassisDiagnostic);

            buffer.AddInputPort(InputRtkRefer);
            buffer.AddInputPort(InputRtkAccount);
            
            buffer.AddInputPort(InputNMpcParameter);

            // These outputs are listed in the same order as the buffer inputs above. A new
            // buffered channel needs an entry in both lists.
            buffer.AddOutputPort(frontLidarDiagnostic);
            buffer.AddOutputPort(rtkDiagnostic);
            buffer.AddOutputPort(chassisDiagnostic);

            buffer.AddOutputPort(rtkRefer);
            buffer.AddOutputPort(rtkAccount);
            
            buffer.AddOutputPort(nMpcParameter);

            // 缓冲后数据的打包输入
            var bufferedRtkRefer = new InputPort<Stamp<Wgs84>> { Name = @"RtkRefer" };
            var bufferedRtkAccount = new InputPort<Stamp<RtkAccount>> { Name = @"RtkAccount" };
            
            var bufferedFrontLidarDiagnostic = new InputPort<Stamp<Diagnostics>> { Name = @"FrontLidarDiagnostic" };
            var bufferedRtkDiagnostic = new InputPort<Stamp<Diagnostics>> { Name = @"RtkDiagnostic" };
            var bufferedChassisDiagnostic = new InputPort<Stamp<Diagnostics>> { Name = @"ChassisDiagnostic" };

            var bufferedNMpcParameter = new InputPort<Stamp<NMpcParameter>>() { Name = @"NMpcParameter" };
            
            // 绑定输入
            channelPack.AddInputPort(InputJoystickSpeedLevel);
            channelPack.AddInputPort(InputJoystickChassisRight);
            
            channelPack.AddInputPort(InputCurrentPose);
            channelPack.AddInputPort(InputGpgga);
            channelPack.AddInputPort(bufferedRtkRefer);
            channelPack.AddInputPort(bufferedRtkAccount);

            channelPack.AddInputPort(bufferedFrontLidarDiagnostic);
            channelPack.AddInputPort(bufferedRtkDiagnostic);
            channelPack.AddInputPort(bufferedChassisDiagnostic);

            channelPack.AddInputPort(bufferedNMpcParameter);

            // 构建图
            passthrough.Output.Connect(normalizer.Input);
            passthrough.Output.Connect(udpSender.InputDeviceStatus);

            normalizer.Output.Connect(buffer.InputTrigger);

            // Each buffer output is joined to the packer input with the same channel name. This
            // link is the only path from the buffer to the packer, so a buffered channel without
            // it never gets packed.
            frontLidarDiagnostic.Connect(bufferedFrontLidarDiagnostic);
            rtkDiagnostic.Connect(bufferedRtkDiagnostic);
            chassisDiagnostic.Connect(bufferedChassisDiagnostic);

            rtkRefer.Connect(bufferedRtkRefer);
            rtkAccount.Connect(bufferedRtkAccount);
            
            nMpcParameter.Connect(bufferedNMpcParameter);
            
            // Serialization comes before splitting, so the receiver can combine the byte pieces
            // first and only then deserialize a whole JSON document.
            channelPack.OutputPortData.Connect(jsonSerializer.Input);
            jsonSerializer.Output.Connect(splitter.InputData);
            splitter.OutputPackage.Connect(udpSender.InputByteArray);
            
            // 属性输出
            this.InputConnectDevice = passthrough.Input;

            // 部件管理
            this.Add(passthrough);
            this.Add(normalizer);
            
            this.Add(buffer);
            
            this.Add(channelPack);
            this.Add(jsonSerializer);
            this.Add(splitter);

            this.Add(udpSender);
        }
    }
}
