/*
 * Assembles a differential-drive chassis driver that links a command pipeline with a feedback
 * pipeline. Joystick and motion-controller commands pass through a selector switch and a stop
 * switch into the CAN encoder. The encoder's frames go to both a hardware CAN driver and a UDP
 * link to a simulator. Feedback frames from either source enter the same decoder. The decoder's
 * output feeds the feedback-processing component, which publishes motion, battery data and robot
 * parameters. The monitor combines error frames, BMS link state and CAN link state into
 * diagnostics.
 */
using Norvilin.Robobase.Component.Algorithm.PathTracker;
using Norvilin.Robobase.Component.Communication;
using Norvilin.Robobase.Component.Communication.Can;
using Norvilin.Robobase.Component.Communication.Json;
using Norvilin.Robobase.Component.Communication.Udp;
using Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype;
using Norvilin.Robobase.Component.Driver.DataType;
using Norvilin.Robobase.Component.Driver.Joystick;
using Norvilin.Robobase.Component.Driver.WellanixChassis;
using Norvilin.Robobase.Component.Driver.WellanixChassis.DataType;
using Norvilin.Robobase.Component.Simulator.Chassis;
using Norvilin.Robobase.Component.Tools.Logical;
using Norvilin.Robobase.Component.Tools.SerializerData;
using Norvilin.Robobase.Component.Tools.TimeComponent;
using Norvilin.Robobase.Geometry;

namespace Norvilin.Robobase.Component.Driver
{
    public class WellanixChassisDriver : GroupComponent
    {        
        public InputPort<Stamp<JoystickChassisControl>> InputJoystickControl;
        
        public InputPort<Stamp<bool>> InputEmergencyStop;
        public InputPort<Stamp<Pose2D>> InputInitialPose2D;
        public InputPort<Stamp<RobotDifferenceMotion>> InputTargetMotion;

        public OutputPort<Stamp<string>> OutputBatteryInfoJson;
        public OutputPort<Stamp<Diagnostics>> OutputChassisDiagnostic;
        public OutputPort<Stamp<RobotDifferenceMotion>> OutputCurMotion;
        public OutputPort<Stamp<string>> OutputCurMotionJson;
        public OutputPort<Stamp<RobotDifferenceParameters>> OutputRobotParameters;
        public OutputPort<Stamp<Pose2D[]>> OutputPredictTrajectory;

        public OutputPort<Stamp<RobotDifferenceMotion>> OutputJoystickMotion;



        private readonly int _rpcPort = 50080;
        private readonly int _udpListenPort = 40080;
        private readonly int _udpRemotePort = 40081;

        /// <summary>
        /// Field initializers run before the constructor body, so fbBacker receives this instance
        /// during construction. Reassigning the field afterwards does not reach fbBacker.
        /// </summary>
        public RobotDifferenceParameters RobotParameters =
            new RobotDifferenceParameters(1.0,2.0,0.07,0.25,0.01);


        public WellanixChassisDriver()
        {
            var fbDecoder = new WellanixFbDecoder();
            var ctrlEncoder = new WellanixCmdEncoder();
            var fbBacker = new WellanixFeedBacker();
            var joystickController = new WellanixJoystickController();
            var motionController = new WellanixMotionController();
            var monitor = new WellanixMonitor();
            var odomSpeedLimiter = new SpeedLimiter<RobotDifferenceMotion>();
            var driverTraj = new DifferenceTrajectoryPredictor();

            // Joystick commands go to both the connect monitor and the selector's Input1. The
            // monitor's signal drives the selector, so whether joystick commands arrive within
            // 1000 ms decides between joystick and motion-controller commands.
            var cmdConnectMonitor = new ConnectMonitor<CtrlCmd>();
            var cmdSwitcher = new SpdtSwitch<CtrlCmd>();
            // An emergency stop cuts the motion commands before the encoder.
            var stopSwitch = new NCSwitch<CtrlCmd>();

            var bmsFbMonitor = new ConnectMonitor<BmsFb>();
            var batteryJsonizer = new JsonTransformer<RobotBatteryInfo>();
            var odomSpeedLimiter2 = new SpeedLimiter<RobotDifferenceMotion>();
            var curMotionJsonizer = new JsonTransformer<RobotDifferenceMotion>();

            // Battery feedback is configured at 1000 ms and velocity feedback at 50 ms.
            fbBacker.SetProperty("RobotParameters", RobotParameters);
            fbBacker.SetProperty("BatteryFeedbackMs", 1000);
            fbBacker.SetProperty("VelocityFeedbackMs", 50);

            cmdConnectMonitor.SetProperty("TimeoutMs", 1000);
            // DefaultSwitch is 2, the input wired to motionController.
            cmdSwitcher.SetProperty("DefaultSwitch", 2);
            odomSpeedLimiter2.SetProperty("OutputIntervalMs", 200);

            bmsFbMonitor.SetProperty("TimeoutMs", 1000);

            // Joystick motion is limited to one output per 100 ms before trajectory prediction.
            // The predictor looks ahead 3000 ms in 200 ms steps.
            odomSpeedLimiter.SetProperty("OutputIntervalMs", 100);
            driverTraj.SetProperty("PredictTimeMs", 3000);
            driverTraj.SetProperty("PredictIntervalMs", 200);

            // The motion controller is configured with a 20 ms send interval and a 500 ms timeout.
            motionController.SetProperty("SendIntervalMs", 20);
            motionController.SetProperty("TimeoutMs", 500);

            // Robot parameters from fbBacker go to both controllers, so they work from the same
            // values that fbBacker received.
            fbBacker.OutputRobotBatteryInfo.Connect(batteryJsonizer.Input);
            fbBacker.OutputRobotParameters.Connect(motionController.InputRobotParam);
            fbBacker.OutputRobotParameters.Connect(joystickController.InputRobotParam);
            // Measured motion is published unthrottled on OutputCurMotion. Its JSON form goes
            // through a separate limiter at 200 ms.
            fbBacker.OutputRobotMotion.Connect(odomSpeedLimiter2.Input);
            odomSpeedLimiter2.Output.Connect(curMotionJsonizer.Input);

            joystickController.OutputCtrlCmd.Connect(cmdConnectMonitor.Input);
            joystickController.OutputCtrlCmd.Connect(cmdSwitcher.Input1);

            joystickController.OutputJoystickMotion.Connect(odomSpeedLimiter.Input);
            odomSpeedLimiter.Output.Connect(driverTraj.InputRobotMotion);

            cmdConnectMonitor.OutputConnectSignal.Connect(cmdSwitcher.InputSignal);
            motionController.OutputCtrlCmd.Connect(cmdSwitcher.Input2);

            // Selection happens before the stop switch, so the stop acts on whichever source is
            // currently chosen.
            cmdSwitcher.Output.Connect(stopSwitch.Input);
            stopSwitch.Output.Connect(ctrlEncoder.InputCtrlCmd);

            // BMS feedback feeds both fbBacker and bmsFbMonitor. The monitor's 1000 ms timeout
            // turns missing BMS frames into the connect signal that the chassis monitor uses.
            fbDecoder.OutputBmsFb.Connect(bmsFbMonitor.Input);
            fbDecoder.OutputBmsFb.Connect(fbBacker.InputBmsFb);
            fbDecoder.OutputBmsFlagFb.Connect(fbBacker.InputBmsFlagFb);
            fbDecoder.OutputCtrlFb.Connect(fbBacker.InputCtrlFb);
            fbDecoder.OutputErrorFb.Connect(monitor.InputErrorFb);
            bmsFbMonitor.OutputConnectSignal.Connect(monitor.InputConnectSignal);

            // The public inputs are aliases of inner component ports. InputEmergencyStop is the
            // stop switch's control input.
            InputJoystickControl = joystickController.InputJoystickControl;
            InputTargetMotion = motionController.InputTargetMotion;
            InputEmergencyStop = stopSwitch.InputSignal;



            OutputCurMotion = fbBacker.OutputRobotMotion;
            OutputCurMotionJson = curMotionJsonizer.Output;
            OutputBatteryInfoJson = batteryJsonizer.Output;
            OutputChassisDiagnostic = monitor.OutputDiagnostics;

            
            OutputRobotParameters = fbBacker.OutputRobotParameters;
            OutputPredictTrajectory = driverTraj.OutputPredictTraj;
            OutputJoystickMotion = joystickController.OutputJoystickMotion;


            base.Add(fbDecoder);
            base.Add(ctrlEncoder);
            base.Add(fbBacker);
            base.Add(joystickController);
            base.Add(motionController);
            base.Add(monitor);
            base.Add(driverTraj);
            base.Add(odomSpeedLimiter);

            base.Add(cmdConnectMonitor);
            base.Add(cmdSwitcher);
            base.Add(stopSwitch);
            base.Add(bmsFbMonitor);
            base.Add(batteryJsonizer);
            base.Add(odomSpeedLimiter2);
            base.Add(curMotionJsonizer);

            // These components form the simulator link and are each marked IsRequireSimulator.
            // Frames are serialized to bytes and sent by UDP to port 40081 at the configured
            // simulator address. Replies arrive on port 40080 and are deserialized back into
            // CanFrames.
            var serializer = new BinarySerializer<CanFrame>();
            var udpSender = new UdpSender();
            var udpReceive = new UdpReceiver();
            var deserializer = new BinaryDeserializer<CanFrame>();
            var simRpcClient = new SimChassisRpcClient();
            var simSerialConnectSignal = new BoolTrigger();

            serializer.IsRequireSimulator = true;
            udpSender.IsRequireSimulator = true;
            udpReceive.IsRequireSimulator = true;
            deserializer.IsRequireSimulator = true;
            simRpcClient.IsRequireSimulator = true;
            simSerialConnectSignal.IsRequireSimulator = true;

            udpReceive.SetProperty("listenPort", _udpListenPort);
            udpSender.SetProperty("remotePort", _udpRemotePort);
            udpSender.SetProperty("remoteAddress", "{simulator.server.ip}");
            simRpcClient.SetProperty("RpcPort", _rpcPort);
            simRpcClient.SetProperty("TimeoutMs", 3000);
            simRpcClient.SetProperty("ServerIp", "{simulator.server.ip}");
            simSerialConnectSignal.SetProperty("delayMs", 1000);
            simSerialConnectSignal.SetProperty("triggerNum", 2);
            simSerialConnectSignal.SetProperty("triggerValue", true);

            // The encoder output is also connected to the CAN driver further down. Both transports
            // receive every encoded frame.
            ctrlEncoder.OutputCanFrame.Connect(serializer.Input);
            serializer.Output.Connect(udpSender.BytesInputPort);
            udpReceive.OutputBytes.Connect(deserializer.Input);
            deserializer.Output.Connect(fbDecoder.InputCanFrame);
            // The BoolTrigger (1000 ms delay, trigger count 2, value true) feeds the same monitor
            // input as CanDriver.OutputConnected.
            simSerialConnectSignal.OutputSignal.Connect(monitor.InputCanSignal);

            base.Add(serializer);
            base.Add(udpSender);
            base.Add(udpReceive);
            base.Add(deserializer);
            base.Add(simRpcClient);
            base.Add(simSerialConnectSignal);

            // The initial pose is handed only to the simulator RPC client, on port 50080 with a
            // 3000 ms timeout.
            InputInitialPose2D = simRpcClient.InputChassisPose2D;

            var canDriver = new CanDriver();

            canDriver.IsRequireHardware = true;

            canDriver.SetProperty("BaudRate", CanBaudeRate.Baud500K);

            // The hardware path runs at 500 kbaud. Its received frames enter fbDecoder, the same
            // decoder that the UDP deserializer feeds.
            ctrlEncoder.OutputCanFrame.Connect(canDriver.Input);
            canDriver.Output.Connect(fbDecoder.InputCanFrame);
            canDriver.OutputConnected.Connect(monitor.InputCanSignal);



            base.Add(canDriver);
        }
    }
}
