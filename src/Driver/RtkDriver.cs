/*
 * Assembles an RTK receiver driver that decodes GPGGA and GNHDT sentences from a byte stream into
 * poses, JSON strings and diagnostics. Bytes come from a UDP receiver in the simulator branch or
 * from a serial driver in the hardware branch, and both feed the same decoder. NmeaToPose2D
 * combines both sentence types with a WGS84 reference passed in through a passthrough. In the
 * hardware branch the decoder's service output goes to RtkQxwzService, and a merger of that
 * service and the initializer writes to the serial port. RtkMonitor receives two 3000 ms connect
 * monitors, one per sentence type, plus the link signals.
 */
using Norvilin.Robobase.Component.Communication;
using Norvilin.Robobase.Component.Communication.Json;
using Norvilin.Robobase.Component.Communication.Udp;
using Norvilin.Robobase.Component.Driver.DataType;
using Norvilin.Robobase.Component.Driver.Rtk;
using Norvilin.Robobase.Component.Driver.Rtk.DataType;
using Norvilin.Robobase.Component.Simulator.Rtk;
using Norvilin.Robobase.Component.Tools.Logical;
using Norvilin.Robobase.Component.Tools.SerializerData;
using Norvilin.Robobase.Component.Tools.TimeComponent;
using Norvilin.Robobase.Geometry;

namespace Norvilin.Robobase.Component.Driver {
    public class RtkDriver : GroupComponent {
        /// <summary>
        /// Reaches NmeaToPose2D through referPassThrough. In the simulator branch the same
        /// passthrough output also feeds the RPC client's InputRtkRefer.
        /// </summary>
        public InputPort<Stamp<Wgs84>> InputWgs84Refer;

        public InputPort<Stamp<RtkAccount>> InputRtkAccount;

        public OutputPort<Stamp<Gpgga>> OutputGpgga;

        public OutputPort<Stamp<string>> OutputJsonGnths;

        public OutputPort<Stamp<string>> OutputJsonGpgga;

        /// <summary>
        /// Assigned only in AssignedSimulator, from UDP bytes deserialized into Pose2D; the
        /// hardware branch does not set it.
        /// </summary>
        public OutputPort<Stamp<Pose2D>> OutputRealPose2D;

        public OutputPort<Stamp<Diagnostics>> OutputRtkDiagnostics;

        public OutputPort<Stamp<Pose2D>> OutputRtkPose2D;

        public OutputPort<Stamp<Pose2D>> OutputRtkPosition;

        public OutputPort<Stamp<RtkPose2D>> OutputRtkPose2DWithQuality;

        public OutputPort<Stamp<Trigger>> OutputWgs84RefPushTrigger;

        /// <summary>
        /// Both this port and InputRtkAccount alias qxwzService ports and are set in
        /// AssignedRealDriver.
        /// </summary>
        public OutputPort<Stamp<RtkAccount>> OutputRtkAccount;

        /// <summary>
        /// Field initializers run before the constructor body, so these values are already set when
        /// AssignedSimulator reads them during construction.
        /// </summary>
        private readonly int _rpcPort = 50100;

        /// <summary>
        /// Port 40200 carries binary Pose2D for OutputRealPose2D, while 40100 carries sentence
        /// bytes for the decoder.
        /// </summary>
        private readonly int _udpRealSendPort = 40200;

        private readonly int _udpSendPort = 40100;

        public RtkDriver() {
            var rtkDecoder = new RtkDecoder();
            var gpggaTransform = new JsonTransformer<Gpgga>();
            var gnhdtTransform = new JsonTransformer<Gnhdt>();
            var rtkMonitor = new RtkMonitor();
            // Created and added here but wired only in AssignedRealDriver, where it joins two
            // writers into the serial input.
            var serialInputMerger = new Merger<byte[]>();
            var referPassThrough = new Passthrough<Wgs84>();
            var nmeaToPose2D = new NmeaToPose2D();
            var gpggaConnectMonitor = new ConnectMonitor<Gpgga>();
            var gnhdtConnectMonitor = new ConnectMonitor<Gnhdt>();

            #region 配置属性

            // DiffYaw is given a braced key string, while both connect timeouts are literal 3000
            // ms values.
            nmeaToPose2D.SetProperty("DiffYaw", "{rtk.diffYaw}");
            gpggaConnectMonitor.SetProperty("TimeoutMs", 3000);
            gnhdtConnectMonitor.SetProperty("TimeoutMs", 3000);

            #endregion

            #region 连接端口

            // GPGGA fans out to four consumers (monitor, connect monitor, NmeaToPose2D and JSON),
            // and GNHDT fans out to three.
            rtkDecoder.OutputGpgga.Connect(rtkMonitor.InputGpgga);
            rtkDecoder.OutputGpgga.Connect(gpggaConnectMonitor.Input);
            rtkDecoder.OutputGnhdt.Connect(gnhdtConnectMonitor.Input);
            rtkDecoder.OutputGpgga.Connect(nmeaToPose2D.InputGpgga);
            rtkDecoder.OutputGnhdt.Connect(nmeaToPose2D.InputGnths);
            rtkDecoder.OutputGpgga.Connect(gpggaTransform.Input);
            rtkDecoder.OutputGnhdt.Connect(gnhdtTransform.Input);
            // The monitor gets separate signals per sentence type, so a silent GNHDT stream is
            // reported apart from a silent GPGGA stream.
            gpggaConnectMonitor.OutputConnectSignal.Connect(rtkMonitor.InputGpggaValidSignal);
            gnhdtConnectMonitor.OutputConnectSignal.Connect(rtkMonitor.InputGnthsValidSignal);
            referPassThrough.Output.Connect(nmeaToPose2D.InputWgs84Refer);

            #endregion

            #region 将组件添加到驱动组合组下

            Add(rtkDecoder);
            Add(nmeaToPose2D);
            Add(gpggaTransform);
            Add(gnhdtTransform);
            Add(rtkMonitor);
            Add(serialInputMerger);
            Add(referPassThrough);
            Add(gpggaConnectMonitor);
            Add(gnhdtConnectMonitor);

            #endregion

            //端口数据

            InputWgs84Refer = referPassThrough.Input;
            // Three different NmeaToPose2D outputs are exposed: the pose, the position and a pose
            // carrying a quality value.
            OutputWgs84RefPushTrigger = nmeaToPose2D.OutputWgs84RefPushTrigger;
            OutputGpgga = rtkDecoder.OutputGpgga;
            OutputRtkPose2D = nmeaToPose2D.OutputPose2D;
            OutputRtkPosition = nmeaToPose2D.OutputPosition;
            OutputRtkPose2DWithQuality = nmeaToPose2D.OutputRtkPose2D;
            OutputJsonGpgga = gpggaTransform.Output;
            OutputJsonGnths = gnhdtTransform.Output;
            OutputRtkDiagnostics = rtkMonitor.OutputRtkDiagnostic;

            // OutputRealPose2D, InputRtkAccount and OutputRtkAccount are assigned only inside
            // these two calls, not with the ports above.
            AssignedSimulator(rtkDecoder, referPassThrough, rtkMonitor);
            AssignedRealDriver(rtkDecoder, serialInputMerger, rtkMonitor);
        }

        /// <summary>
        /// 配置了仿真器的属性
        /// </summary>
        private void AssignedSimulator(RtkDecoder rtkDecoder, Passthrough<Wgs84> referPassThrough,
            RtkMonitor rtkMonitor) {
            #region 组件实例化

            var udpDataReceiver = new UdpReceiver();
            var udpRealDataReceiver = new UdpReceiver();
            var simulatorReferenceHandle = new SimRtkRpcClient();
            var binaryDeserializer = new BinaryDeserializer<Pose2D>();
            var boolTrigger = new BoolTrigger();

            #endregion

            #region 配置仿真器需要使用该组件

            udpDataReceiver.IsRequireSimulator = true;
            simulatorReferenceHandle.IsRequireSimulator = true;
            udpRealDataReceiver.IsRequireSimulator = true;
            binaryDeserializer.IsRequireSimulator = true;
            boolTrigger.IsRequireSimulator = true;

            #endregion

            #region 配置属性

            // Ports come from the int fields rather than braced keys; only ServerIp uses a key.
            udpDataReceiver.SetProperty("listenPort", _udpSendPort);
            udpRealDataReceiver.SetProperty("listenPort", _udpRealSendPort);
            simulatorReferenceHandle.SetProperty("RpcPort", _rpcPort);
            simulatorReferenceHandle.SetProperty("TimeoutMs", 3000);
            simulatorReferenceHandle.SetProperty("ServerIp", "{simulator.server.ip}");
            boolTrigger.SetProperty("delayMs", 1000);
            boolTrigger.SetProperty("triggerNum", 2);
            // No serial driver exists in this branch, so the trigger's true value feeds
            // InputSerialConnect in its place.
            boolTrigger.SetProperty("triggerValue", true);

            #endregion

            #region 连接端口

            udpDataReceiver.OutputBytes.Connect(rtkDecoder.InputSerial);
            udpRealDataReceiver.OutputBytes.Connect(binaryDeserializer.Input);
            // Both NmeaToPose2D and the simulator RPC client receive the reference through this
            // one passthrough.
            referPassThrough.Output.Connect(simulatorReferenceHandle.InputRtkRefer);
            boolTrigger.OutputSignal.Connect(rtkMonitor.InputSerialConnect);

            #endregion

            #region 将组件添加到驱动组合组下

            Add(udpDataReceiver);
            Add(udpRealDataReceiver);
            Add(binaryDeserializer);
            Add(simulatorReferenceHandle);
            Add(boolTrigger);

            #endregion

            // Exposes the deserializer's output directly; no conversion or throttling happens
            // after deserialization.
            OutputRealPose2D = binaryDeserializer.Output;
        }

        /// <summary>
        /// 配置了外设的属性
        /// </summary>
        /// <param name="rtkDecoder"></param>
        /// <param name="mergerSerialInput"></param>
        /// <param name="rtkMonitor"></param>
        private void AssignedRealDriver(RtkDecoder rtkDecoder, Merger<byte[]> mergerSerialInput, RtkMonitor rtkMonitor) {
            #region 组件实例化

            var serialDriver = new SerialDriver();
            var qxwzService = new RtkQxwzService();
            var rtkInitializer = new RtkInitializer();

            #endregion

            #region 配置组件属性

            // All three hardware parts are flagged IsRequireHardware, and the service's host,
            // port, account and password come from braced keys.
            qxwzService.IsRequireHardware = true;
            rtkInitializer.IsRequireHardware = true;
            serialDriver.IsRequireHardware = true;

            qxwzService.SetProperty("host", "{qxwz.host}");
            qxwzService.SetProperty("port", "{qxwz.port}");
            qxwzService.SetProperty("account", "{qxwz.account}");
            qxwzService.SetProperty("password", "{qxwz.password}");
            serialDriver.SetProperty("baud", 115200);
            serialDriver.SetProperty("port", "{rtk.device.port}");

            #endregion

            #region 连接端口

            // Received bytes go to both the decoder and the initializer, so the initializer sees
            // the same stream the decoder parses.
            serialDriver.ByteOutputPort.Connect(rtkDecoder.InputSerial);
            serialDriver.ByteOutputPort.Connect(rtkInitializer.InputBytes);
            serialDriver.OutputConnectSignal.Connect(rtkMonitor.InputSerialConnect);

            // The serial input has two writers: the initializer on Input2 and the service on
            // Input1. The merger forwards both to ByteInputPort.
            rtkInitializer.OutputBytes.Connect(mergerSerialInput.Input2);
            mergerSerialInput.Output.Connect(serialDriver.ByteInputPort);

            // This forms a loop: the decoder's OutputRtkService feeds the service, and the
            // service's OutputToSerial returns through the merger to the serial port. The
            // service's link state goes to the monitor.
            rtkDecoder.OutputRtkService.Connect(qxwzService.InputFromSerial);
            qxwzService.OutputToSerial.Connect(mergerSerialInput.Input1);
            qxwzService.OutputConnectSignal.Connect(rtkMonitor.InputRtkServiceConnectSignal);

            #endregion

            #region 将启动的组件注册到驱动中

            Add(rtkInitializer);
            Add(qxwzService);
            Add(serialDriver);

            #endregion

            //输出端口

            InputRtkAccount = qxwzService.InputAccount;
            // InputRtkAccount and OutputRtkAccount are set only here, so both stay null until this
            // method runs.
            OutputRtkAccount = qxwzService.OutputRtkAccount;
        }
    }
}
