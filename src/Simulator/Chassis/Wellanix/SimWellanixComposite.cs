/*
 * Assembles a simulated Wellanix chassis from child components. CAN frames arrive as UDP bytes,
 * are deserialized and decoded into control commands for the controller. The controller's battery,
 * battery-flag and control feedback are encoded back into CAN frames, serialized and sent over
 * UDP. Outside the group, only the controller's target-motion output and motion-feedback input are
 * exposed.
 */
using System;
using Norvilin.Robobase.Component.Communication;
using Norvilin.Robobase.Component.Communication.Udp;
using Norvilin.Robobase.Component.Driver.WellanixChassis;
using Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype;
using Norvilin.Robobase.Component.Tools.SerializerData;

namespace Norvilin.Robobase.Component.Simulator.Chassis.Wellanix
{
    [Serializable]
    public class SimWellanixComposite : GroupComponent
    {
        /// <summary>
        /// Both port fields are assigned the controller's own port objects, so connections made to
        /// them attach directly to the controller.
        /// </summary>
        public InputPort<Stamp<RobotDifferenceMotion>> InputDiffMotionFeedBack;
        public OutputPort<Stamp<RobotDifferenceMotion>> OutputDiffMotion;

        public SimWellanixComposite()
        {
            SimWellanixController wellanixController = new SimWellanixController();
            SimWellanixCmdDecoder cmdDecoder = new SimWellanixCmdDecoder();
            SimWellanixFbEncoder fbEncoder = new SimWellanixFbEncoder();

            BinarySerializer<CanFrame> serializer = new BinarySerializer<CanFrame>();
            BinaryDeserializer<CanFrame> deserializer = new BinaryDeserializer<CanFrame>();

            UdpReceiver udpReceiver = new UdpReceiver();
            UdpSender udpSender = new UdpSender();

            // The settings are brace-delimited strings, passed to the children as written.
            wellanixController.SetProperty("BatteryInfo", "{battery.info}");
            udpReceiver.SetProperty("listenPort", "{listen.port}");
            udpSender.SetProperty("remotePort", "{remote.port}");
            udpSender.SetProperty("remoteAddress", "{remote.ip}");


            // Receive path: UDP bytes become a CanFrame, then a control command, then input to the
            // controller.
            udpReceiver.OutputBytes.Connect(deserializer.Input);
            deserializer.Output.Connect(cmdDecoder.InputCanFrame);
            cmdDecoder.OutputCtrlCmd.Connect(wellanixController.InputCtrlCmd);
            wellanixController.OutputBmsFb.Connect(fbEncoder.InputBmsFb);
            wellanixController.OutputBmsFlagFb.Connect(fbEncoder.InputBmsFlagFb);
            wellanixController.OutputCtrlFb.Connect(fbEncoder.InputCtrlFb);

            // Send path: encoded feedback frames are serialized and handed to the UDP sender.
            fbEncoder.OutputCanFrame.Connect(serializer.Input);
            serializer.Output.Connect(udpSender.BytesInputPort);


            this.Add(udpReceiver);
            this.Add(serializer);
            this.Add(cmdDecoder);
            this.Add(wellanixController);
            this.Add(fbEncoder);
            this.Add(deserializer);
            this.Add(udpSender);


            this.OutputDiffMotion = wellanixController.OutputTargetMotion;
            this.InputDiffMotionFeedBack = wellanixController.InputMotionFeedBack;
        }
    }

}
