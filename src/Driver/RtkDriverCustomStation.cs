/*
 * Assembles an RTK positioning driver from smaller components and exposes their ports as its own.
 * Bytes arrive at rtkDecoder.InputSerial from one of two sources. In the simulator set, a UDP
 * receiver delivers them and an RPC client forwards the reference position. In the hardware set, a
 * serial driver delivers them and an initializer writes back to the port. The decoded Gpgga and
 * Gnhdt messages fan out to pose conversion, JSON output, link-timeout monitors and the RTK
 * monitor, which combines them into diagnostics. The constructor builds the shared components
 * before calling AssignedSimulator and AssignedRealDriver, because both helpers wire into those
 * instances.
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

namespace Norvilin.Robobase.Component.Driver
{
    public class RtkDriverCustomStation : GroupComponent
    {
        /// <summary>
        /// Assigned from referPassThrough.Input in the constructor. The pass-through lets this one
        /// public input reach nmea2Pose and, in the simulator set, rpcClient.
        /// </summary>
        public InputPort<Stamp<Wgs84>> InputWgs84Refer;
        public OutputPort<Stamp<Gpgga>> OutputGpgga;
        public OutputPort<Stamp<string>> OutputJsonGnths;
        public OutputPort<Stamp<string>> OutputJsonGpgga;
        /// <summary>
        /// Set only inside AssignedSimulator, from a UDP-fed Pose2D deserializer. Nothing in the
        /// hardware set writes to it.
        /// </summary>
        public OutputPort<Stamp<Pose2D>> OutputRealPose2D;
        public OutputPort<Stamp<Diagnostics>> OutputRtkDiagnostics;
        public OutputPort<Stamp<Pose2D>> OutputRtkPose2D;
        public OutputPort<Stamp<Pose2D>> OutputRtkPosition;
        public OutputPort<Stamp<RtkPose2D>> OutputRtkPose2DWithQuality;
        public OutputPort<Stamp<Trigger>> OutputWgs84RefPushTrigger;
        public OutputPort<Stamp<string>> OutputBestPosa;

        /// <summary>
        /// Fixed port numbers for the simulator link: 50100 for RPC, 40200 for the real-pose UDP
        /// stream and 40100 for the UDP stream that feeds the decoder.
        /// </summary>
        private readonly int _rpcPort = 50100;
        private readonly int _udpRealSendPort = 40200;
        private readonly int _udpSendPort = 40100;

        public RtkDriverCustomStation()
        {
            var rtkDecoder = new RtkDecoderCustomStation();

            var gpggaJson = new JsonTransformer<Gpgga>();
            var gnthsJson = new JsonTransformer<Gnhdt>();
            var rtkMonitor = new RtkMonitor();

            var serialMerger = new Merger<byte[]>();
            var referPassThrough = new Passthrough<Wgs84>();

            var nmea2Pose = new NmeaToPose2D();

            var gpggaMonitor = new ConnectMonitor<Gpgga>();
            var gnthsMonitor = new ConnectMonitor<Gnhdt>();

            // DiffYaw is given as a brace-wrapped key string instead of a number, as are the port
            // and IP settings further down.
            nmea2Pose.SetProperty("DiffYaw", "{rtk.diffYaw}");
            // Each monitor turns the arrival of its message type into a connect signal, using a
            // 3000 ms timeout. The RTK monitor uses these signals as its Gpgga and Gnths valid
            // inputs.
            gpggaMonitor.SetProperty("TimeoutMs", 3000);
            gnthsMonitor.SetProperty("TimeoutMs", 3000);

            // Gpgga fans out four ways (RTK monitor, link monitor, pose conversion, JSON), and
            // Gnhdt fans out three ways. The pose outputs therefore come from the same decoded
            // stream that the monitors check.
            rtkDecoder.OutputGpgga.Connect(rtkMonitor.InputGpgga);
            rtkDecoder.OutputGpgga.Connect(gpggaMonitor.Input);
            rtkDecoder.OutputGnhdt.Connect(gnthsMonitor.Input);
            rtkDecoder.OutputGpgga.Connect(nmea2Pose.InputGpgga);
            rtkDecoder.OutputGnhdt.Connect(nmea2Pose.InputGnths);
            rtkDecoder.OutputGpgga.Connect(gpggaJson.Input);
            rtkDecoder.OutputGnhdt.Connect(gnthsJson.Input);
            gpggaMonitor.OutputConnectSignal.Connect(rtkMonitor.InputGpggaValidSignal);
            gnthsMonitor.OutputConnectSignal.Connect(rtkMonitor.InputGnthsValidSignal);

            referPassThrough.Output.Connect(nmea2Pose.InputWgs84Refer);

            // The public ports are aliases of the inner components' ports, so connecting to them
            // connects directly to those components.
            InputWgs84Refer = referPassThrough.Input;
            OutputWgs84RefPushTrigger = nmea2Pose.OutputWgs84RefPushTrigger;

            OutputGpgga = rtkDecoder.OutputGpgga;
            OutputRtkPose2D = nmea2Pose.OutputPose2D;
            OutputRtkPosition = nmea2Pose.OutputPosition;
            OutputRtkPose2DWithQuality = nmea2Pose.OutputRtkPose2D;

            OutputJsonGpgga = gpggaJson.Output;
            OutputJsonGnths = gnthsJson.Output;

            OutputRtkDiagnostics = rtkMonitor.OutputRtkDiagnostic;
            OutputBestPosa = rtkDecoder.OutputBestPosa;

            // Every component must be added to the group. The two helper methods add their own
            // components the same way.
            base.Add(rtkDecoder);
            base.Add(nmea2Pose);
            base.Add(gpggaJson);
            base.Add(gnthsJson);
            base.Add(rtkMonitor);
            base.Add(serialMerger);
            base.Add(referPassThrough);
            base.Add(gpggaMonitor);
            base.Add(gnthsMonitor);

            // Both sets are built and added unconditionally. Both write to rtkDecoder.InputSerial
            // and rtkMonitor.InputSerialConnect.
            AssignedSimulator(rtkDecoder, referPassThrough, rtkMonitor);
            AssignedRealDriver(rtkDecoder, serialMerger, rtkMonitor);
        }


        /// <summary>
        /// Builds the simulator-side components and marks each with IsRequireSimulator. They then
        /// feed the same decoder and monitor that the hardware set uses.
        /// </summary>
        private void AssignedSimulator(RtkDecoderCustomStation rtkDecoder,
            Passthrough<Wgs84> referPassThrough,
            RtkMonitor rtkMonitor)
        {
            var compressUdpReceiver = new UdpReceiver();
            var realUdpReceiver = new UdpReceiver();

            var rpcClient = new SimRtkRpcClient();
            var bytesDeserializer = new BinaryDeserializer<Pose2D>();
            var simSerialConnectSignal = new BoolTrigger();

            compressUdpReceiver.IsRequireSimulator = true;
            rpcClient.IsRequireSimulator = true;
            realUdpReceiver.IsRequireSimulator = true;
            bytesDeserializer.IsRequireSimulator = true;
            simSerialConnectSignal.IsRequireSimulator = true;

            compressUdpReceiver.SetProperty("listenPort", _udpSendPort);
            realUdpReceiver.SetProperty("listenPort", _udpRealSendPort);
            rpcClient.SetProperty("RpcPort", _rpcPort);
            rpcClient.SetProperty("TimeoutMs", 3000);
            rpcClient.SetProperty("ServerIp", "{simulator.server.ip}");
            // The BoolTrigger replaces the serial driver's connect signal in this set. It is
            // configured with a 1000 ms delay, a trigger count of 2 and the value true.
            simSerialConnectSignal.SetProperty("delayMs", 1000);
            simSerialConnectSignal.SetProperty("triggerNum", 2);
            simSerialConnectSignal.SetProperty("triggerValue", true);

            // Bytes from port 40100 go straight into the decoder as if they came from the serial
            // line. Bytes from port 40200 are deserialized as Pose2D and become OutputRealPose2D.
            compressUdpReceiver.OutputBytes.Connect(rtkDecoder.InputSerial);
            realUdpReceiver.OutputBytes.Connect(bytesDeserializer.Input);
            // Feeds the same reference position that nmea2Pose receives to the simulator over RPC.
            referPassThrough.Output.Connect(rpcClient.InputRtkRefer);
            simSerialConnectSignal.OutputSignal.Connect(rtkMonitor.InputSerialConnect);

            base.Add(compressUdpReceiver);
            base.Add(realUdpReceiver);
            base.Add(bytesDeserializer);
            base.Add(rpcClient);
            base.Add(simSerialConnectSignal);
            OutputRealPose2D = bytesDeserializer.Output;
        }

        /// <summary>
        /// Builds the hardware-side components, each marked IsRequireHardware. The serial driver
        /// runs at 115200 baud on a port taken from a key string.
        /// </summary>
        private void AssignedRealDriver(RtkDecoderCustomStation rtkDecoder,
            Merger<byte[]> mergerSerialInput,
            RtkMonitor rtkMonitor)
        {
            var serialDriver = new SerialDriver();
            var rtkInitializer = new RtkInitializer();

            serialDriver.IsRequireHardware = true;
            rtkInitializer.IsRequireHardware = true;

            serialDriver.SetProperty("baud", 115200);
            serialDriver.SetProperty("port", "{rtk.device.port}");
            rtkInitializer.SetProperty("bestposa", "{rtk.device.bestposa}");

            // Serial bytes go to both the decoder and the initializer. The initializer's output
            // passes through the merger's Input2 back into the driver's byte input, closing a
            // read-write loop on the same port.
            serialDriver.ByteOutputPort.Connect(rtkDecoder.InputSerial);
            serialDriver.ByteOutputPort.Connect(rtkInitializer.InputBytes);
            serialDriver.OutputConnectSignal.Connect(rtkMonitor.InputSerialConnect);

            rtkInitializer.OutputBytes.Connect(mergerSerialInput.Input2);
            mergerSerialInput.Output.Connect(serialDriver.ByteInputPort);

            base.Add(rtkInitializer);
            base.Add(serialDriver);
        }
    }
}
