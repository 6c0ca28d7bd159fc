/*
 * Builds the simulated Ackerman chassis as a component group. UDP bytes are decoded into VCU and
 * broadcast messages. The VCU simulator answers through the encoder and the UDP sender. Motion
 * commands pass through a switch whose signal is the emergency setter's stop output. The braced
 * setting values name group properties, and the RPC server sets those same keys. Only the
 * motion-feedback input, the emergency signal and the switched motion output are exposed.
 */
using Norvilin.Robobase.Component.Communication.Udp;
using Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype;
using Norvilin.Robobase.Component.Tools.Logical;

using System;

namespace Norvilin.Robobase.Component.Simulator.Chassis.Ackerman
{
    [Serializable]
    public class SimAckermanComposite : GroupComponent
    {
        public InputPort<Stamp<RobotAckermanMotion>> InputAckermanMotionFeedBack;
        public OutputPort<Stamp<bool>> OutputEmergencySignal;
        public OutputPort<Stamp<RobotAckermanMotion>> OutputAckermanMotionCtrl;

        public SimAckermanComposite()
        {
            //Define components
            var ackermanVcuSimulator = new AckermanVcuSimulator();
            var emergencySetter = new EmergencySetter();
            var simAutocanDecoder = new SimAutocanDecoder();
            var simAutocanEncoder = new SimAutocanEncoder();
            // Motion commands reach OutputAckermanMotionCtrl only through this switch, whose
            // InputSignal is wired to the emergency stop output.
            var ncSwitch = new NCSwitch<RobotAckermanMotion>();
            var udpReceiver = new UdpReceiver();
            var udpSender = new UdpSender();
            //Set Property
            ackermanVcuSimulator.SetProperty("RobotBatteryInfo", "{battery.info}");
            ackermanVcuSimulator.SetProperty("RobotAckermanParameters", "{ackerman.parameters}");
            udpReceiver.SetProperty("listenPort", "{listen.port}");
            udpSender.SetProperty("remotePort", "{remote.port}");
            udpSender.SetProperty("remoteAddress", "{remote.ip}");
            // The decoder buffer size is fixed at 2048 here rather than taken from a group
            // property.
            simAutocanDecoder.SetProperty("BufferSize", 2048);

            //Connect components
            udpReceiver.OutputBytes.Connect(simAutocanDecoder.InputByteArray);
            simAutocanDecoder.OutputAckermanMsg.Connect(ackermanVcuSimulator.InputAckermanVcuMsg);
            simAutocanDecoder.OutputBroadMsg.Connect(emergencySetter.InputBroadMsg);
            emergencySetter.OutputVcuStateReport.Connect(ackermanVcuSimulator.InputMcuStateReport);
            emergencySetter.OutputEmgStopSignal.Connect(ncSwitch.InputSignal);
            ackermanVcuSimulator.OutputRobotMotion.Connect(ncSwitch.Input);
            ackermanVcuSimulator.OutputAckermanVcuMsg.Connect(simAutocanEncoder.InputAckermanVcuMsg);
            simAutocanEncoder.OutputByteArray.Connect(udpSender.BytesInputPort);

            //Add components
            Add(udpSender);
            Add(udpReceiver);
            Add(simAutocanDecoder);
            Add(ackermanVcuSimulator);
            Add(simAutocanEncoder);
            Add(ncSwitch);
            Add(emergencySetter);

            //Expose ports
            //Input stamped msg
            this.InputAckermanMotionFeedBack = ackermanVcuSimulator.InputMotionFeedBack;
            //Output stamped msg
            this.OutputEmergencySignal = emergencySetter.OutputEmgStopSignal;
            // The exposed fields are the inner components' own port objects, so a connection made
            // to the group lands directly on those components.
            this.OutputAckermanMotionCtrl = ncSwitch.Output;

        }
    }
}
