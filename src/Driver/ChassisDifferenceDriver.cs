/*
 * Builds a differential-chassis driver out of child components and exposes some of their ports as
 * its own. Bytes from the transport pass through autocanDecoder to the emergency monitor, the
 * pollers and a link watcher. Outgoing messages from the emergency monitor, battery poller,
 * parameter poller and the chosen drive source are merged into one stream, gated by whether the
 * chassis is heard, and encoded back to bytes. Joystick commands and target-motion commands reach
 * the merger through a single switch, and which one passes depends on whether joystick messages
 * keep arriving. Two transport sets are wired to the same encoder output and decoder input: UDP
 * with an RPC client, and a serial port.
 */
using System;
using Norvilin.Robobase.Component.Communication;
using Norvilin.Robobase.Component.Communication.Json;
using Norvilin.Robobase.Component.Communication.Udp;
using Norvilin.Robobase.Component.Driver.ChassisComponent;
using Norvilin.Robobase.Component.Driver.ChassisComponent.DifferenceModel;
using Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype;
using Norvilin.Robobase.Component.Driver.DataType;
using Norvilin.Robobase.Component.Driver.Joystick;
using Norvilin.Robobase.Component.Simulator.Chassis;
using Norvilin.Robobase.Geometry;
using Norvilin.Robobase.Component.Algorithm.PathTracker;
using Norvilin.Robobase.Component.Tools.Logical;
using Norvilin.Robobase.Component.Tools.TimeComponent;

namespace Norvilin.Robobase.Component.Driver
{
    /**
     * 轮差底盘驱动
     */
    [Serializable]
    public class ChassisDifferenceDriver : GroupComponent
    {
        /// <summary>
        /// 手柄控制输入
        /// </summary>
        public InputPort<Stamp<JoystickChassisControl>> InputJoystickControl;

        /// <summary>
        /// 急停输入
        /// </summary>
        public InputPort<Stamp<bool>> InputEmergencyStop;

        /// <summary>
        /// 设置初始化位姿
        /// </summary>
        public InputPort<Stamp<Pose2D>> InputInitialPose2D;

        /// <summary>
        /// 目标运动输入
        /// </summary>
        public InputPort<Stamp<RobotDifferenceMotion>> InputTargetMotion;

        /// <summary>
        /// 电量信息输出
        /// </summary>
        public OutputPort<Stamp<string>> OutputBatteryInfoJson;

        /// <summary>
        /// 诊断信息输出
        /// </summary>
        public OutputPort<Stamp<Diagnostics>> OutputChassisDiagnostic;

        /// <summary>
        /// 当前运动输出
        /// </summary>
        public OutputPort<Stamp<RobotDifferenceMotion>> OutputCurMotion;

        /// <summary>
        /// 当前估计运动输出 json
        /// </summary>
        public OutputPort<Stamp<string>> OutputCurMotionJson;

        /// <summary>
        /// 底盘参数信息输出
        /// </summary>
        public OutputPort<Stamp<RobotDifferenceParameters>> OutputRobotParameters;

        /// <summary>
        /// 预测轨迹输出
        /// </summary>
        public OutputPort<Stamp<Pose2D[]>> OutputPredictTrajectory;

        /// <summary>
        /// 手柄运动内部输出
        /// </summary>
        public OutputPort<Stamp<RobotDifferenceMotion>> OutputJoystickMotion;//内部使用

        /// <summary>
        /// These three ports are used only by the simulator components below. Frames are received
        /// on the listen port 40080, and encoded commands are sent to 40081 on the simulator host.
        /// </summary>
        private readonly int _rpcPort = 50080;
        private readonly int _udpListenPort = 40080;
        private readonly int _udpRemotePort = 40081;
        
        /// <summary>
        /// Every public port field is assigned from a child port rather than created here. A caller
        /// that connects to OutputCurMotion is therefore connected directly to
        /// robotParamPoller.OutputCurMotion.
        /// </summary>
        public ChassisDifferenceDriver()
        {
            //基础组件，供内部组合
            var autocanDecoder = new AutocanDecoder();
            var autocanEncoder = new AutocanEncoder();
            var emergencyMonitor = new EmergencyMonitor();
            var batteryInfoPoller = new BatteryInfoPoller();
            var robotParamPoller = new DifferenceParamPoller();
            var joystickController = new DifferenceJoystickController();
            var motionController = new DifferenceMotionController();
            var commander = new RobotCommander();
            var monitor = new ChassisMonitor();
            var healthPredictor = new DifferenceTrajectoryPredictor();
            // miscLimiter only thins the joystick motion that goes to the trajectory predictor,
            // with a 150 ms output interval. motionJsonLimiter separately thins current motion
            // before it becomes JSON, so the two rates can be changed independently.
            var miscLimiter = new SpeedLimiter<RobotDifferenceMotion>();
            var chassisConnectMonitor = new ConnectMonitor<IAcMessage>();
            var chassisMessageSwitch = new SpdtSwitch<IAcMessage>();
            var mergerPreInterface = new ConnectMonitor<IAcMessage>();
            var robotConnectSwitch = new NOSwitch<IAcMessage>();
            var robotDisconnectSwitch = new NCSwitch<IAcMessage>();
            // The merger is sized for four inputs, and indices 0 to 3 are all taken below. Index 0
            // is the emergency monitor, 1 the battery poller, 2 the parameter poller and 3 the
            // drive-command path. Another message source needs a larger count here.
            var mergerPostInterface = new MergerN<IAcMessage>(4);
            var batteryJsonTaker = new JsonTransformer<RobotBatteryInfo>();
            var motionJsonLimiter = new SpeedLimiter<RobotDifferenceMotion>();
            var motionJsonTaker = new JsonTransformer<RobotDifferenceMotion>();


            //参数设定
            miscLimiter.SetProperty("OutputIntervalMs", 150);
            
            autocanDecoder.SetProperty("BufferSize", 4096);
            
            emergencyMonitor.SetProperty("IntervalMs", 200);
            
            batteryInfoPoller.SetProperty("IntervalMs", 500);
            
            robotParamPoller.SetProperty("IntervalMs", 200);
            
            // Unlike the numeric settings around it, this value is given as a braced key string
            // rather than a number.
            joystickController.SetProperty("MaxAngularVelocity", "{chassis.joystick.maxAngularVelocity}");
            
            // The prediction spans 3000 ms in 200 ms steps, which is 15 steps. It is fed only from
            // joystick motion via miscLimiter, never from motionController.
            healthPredictor.SetProperty("PredictTimeMs", 3000);
            healthPredictor.SetProperty("PredictIntervalMs", 200);

            // This monitor watches joystick messages, not chassis replies. Its connect signal,
            // based on a 1000 ms timeout, drives chassisMessageSwitch.
            chassisConnectMonitor.SetProperty("TimeoutMs", 1000);

            // The value 2 matches Input2, which carries motionController messages. Joystick
            // messages on Input1 depend on the signal from chassisConnectMonitor.
            chassisMessageSwitch.SetProperty("DefaultSwitch", 2);

            motionJsonLimiter.SetProperty("OutputIntervalMs", "{chassis.json.intervalMs}");

            // mergerPreInterface watches decoded chassis messages. Its connect signal both gates
            // all merged outgoing traffic through robotConnectSwitch and reports link state to the
            // monitor.
            mergerPreInterface.SetProperty("TimeoutMs", 1000);
            
            //内部组合
            emergencyMonitor.OutputMcuStateReport.Connect(monitor.InputMcuStateReport);
            emergencyMonitor.OutputMcuMsg.Connect(mergerPostInterface.InputN[0]);
            // OutputMotionStop drives robotDisconnectSwitch, which sits only on the drive-command
            // path at merger index 3. A stop can therefore cut motion commands while the
            // emergency, battery and parameter messages on indices 0 to 2 still reach the merger.
            emergencyMonitor.OutputMotionStop.Connect(robotDisconnectSwitch.InputSignal);

            batteryInfoPoller.OutputMcuMsg.Connect(mergerPostInterface.InputN[1]);
            batteryInfoPoller.OutputBatteryInfo.Connect(batteryJsonTaker.Input);

            robotParamPoller.OutputMcuMsg.Connect(mergerPostInterface.InputN[2]);
            // The same parameter stream feeds both controllers and is also exposed as
            // OutputRobotParameters.
            robotParamPoller.OutputRobotParam.Connect(motionController.InputRobotParam);
            robotParamPoller.OutputRobotParam.Connect(joystickController.InputRobotParam);
            robotParamPoller.OutputCurMotion.Connect(motionJsonLimiter.Input);

            // Joystick messages go two ways: to chassisConnectMonitor as proof the joystick is
            // active, and to the switch as a candidate command.
            joystickController.OutputMcuMsg.Connect(chassisConnectMonitor.Input);
            joystickController.OutputMcuMsg.Connect(chassisMessageSwitch.Input1);
            joystickController.OutputJoystickMotion.Connect(miscLimiter.Input);
            miscLimiter.Output.Connect(healthPredictor.InputRobotMotion);

            chassisConnectMonitor.OutputConnectSignal.Connect(chassisMessageSwitch.InputSignal);

            motionController.OutputMcuMsg.Connect(chassisMessageSwitch.Input2);
            chassisMessageSwitch.Output.Connect(robotDisconnectSwitch.Input);

            // Commander broadcasts go straight to the encoder, bypassing the merger and both
            // switches. They are not gated by the link signal or the stop signal.
            commander.OutputBroadMsg.Connect(autocanEncoder.InputBroadMsg);
            robotDisconnectSwitch.Output.Connect(mergerPostInterface.InputN[3]);

            mergerPostInterface.Output.Connect(robotConnectSwitch.Input);
            robotConnectSwitch.Output.Connect(autocanEncoder.InputDifferenceMsg);

            // Decoded messages fan out to four consumers. A new component that needs chassis
            // replies must be connected here as well.
            autocanDecoder.OutputDifferenceMsg.Connect(mergerPreInterface.Input);
            autocanDecoder.OutputDifferenceMsg.Connect(emergencyMonitor.InputMcuMsg);
            autocanDecoder.OutputDifferenceMsg.Connect(batteryInfoPoller.InputMcuMsg);
            autocanDecoder.OutputDifferenceMsg.Connect(robotParamPoller.InputMcuMsg);

            mergerPreInterface.OutputConnectSignal.Connect(robotConnectSwitch.InputSignal);
            mergerPreInterface.OutputConnectSignal.Connect(monitor.InputConnectSignal);

            motionJsonLimiter.Output.Connect(motionJsonTaker.Input);


            //接口关联
            InputJoystickControl = joystickController.InputJoystickControl;
            // InputEmergencyStop reaches the commander, whose broadcast path avoids every gate
            // above.
            InputTargetMotion = motionController.InputTargetMotion;
            InputEmergencyStop = commander.InputEmergencyStop;

            OutputCurMotion = robotParamPoller.OutputCurMotion;
            OutputCurMotionJson = motionJsonTaker.Output;
            OutputBatteryInfoJson = batteryJsonTaker.Output;
            OutputChassisDiagnostic = monitor.OutputDiagnostics;
            OutputRobotParameters = robotParamPoller.OutputRobotParam;
            OutputPredictTrajectory = healthPredictor.OutputPredictTraj;
            // This exposes the joystick motion before miscLimiter, at the controller's own rate.
            OutputJoystickMotion = joystickController.OutputJoystickMotion;

            //添加到内部
            Add(autocanDecoder);
            Add(autocanEncoder);
            Add(emergencyMonitor);
            Add(batteryInfoPoller);
            Add(robotParamPoller);
            Add(joystickController);
            Add(motionController);
            Add(commander);
            Add(monitor);
            Add(healthPredictor);
            Add(miscLimiter);
            Add(chassisConnectMonitor);
            Add(chassisMessageSwitch);
            Add(mergerPreInterface);
            Add(robotConnectSwitch);
            Add(robotDisconnectSwitch);
            Add(mergerPostInterface);
            Add(batteryJsonTaker);
            Add(motionJsonLimiter);
            Add(motionJsonTaker);

#region 使用模拟硬件时
            //基础组件，供内部组合
            var udpSender = new UdpSender();
            // The simulator path uses UDP for frames and an RPC client to the simulator server.
            var udpReceiver = new UdpReceiver();
            var simClient = new SimChassisRpcClient();
            var serialSignalTrigger = new BoolTrigger();
            
            //组件加项
            udpSender.IsRequireSimulator = true;
            // Each simulator component is flagged IsRequireSimulator, unlike the serial driver
            // below, which is flagged IsRequireHardware.
            udpReceiver.IsRequireSimulator = true;
            simClient.IsRequireSimulator = true;
            serialSignalTrigger.IsRequireSimulator = true;

            //参数设定
            udpReceiver.SetProperty("listenPort", _udpListenPort);
            udpSender.SetProperty("remotePort", _udpRemotePort);
            udpSender.SetProperty("remoteAddress", "{simulator.server.ip}");
            // simClient also supplies InputInitialPose2D. Nothing in the hardware path is assigned
            // to that port.
            simClient.SetProperty("RpcPort", _rpcPort);
            simClient.SetProperty("TimeoutMs", 3000);
            simClient.SetProperty("ServerIp", "{simulator.server.ip}");
            // The trigger sends true, set to 2 triggers with a 1000 ms delay, into
            // monitor.InputSerialSignal. In the hardware path that port is fed by the serial
            // driver's connect signal instead.
            serialSignalTrigger.SetProperty("delayMs", 1000);
            serialSignalTrigger.SetProperty("triggerNum", 2);
            serialSignalTrigger.SetProperty("triggerValue", true);
            

            //内部组合
            autocanEncoder.OutputByteArray.Connect(udpSender.BytesInputPort);
            udpReceiver.OutputBytes.Connect(autocanDecoder.InputByteArray);
            serialSignalTrigger.OutputSignal.Connect(monitor.InputSerialSignal);

            //接口关联
            InputInitialPose2D = simClient.InputChassisPose2D;

            //添加到内部
            Add(udpSender);
            Add(udpReceiver);
            Add(simClient);
            Add(serialSignalTrigger);
#endregion

#region 驱动真实硬件时
            // The hardware path replaces UDP with one serial port that both sends encoded bytes
            // and returns received bytes.
            var serialDriver = new SerialDriver();
            
            //组件加项
            serialDriver.IsRequireHardware = true;

            //参数设定
            serialDriver.SetProperty("baud", 115200);
            // The port name is a braced key, while the baud rate is fixed at 115200.
            serialDriver.SetProperty("port", "{chassis.serial.port}");

            //内部组合
            autocanEncoder.OutputByteArray.Connect(serialDriver.ByteInputPort);
            // The serial driver connects to the same decoder input and encoder output that the UDP
            // components use.
            serialDriver.ByteOutputPort.Connect(autocanDecoder.InputByteArray);
            serialDriver.OutputConnectSignal.Connect(monitor.InputSerialSignal);

            //添加到内部
            Add(serialDriver);
#endregion
        }
    }
}
