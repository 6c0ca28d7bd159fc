/*
 * Receives robot status over UDP and fans it out to ten typed outputs: joystick speed level and
 * right-wheel state, RTK reference in WGS84 and RTK account, current pose, GGA data, three
 * diagnostics streams and MPC parameters. Unlike the config and track-command receivers, the bytes
 * pass through a BinaryPackageCombiner before JSON decoding, because RemoteRobotInfoSender cuts
 * its serialized pack into pieces of at most 1024 with BinaryPackageSplit. The rebuilt payload is
 * deserialized as a ChannelPack, and ChannelNameUnPacker hands each named channel to the matching
 * public port.
 */
using System;
using Norvilin.Robobase.Component.Algorithm.PathTracker.Mpc.DateType;
using Norvilin.Robobase.Component.Communication.Udp;
using Norvilin.Robobase.Component.Driver.DataType;
using Norvilin.Robobase.Component.Driver.Joystick;
using Norvilin.Robobase.Component.Driver.Rtk.DataType;
using Norvilin.Robobase.Component.Tools.Channel;
using Norvilin.Robobase.Component.Tools.Channel.DataType;
using Norvilin.Robobase.Component.Tools.JsonSerializer;
using Norvilin.Robobase.Component.Tools.SerializerData;
using Norvilin.Robobase.Geometry;

namespace Norvilin.Robobase.Component.Business.WellanixRemoteCtrl
{
    [Serializable]
    public class RemoteRobotInfoReceiver: GroupComponent
    {
        public OutputPort<Stamp<double>> OutputJoystickSpeedLevel; // 遥控器速度档位
        
        public OutputPort<Stamp<JoystickChassisRight>> OutputJoystickChassisRight; // 遥控器右轮状态

        public OutputPort<Stamp<Wgs84>> OutputRtkRefer; // RTK原点经纬度
        
        public OutputPort<Stamp<RtkAccount>> OutputRtkAccount; // RTK原点

        public OutputPort<Stamp<Pose2D>> OutputCurrentPose; // 当前位姿
        
        public OutputPort<Stamp<Gpgga>> OutputGpgga; // Gpgga诊断
        
        public OutputPort<Stamp<Diagnostics>> OutputFrontLidarDiagnostic; // 前雷达诊断
        
        public OutputPort<Stamp<Diagnostics>> OutputRtkDiagnostic; // Rtk诊断
        
        public OutputPort<Stamp<Diagnostics>> OutputChassisDiagnostic; // 底盘诊断

        public OutputPort<Stamp<NMpcParameter>> OutputNMpcParameter; // MPC参数

        public RemoteRobotInfoReceiver()
        {
            // 部件实例化
            var udpReceiver = new UdpReceiver();
            var jsonDeserializer = new JsonDeserializer<ChannelPack>();
            var packageCombiner = new BinaryPackageCombiner();
            var unpacker = new ChannelNameUnPacker();

            // 配置组件属性
            udpReceiver.SetProperty(@"listenPort", @"{remote.info.listen.port}");
            // Raw bytes are required because the combiner, not the deserializer, is the first
            // consumer in this chain.
            udpReceiver.SetProperty(@"outputType", typeof(byte[]));
            // The property name marks 2000 as milliseconds. The paired sender splits at 1024, so a
            // pack longer than that arrives in several pieces; for example, a 2500-long pack needs
            // at least three, since 2500 / 1024 rounds up to 3.
            packageCombiner.SetProperty(@"timeoutMs", 2000);
            
            // 配置输出名字
            OutputJoystickSpeedLevel = new OutputPort<Stamp<double>> { Name = @"JoystickSpeedLevel" };
            OutputJoystickChassisRight =
                new OutputPort<Stamp<JoystickChassisRight>> { Name = @"JoystickChassisRight" };

            OutputRtkRefer = new OutputPort<Stamp<Wgs84>> { Name = @"RtkRefer" };
            OutputRtkAccount = new OutputPort<Stamp<RtkAccount>> { Name = @"RtkAccount" };
            OutputCurrentPose = new OutputPort<Stamp<Pose2D>> { Name = @"CurrentPose" };
            OutputGpgga = new OutputPort<Stamp<Gpgga>> { Name = @"Gpgga" };
            
            OutputFrontLidarDiagnostic = new OutputPort<Stamp<Diagnostics>> { Name = @"FrontLidarDiagnostic" };
            OutputRtkDiagnostic = new OutputPort<Stamp<Diagnostics>> { Name = @"RtkDiagnostic" };
            OutputChassisDiagnostic = new OutputPort<Stamp<Diagnostics>> { Name = @"ChassisDiagnostic" };
            
            OutputNMpcParameter = new OutputPort<Stamp<NMpcParameter>> { Name = @"NMpcParameter" };

            // 绑定输出
            unpacker.AddOutputPort(OutputJoystickSpeedLevel);
            unpacker.AddOutputPort(OutputJoystickChassisRight);
            unpacker.AddOutputPort(OutputRtkRefer);
            unpacker.AddOutputPort(OutputRtkAccount);
            unpacker.AddOutputPort(OutputCurrentPose);
            unpacker.AddOutputPort(OutputGpgga);
            
            unpacker.AddOutputPort(OutputFrontLidarDiagnostic);
            unpacker.AddOutputPort(OutputRtkDiagnostic);
            unpacker.AddOutputPort(OutputChassisDiagnostic);
            
            unpacker.AddOutputPort(OutputNMpcParameter);
            
            // 构建图

            udpReceiver.OutputBytes.Connect(packageCombiner.InputPackage);
            packageCombiner.OutputData.Connect(jsonDeserializer.Input);
            jsonDeserializer.Output.Connect(unpacker.InputPortData);

            // 部件管理
            this.Add(udpReceiver);
            this.Add(packageCombiner);
            this.Add(jsonDeserializer);
            this.Add(unpacker);
        }
    }
}
