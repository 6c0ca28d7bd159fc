/*
 * Receives the packets sent by G29CtrlDriver, reassembles and deserializes them into five typed
 * streams, and decides whether chassis control comes from the wheel or from InputJoystickControl.
 * Emergency and control-right messages go to JoystickChassisConverter. The converter's
 * control-right signal selects the switcher input and is also reported to G29Monitor. Assembler
 * errors and a 1000 ms sample of assembled data reach the monitor as well, which produces the
 * diagnostic output.
 */
using System;
using Norvilin.Robobase.Component.Communication;
using Norvilin.Robobase.Component.Communication.Udp;
using Norvilin.Robobase.Component.Driver.DataType;
using Norvilin.Robobase.Component.Driver.Joystick;
using Norvilin.Robobase.Component.Driver.Logitech;
using Norvilin.Robobase.Component.Driver.PantilCamera;
using Norvilin.Robobase.Component.Tools.Logical;
using Norvilin.Robobase.Component.Tools.SerializerData;
using Norvilin.Robobase.Component.Tools.TimeComponent;

namespace Norvilin.Robobase.Component.Driver
{
    [Serializable]
    public class G29RobotDriver : GroupComponent
    {
        public InputPort<Stamp<JoystickChassisControl>> InputJoystickControl;
        public OutputPort<Stamp<JoystickChassisControl>> OutputJoystickControl;
        public OutputPort<Stamp<bool>> OutputEmergencyStop;
        public OutputPort<Stamp<PantilCameraMotion>> OutputPantilMotion;
        public OutputPort<Stamp<PantilCameraCenter>> OutputPantilCenter;
        public OutputPort<Stamp<Diagnostics>> OutputDiagnostic;

        public G29RobotDriver()
        {
            var monitor = new G29Monitor();
            var udpReceiver = new UdpReceiver();
            var assembler = new BinaryPackageCombiner();
            // This limiter throttles only the copy of assembled data sent to the monitor. The
            // deserializer receives every assembled packet unthrottled.
            var limiter = new SpeedLimiter<byte[]>();
            var deserializer = new BinaryDeserializeN();
            var converter = new JoystickChassisConverter();
            var switcher = new SpdtSwitch<JoystickChassisControl>();

            // These are registered with the deserializer in the same type order as the sender's
            // serializer inputs.
            var outputControl = new OutputPort<Stamp<JoystickChassisControl>>();
            var outputRobotEmerge = new OutputPort<Stamp<JoystickChassisEmerge>>();
            var outputRobotRight = new OutputPort<Stamp<JoystickChassisRight>>();
            var outputCameraControl = new OutputPort<Stamp<PantilCameraMotion>>();
            var outputCameraCenter = new OutputPort<Stamp<PantilCameraCenter>>();

            deserializer.AddOutputPort(outputControl);
            deserializer.AddOutputPort(outputRobotEmerge);
            deserializer.AddOutputPort(outputRobotRight);
            deserializer.AddOutputPort(outputCameraControl);
            deserializer.AddOutputPort(outputCameraCenter);
            
            udpReceiver.SetProperty("listenPort", "{listen.port}");
            // The reassembly timeout and the listen port are braced keys, not literals.
            assembler.SetProperty("timeoutMs", "{listen.timeout}");
            
            limiter.SetProperty("OutputIntervalMs", 1000);
            
            // The value 2 matches Input2, which is exposed as InputJoystickControl. Wheel control
            // on Input1 depends on the converter's signal.
            switcher.SetProperty("DefaultSwitch", 2);

            udpReceiver.OutputBytes.Connect(assembler.InputPackage);
            assembler.OutputError.Connect(monitor.InputCombinerError);
            assembler.OutputData.Connect(limiter.Input);
            limiter.Output.Connect(monitor.InputCombinerData);
            assembler.OutputData.Connect(deserializer.InputBinary);
            
            // Wheel control leaves only through the switcher, whereas the camera streams are
            // exposed directly.
            outputControl.Connect(switcher.Input1);
            outputRobotEmerge.Connect(converter.InputEmerge);
            outputRobotRight.Connect(converter.InputRight);
            converter.OutputControlRight.Connect(switcher.InputSignal);
            converter.OutputControlRight.Connect(monitor.InputDataConnect);
            
            Add(monitor);
            Add(udpReceiver);
            Add(assembler);
            Add(limiter);
            Add(deserializer);
            Add(converter);
            Add(switcher);

            InputJoystickControl = switcher.Input2;
            OutputDiagnostic = monitor.OutputDiagnostics;
            OutputPantilMotion = outputCameraControl;
            OutputPantilCenter = outputCameraCenter;
            // The emergency output comes from the converter, not from the deserializer's emergency
            // port.
            OutputEmergencyStop = converter.OutputEmergencyStop;
            OutputJoystickControl = switcher.Output;
        }
    }
}
