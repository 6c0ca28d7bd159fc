/*
 * Builds an Ackermann chassis driver group. Bytes from the chassis are decoded, and each decoded
 * message fans out to a connection trigger, an emergency monitor, a battery poller and a
 * parameters poller. Outgoing messages come from four sources that are merged and passed through a
 * stop gate before the encoder turns them into bytes. The motion source is either the joystick
 * controller or the target-motion controller, selected by a switch. The result then passes a gate
 * driven by the emergency monitor. Simulator parts (UDP and RPC) and hardware parts (serial) both
 * attach to the same encoder output and decoder input.
 */
using Norvilin.Robobase.Component.Communication;
using Norvilin.Robobase.Component.Communication.Json;
using Norvilin.Robobase.Component.Communication.Udp;
using Norvilin.Robobase.Component.Driver.ChassisComponent;
using Norvilin.Robobase.Component.Driver.ChassisComponent.AckermanModel;
using Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype;
using Norvilin.Robobase.Component.Driver.DataType;
using Norvilin.Robobase.Component.Simulator.Chassis;
using Norvilin.Robobase.Component.Tools.Logical;
using Norvilin.Robobase.Component.Tools.TimeComponent;
using Norvilin.Robobase.Geometry;
using Norvilin.Robobase.Component.Algorithm.PathTracker;

namespace Norvilin.Robobase.Component.Driver
{
    using Component.Driver.Joystick;
    public class ChassisAckermanDriver : GroupComponent
    {
        /// <summary>
        /// These three ports are used only by the simulator connection: the RPC client's port, the
        /// local UDP listen port and the remote UDP port.
        /// </summary>
        private readonly int _rpcPort = 50080;
        private readonly int _udpListenPort = 40080;
        private readonly int _udpRemotePort = 40081;


        //接收消息
        public InputPort<Stamp<JoystickChassisControl>> InputJoystickControl;
        //底盘参数->描述、读写
        public InputPort<Stamp<RobotAckermanMotion>> InputTargetMotion;
        /// <summary>
        /// Like every public port field here, this is null until the constructor points it at an
        /// inner component's port.
        /// </summary>
        public InputPort<Stamp<bool>> InputEmergencyStop;
        /// <summary>
        /// This is set only from the simulator RPC client, so it is tied to that client's
        /// InputChassisPose2D port.
        /// </summary>
        public InputPort<Stamp<Pose2D>> InputInitialPose2D;

        //输出状态
        public OutputPort<Stamp<string>> OutputBatteryInfoJson;
        public OutputPort<Stamp<Diagnostics>> OutputChassisDiagnostic;
        public OutputPort<Stamp<RobotAckermanMotion>> OutputCurMotion;
        public OutputPort<Stamp<string>> OutputCurMotionJson;
        public OutputPort<Stamp<RobotAckermanParameters>> OutputRobotParameters;
        public OutputPort<Stamp<Pose2D[]>> OutputPredictTrajectory;

        public ChassisAckermanDriver()
        {
            var ackermanDecoder = new AutocanDecoder();
            var autocanEncoder = new AutocanEncoder();
            var emergenctMonitor = new EmergencyMonitor();
            var batteryPoller = new BatteryInfoPoller();
            var parametersPoller = new AckermanParametersPoller();
            var ackermanMotionControl = new AckermanJoystickMotionController();
            var motionController = new AckermanMotionController();
            var commander = new RobotCommander();
            var monitor = new ChassisMonitor();
            var predictor = new AckermanTrajectoryPredictor();

            // Rate-limits joystick motion to one output per 150 ms before it reaches the
            // trajectory predictor.
            var limiter = new SpeedLimiter<RobotAckermanMotion>();
            // Watches the joystick controller's MCU messages with a 1000 ms timeout. Its
            // connection signal drives the motion switch.
            var connectMonitor = new ConnectMonitor<IAcMessage>();
            // The switch chooses between Input1, the joystick controller's messages, and Input2,
            // the target-motion controller's messages. Its default position is Switch2.
            var mcuMsgTrigger = new SpdtSwitch<IAcMessage>();
           
            // This monitor watches decoded chassis traffic rather than outgoing commands. It
            // shares the 1000 ms timeout with the joystick monitor.
            var connectTrigger = new ConnectMonitor<IAcMessage>();
          
            var stopTrigger = new NOSwitch<IAcMessage>();
            var zeroTrigger = new NCSwitch<IAcMessage>();
            // The merger has four inputs, and the constructor connects all four: indices 0 to 2 go
            // to the emergency monitor and the two pollers, and index 3 goes to the gated motion
            // path.
            var bufferMsg = new MergerN<IAcMessage>(4);


            var batteryTransformer = new JsonTransformer<RobotBatteryInfo>();

            // Throttles the current-motion stream before JSON conversion. The interval comes from
            // a configuration key, whereas the predictor limiter uses a fixed 150 ms.
            var jsonLimit = new SpeedLimiter<RobotAckermanMotion>();
            var motionTransformer = new JsonTransformer<RobotAckermanMotion>();

            
            ackermanDecoder.SetProperty("BufferSize", 4096);
            emergenctMonitor.SetProperty("IntervalMs", 200);
            batteryPoller.SetProperty("IntervalMs", 500);
            parametersPoller.SetProperty("IntervalMs", 200);
            connectMonitor.SetProperty("TimeoutMs", 1000);
            mcuMsgTrigger.SetProperty("DefaultSwitch", Switch.Switch2);
            jsonLimit.SetProperty("OutputIntervalMs", "{chassis.json.intervalMs}");
            connectTrigger.SetProperty("TimeoutMs", 1000);
            limiter.SetProperty("OutputIntervalMs", 150);
            predictor.SetProperty("PredictTimeMs", 3000);
            predictor.SetProperty("PredictIntervalMs", 200);


            // One decoded-message stream feeds four consumers: the connection trigger, the
            // emergency monitor and both pollers.
            ackermanDecoder.OutputAckermanMsg.Connect(connectTrigger.Input);
            ackermanDecoder.OutputAckermanMsg.Connect(emergenctMonitor.InputMcuMsg);
            ackermanDecoder.OutputAckermanMsg.Connect(batteryPoller.InputMcuMsg);
            ackermanDecoder.OutputAckermanMsg.Connect(parametersPoller.InputMcuMsg);

            // The link state derived from decoded traffic drives both the final stop gate in front
            // of the encoder and the chassis monitor.
            connectTrigger.OutputConnectSignal.Connect(stopTrigger.InputSignal);
            connectTrigger.OutputConnectSignal.Connect(monitor.InputConnectSignal);

            jsonLimit.Output.Connect(motionTransformer.Input);

            #region////////////////////     接收的消息     ///////////////////////

            //MCU状态报告->监视器
            emergenctMonitor.OutputMcuStateReport.Connect(monitor.InputMcuStateReport);

            //基础消息->合并
            emergenctMonitor.OutputMcuMsg.Connect(bufferMsg.InputN[0]);
            // The emergency monitor's motion-stop signal controls zeroTrigger. That gate sits only
            // on the motion path into merger slot 3, so the messages from the emergency monitor
            // and both pollers in slots 0 to 2 bypass it.
            emergenctMonitor.OutputMotionStop.Connect(zeroTrigger.InputSignal);

            //自动广播消息->合并
            batteryPoller.OutputMcuMsg.Connect(bufferMsg.InputN[1]);
            batteryPoller.OutputBatteryInfo.Connect(batteryTransformer.Input);

            //自动广播消息->合并
            parametersPoller.OutputMcuMsg.Connect(bufferMsg.InputN[2]);
            // Robot parameters from the poller configure both motion controllers and the
            // predictor.
            parametersPoller.OutputRobotParam.Connect(motionController.InputRobotParam);
            parametersPoller.OutputRobotParam.Connect(ackermanMotionControl.InputRobotParam);
            parametersPoller.OutputRobotParam.Connect(predictor.InputRobotParameters);
            parametersPoller.OutputCurMotion.Connect(jsonLimit.Input);

            //手柄消息->转换->合并/路径预测
            ackermanMotionControl.OutputMcuMsg.Connect(connectMonitor.Input);
            // Joystick messages feed both the connection monitor and switch Input1. This lets the
            // presence of joystick traffic decide which motion source reaches the chassis.
            ackermanMotionControl.OutputMcuMsg.Connect(mcuMsgTrigger.Input1);
            ackermanMotionControl.OutputJoystickMotion.Connect(limiter.Input);
            limiter.Output.Connect(predictor.InputRobotMotion);

            //底层通信失败->mcu消息控制开关
            connectMonitor.OutputConnectSignal.Connect(mcuMsgTrigger.InputSignal);

            //目标运动量->特殊广播&运动镜像->mcu消息控制开关
            motionController.OutputMcuMsg.Connect(mcuMsgTrigger.Input2);

            //MCU消息控制开关->栏杆禁止->合并
            mcuMsgTrigger.Output.Connect(zeroTrigger.Input);

            //运动命令->广播
            commander.OutputBroadMsg.Connect(autocanEncoder.InputBroadMsg);

            //栏杆禁止->合并消息->栏杆传感器停止->canbus编码
            zeroTrigger.Output.Connect(bufferMsg.InputN[3]);
            // Every merged message passes stopTrigger before encoding, so the connection signal
            // from connectTrigger governs all outgoing traffic.
            bufferMsg.Output.Connect(stopTrigger.Input);
            stopTrigger.Output.Connect(autocanEncoder.InputAckermanMsg);

            #endregion////////////////////     接收的消息     ///////////////////////



            // The public ports are exposed by reassigning these fields to the inner components'
            // ports. OutputCurMotion and OutputRobotParameters come straight from the parameters
            // poller.
            InputJoystickControl = ackermanMotionControl.InputJoystickControl;
            InputTargetMotion = motionController.InputTargetMotion;
            InputEmergencyStop = commander.InputEmergencyStop;
            OutputCurMotion = parametersPoller.OutputCurMotion;
            OutputCurMotionJson = motionTransformer.Output;
            OutputBatteryInfoJson = batteryTransformer.Output;
            OutputChassisDiagnostic = monitor.OutputDiagnostics;
            OutputRobotParameters = parametersPoller.OutputRobotParam;
            OutputPredictTrajectory = predictor.OutputPredictTraj;



            // Every component created above is added to the group, including the switches, merger
            // and transformers.
            Add(ackermanDecoder);
            Add(autocanEncoder);
            Add(emergenctMonitor);
            Add(batteryPoller);
            Add(parametersPoller);
            Add(ackermanMotionControl);
            Add(motionController);
            Add(commander);
            Add(monitor);
            Add(predictor);

            Add(limiter);
            Add(connectMonitor);
            Add(mcuMsgTrigger);
            Add(connectTrigger);
            Add(stopTrigger);
            Add(zeroTrigger);
            Add(bufferMsg);

            Add(batteryTransformer);

            Add(jsonLimit);
            Add(motionTransformer);

            #region///////////////////////   仿真连接   ////////////////////////////
            // The simulator transport is flagged IsRequireSimulator. The UDP sender and receiver
            // carry the same encoded bytes that the serial driver carries on hardware.
            var udpSender = new UdpSender
            {
                IsRequireSimulator = true
            };
            var udpReceiver = new UdpReceiver
            {
                IsRequireSimulator = true
            };
            var rpcClient = new SimChassisRpcClient
            {
                IsRequireSimulator = true
            };
            // In the simulator setup, this trigger feeds the monitor's serial-signal input in
            // place of the serial driver. It is configured with a 1000 ms delay, a count of 2 and
            // the value true.
            var triggerTest = new BoolTrigger
            {
                IsRequireSimulator = true
            };
            udpReceiver.SetProperty("listenPort", _udpListenPort);
            udpSender.SetProperty("remotePort", _udpRemotePort);
            udpSender.SetProperty("remoteAddress", "{simulator.server.ip}");
            rpcClient.SetProperty("RpcPort", _rpcPort);
            rpcClient.SetProperty("TimeoutMs", 3000);
            rpcClient.SetProperty("ServerIp", "{simulator.server.ip}");
            triggerTest.SetProperty("delayMs", 1000);
            triggerTest.SetProperty("triggerNum", 2);
            triggerTest.SetProperty("triggerValue", true);

            // The encoder's byte output is connected to both the UDP sender and the serial driver.
            // The decoder likewise receives bytes from both the UDP receiver and the serial
            // driver.
            autocanEncoder.OutputByteArray.Connect(udpSender.BytesInputPort);
            udpReceiver.OutputBytes.Connect(ackermanDecoder.InputByteArray);
            triggerTest.OutputSignal.Connect(monitor.InputSerialSignal);

            Add(udpSender);
            Add(udpReceiver);
            Add(rpcClient);
            Add(triggerTest);

            InputInitialPose2D = rpcClient.InputChassisPose2D;
            #endregion/////////////////////   仿真连接   ////////////////////////

            #region///////////////////////   实际连接   ////////////////////////
            // The hardware transport is flagged IsRequireHardware. Its port name comes from a
            // configuration key and its baud rate is 115200.
            var driver = new SerialDriver
            {
                IsRequireHardware = true
            };
            driver.SetProperty("baud", 115200);
            driver.SetProperty("port", "{chassis.serial.port}");

            

            autocanEncoder.OutputByteArray.Connect(driver.ByteInputPort);
            driver.ByteOutputPort.Connect(ackermanDecoder.InputByteArray);
            // On hardware, the monitor's serial signal comes from the real driver instead of the
            // test trigger.
            driver.OutputConnectSignal.Connect(monitor.InputSerialSignal);

            Add(driver);
            #endregion/////////////////////   实际连接   ////////////////////////
        }
    }
}
