/*
 * Turns G29 wheel events into chassis and pan-tilt camera commands and sends them to the robot
 * over UDP. G29Controller, with IntervalMs set to 50, emits five typed streams into local input
 * ports. BinarySerializerN packs these into one binary stream, BinaryPackageSplit cuts it into
 * packages of at most 512 bytes, and UdpSender sends them to the configured robot address and
 * port. Events come from G29Mock in simulation or from G29Device on hardware.
 */
using System;
using Norvilin.Robobase.Component.Communication.Udp;
using Norvilin.Robobase.Component.Driver.Joystick;
using Norvilin.Robobase.Component.Driver.Logitech;
using Norvilin.Robobase.Component.Driver.PantilCamera;
using Norvilin.Robobase.Component.Tools.SerializerData;

namespace Norvilin.Robobase.Component.Driver
{
    /**
     * G29方向盘控制端
     */
    [Serializable]
    public class G29CtrlDriver : GroupComponent
    {
        /// <summary>
        /// Mock is public, unlike every other child component here, so simulated wheel events can
        /// be injected from outside.
        /// </summary>
        public G29Mock Mock;
        public G29CtrlDriver()
        {
            //基础组件，供内部组合
            var g29Controller = new G29Controller();
            var serializerN = new BinarySerializerN();
            var packageSplit = new BinaryPackageSplit();
            var udpSender = new UdpSender();

            //口关联
            var inputControl = new InputPort<Stamp<JoystickChassisControl>>();
            // These ports exist only to be registered with serializerN. They are added in the same
            // type order as the output ports that G29RobotDriver registers with its deserializer.
            var inputRobotEmerge = new InputPort<Stamp<JoystickChassisEmerge>>();
            var inputRobotRight = new InputPort<Stamp<JoystickChassisRight>>();
            var inputCameraControl = new InputPort<Stamp<PantilCameraMotion>>();
            var inputCameraCenter = new InputPort<Stamp<PantilCameraCenter>>();

            //序列化关联
            serializerN.AddInputPort(inputControl);
            serializerN.AddInputPort(inputRobotEmerge);
            serializerN.AddInputPort(inputRobotRight);
            serializerN.AddInputPort(inputCameraControl);
            serializerN.AddInputPort(inputCameraCenter);
            
            //参数设定
            g29Controller.SetProperty("IntervalMs", 50);
            // The receiving side reassembles these packages with BinaryPackageCombiner.
            packageSplit.SetProperty("maxPackageSize", 512);
            udpSender.SetProperty("remoteAddress","{robot.address}");
            udpSender.SetProperty("remotePort","{robot.port}");

            //内部组合
            g29Controller.OutputRobotControl.Connect(inputControl);
            g29Controller.OutputRobotEmergencyStop.Connect(inputRobotEmerge);
            g29Controller.OutputRobotRight.Connect(inputRobotRight);
            g29Controller.OutputCameraControl.Connect(inputCameraControl);
            g29Controller.OutputCameraCenter.Connect(inputCameraCenter);
            serializerN.OutputBinary.Connect(packageSplit.InputData);
            packageSplit.OutputPackage.Connect(udpSender.BytesInputPort);

            //添加到内部
            Add(g29Controller);
            Add(serializerN);
            Add(packageSplit);
            Add(udpSender);

#region 使用模拟硬件时
            Mock = new G29Mock();
            Mock.IsRequireSimulator = true;
            Mock.OutputG29Event.Connect(g29Controller.InputG29Event);
            Add(Mock);
#endregion

#region 驱动真实硬件时
            var g29Device = new G29Device();
            // Both event sources feed the same InputG29Event, and the two flags mark which one
            // belongs to which mode.
            g29Device.IsRequireHardware = true;
            g29Device.OutputG29Event.Connect(g29Controller.InputG29Event);
            Add(g29Device);
#endregion
        }
    }
}
