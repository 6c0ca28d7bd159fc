/*
 * Builds a simulated differential chassis by wiring seven child components. Bytes from UDP are
 * decoded; chassis messages go to the VCU simulator, and broadcast messages go to an
 * EmergencySetter, which feeds the VCU its state report and drives the emergency switch. The VCU's
 * motion leaves only through that switch, and its replies are encoded and sent back over UDP. Only
 * three child ports are exposed as the composite's own.
 */
using System;
using Norvilin.Robobase.Component.Tools.Logical;
using Norvilin.Robobase.Component.Communication.Udp;
using Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype;

namespace Norvilin.Robobase.Component.Simulator.Chassis.Difference
{
    [Serializable]
    public class SimDifferenceComposite : GroupComponent
    {

        public InputPort<Stamp<RobotDifferenceMotion>> InputDiffMotionFeedBack;
        public OutputPort<Stamp<bool>> OutputEmergencySignal;
        public OutputPort<Stamp<RobotDifferenceMotion>> OutputDiffMotion;

        public SimDifferenceComposite()
        {
            var vcu = new DifferenceVcuSimulator();
            var broad = new EmergencySetter();
            var differenceChassisDecoder = new SimAutocanDecoder();
            var differenceChassisEncoder = new SimAutocanEncoder();
            var emergencySwitch = new NCSwitch<RobotDifferenceMotion>();
            var udpReceiver = new UdpReceiver();
            var udpSender = new UdpSender();

            // These are given as brace-wrapped names, while the vcu's OnEnable casts whatever
            // these properties hold to RobotBatteryInfo and RobotDifferenceParameters.
            vcu.SetProperty("BatteryInfo", "{battery.info}");
            vcu.SetProperty("DifferenceParameters", "{difference.parameters}");
            udpReceiver.SetProperty("listenPort", "{listen.port}");
            udpSender.SetProperty("remotePort", "{remote.port}");
            udpSender.SetProperty("remoteAddress", "{remote.ip}");
            // The decoder buffer is 1024 * 2 = 2048.
            differenceChassisDecoder.SetProperty("BufferSize", 1024 * 2);

            udpReceiver.OutputBytes.Connect(differenceChassisDecoder.InputByteArray);
            differenceChassisDecoder.OutputDiffMsg.Connect(vcu.InputDiffVcuMsg);
            differenceChassisDecoder.OutputBroadMsg.Connect(broad.InputBroadMsg);
            broad.OutputVcuStateReport.Connect(vcu.InputMcuStateReport);
            // The same stop signal also leaves the composite as OutputEmergencySignal.
            broad.OutputEmgStopSignal.Connect(emergencySwitch.InputSignal);
            vcu.OutputRobotMotion.Connect(emergencySwitch.Input);
            vcu.OutputMcuMsg.Connect(differenceChassisEncoder.InputDiffVcuMsg);
            differenceChassisEncoder.OutputByteArray.Connect(udpSender.BytesInputPort);

            Add(udpSender);
            Add(udpReceiver);
            Add(differenceChassisDecoder);
            Add(vcu);
            Add(differenceChassisEncoder);
            Add(emergencySwitch);
            Add(broad);

            // These fields alias the children's ports, so outside connections attach straight to
            // the children.
            this.InputDiffMotionFeedBack = vcu.InputMotionFeedBack;
            this.OutputEmergencySignal = broad.OutputEmgStopSignal;
            this.OutputDiffMotion = emergencySwitch.Output;
        }
    }
}
