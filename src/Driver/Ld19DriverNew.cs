/*
 * Assembles an LD19 lidar driver from connected child components and exposes selected inner ports
 * as its own. Raw bytes come from a UDP receiver in the simulator branch or from a serial driver
 * in the board branch, and both feed the same decoder and raw-byte connect monitor. Decoded
 * messages go to the frame packer. The packer's car-frame points pass through a speed limiter and
 * then a transformer, which also takes the base pose, to produce global poses. Three connect
 * signals reach the LD19 monitor, which publishes the diagnostics: the link signal, the raw-byte
 * signal and the packed-point signal.
 */
using System;
using Norvilin.Robobase.Component.Communication;
using Norvilin.Robobase.Component.Communication.Udp;
using Norvilin.Robobase.Component.Coordinate;
using Norvilin.Robobase.Component.Coordinate.DataType;
using Norvilin.Robobase.Component.Driver.DataType;
using Norvilin.Robobase.Component.Driver.Lidar;
using Norvilin.Robobase.Component.Simulator.Lidar;
using Norvilin.Robobase.Component.Tools.TimeComponent;
using Norvilin.Robobase.Geometry;

namespace Norvilin.Robobase.Component.Driver {
    [Serializable]
    public class Ld19DriverNew : GroupComponent {
        /// <summary>
        /// Every port field here aliases a port of an inner component rather than owning one, so
        /// each stays null until the constructor body assigns it.
        /// </summary>
        public InputPort<Stamp<Pose2D>> InputCurPose2D;

        public InputPort<Stamp<Pose2D>> InputLidarOrigin;

        public OutputPort<Stamp<PolarPoint[]>> OutputLidarPolar;

        /// <summary>
        /// Aliases the packer's car-frame output directly, so it runs at the packer's rate. The
        /// global output below is taken after the speed limiter.
        /// </summary>
        public OutputPort<Stamp<Pose2D[]>> OutputLocalLidarPose2D;

        /// <summary>
        /// Produced only after OutputIntervalMs throttling in the speed limiter, so it can carry
        /// fewer frames than OutputLocalLidarPose2D.
        /// </summary>
        public OutputPort<Stamp<Pose2D[]>> OutputGlobalLidarPose2D;

        public OutputPort<Stamp<Diagnostics>> OutputLidarDiagnostic;

        public OutputPort<Stamp<(PolarPoint[], double[])>> OutputRawData;

        public OutputPort<Stamp<Pose2D>> OutputLidarOrigin;

        public Ld19DriverNew() {
            var decoder = new Ld19Decoder();
            var packer = new Ld19FramePacker();
            var speedLimiter = new SpeedLimiter<Pose2D[]>();
            var transformer = new LocalToGlobalTransformer();
            var simRawConnectMonitor = new ConnectMonitor<byte[]>();
            var examineConnectMonitor = new ConnectMonitor<PolarPoint[]>();
            var monitor = new Ld19Monitor();
            #region 配置属性

            // BufferSize and Flip get literal values, while Rotation and the packer and limiter
            // settings below get braced key strings; SetProperty accepts both kinds.
            decoder.SetProperty("BufferSize", 4096);
            decoder.SetProperty("Rotation", "{lidar.rotation}");
            decoder.SetProperty("Flip", false);

            packer.SetProperty("StartRad", "{lidar.startRad}");
            packer.SetProperty("RangeRad", "{lidar.rangeRad}");
            packer.SetProperty("IntensityLevel", "{lidar.intensityLevel}");
            packer.SetProperty("LocalX", "{lidar.x}");
            packer.SetProperty("LocalY", "{lidar.y}");
            packer.SetProperty("OriginName", "{lidar.originName}");
            speedLimiter.SetProperty("OutputIntervalMs", "{lidar.display.interval}");

            // Both monitors use 800 ms. One watches bytes before decoding; the other watches polar
            // points that made it through decoding and packing. The monitor therefore gets a
            // separate signal for each stage.
            simRawConnectMonitor.SetProperty("TimeoutMs", 800);
            examineConnectMonitor.SetProperty("TimeoutMs", 800);

            #endregion

            #region 连接端口

            // The packer derives polar points, car-frame points, the origin and the raw-data pair
            // from these decoded messages.
            decoder.OutputLdMsg.Connect(packer.InputLdMsg);
            // Only the car-frame stream goes through the limiter before the transformer; the polar
            // stream is not throttled.
            packer.OutputLidarPointInCarAxis.Connect(speedLimiter.Input);
            speedLimiter.Output.Connect(transformer.InputTransPoses);
            // The same packer port is also exposed as OutputLidarPolar, so one output fans out to
            // both the examine monitor and external listeners.
            packer.OutputPolarPoints.Connect(examineConnectMonitor.Input);

            simRawConnectMonitor.OutputConnectSignal.Connect(monitor.InputLidarConnect);
            examineConnectMonitor.OutputConnectSignal.Connect(monitor.InputExamineResult);

            //输出端口

            InputLidarOrigin = packer.InputLidarOrigin;
            // Connecting to InputCurPose2D connects straight to transformer.InputBasePose; no
            // intermediate component sits between them.
            InputCurPose2D = transformer.InputBasePose;
            OutputLidarDiagnostic = monitor.OutputLd19Diagnostic;
            OutputLidarPolar = packer.OutputPolarPoints;
            OutputLocalLidarPose2D = packer.OutputLidarPointInCarAxis;
            OutputGlobalLidarPose2D = transformer.OutputTransPoses;
            OutputLidarOrigin = packer.OutputLidarOrigin;
            OutputRawData = packer.OutputRawData;
            //组件添加
            Add(decoder);
            Add(packer);
            Add(speedLimiter);
            Add(transformer);
            Add(simRawConnectMonitor);
            Add(examineConnectMonitor);
            Add(monitor);

            #endregion

            // Both source branches are built and both write into the same decoder input, raw
            // monitor and monitor serial input. The IsRequireSimulator and IsRequireHardware flags
            // on their parts mark which branch each part belongs to.
            AssignedSimulator(decoder, simRawConnectMonitor, monitor);
            AssignedBoardDriver(decoder, simRawConnectMonitor, monitor);
        }

        /// <summary>
        /// 配置仿真器的组件
        /// </summary>
        private void AssignedSimulator(Ld19Decoder lidarDecoder, ConnectMonitor<byte[]> lidarConnectMonitor,
            Ld19Monitor lidarMonitor) {
            // UDP bytes take the serial stream's place here, and the RPC client's connect signal
            // takes the serial driver's place on InputSerialConnect.
            var simChannel = new UdpReceiver {IsRequireSimulator = true};
            var simAngleQuerier = new SimLidarRpcClient {IsRequireSimulator = true};

            #region 仿真器属性

            simChannel.SetProperty("listenPort", "{sim.lidar.listen.port}");
            simAngleQuerier.SetProperty("RpcPort", "{sim.lidar.rpc.port}");
            simAngleQuerier.SetProperty("ServerIp", "{sim.lidar.server.ip}");
            // This RPC timeout of 3000 ms is separate from the 800 ms byte and point timeouts set
            // in the constructor.
            simAngleQuerier.SetProperty("TimeoutMs", 3000);

            #endregion

            #region 连接仿真驱动仿真器

            simChannel.OutputBytes.Connect(lidarDecoder.InputByteArray);
            simChannel.OutputBytes.Connect(lidarConnectMonitor.Input);
            simAngleQuerier.OutputConnectSignal.Connect(lidarMonitor.InputSerialConnect);

            #endregion

            #region 将仿真器组件添加到驱动组件中

            Add(simChannel);
            Add(simAngleQuerier);

            #endregion
        }

        /// <summary>
        /// 配置板子驱动的组件
        /// </summary>
        private void AssignedBoardDriver(Ld19Decoder lidarDecoder, ConnectMonitor<byte[]> lidarConnectMonitor,
            Ld19Monitor lidarMonitor) {
            var serialDriver = new SerialDriver {IsRequireHardware = true};

            #region 板子属性

            serialDriver.SetProperty("port", "{lidar.port}");
            // The baud rate is a fixed 230400, while the port name comes from a braced key.
            serialDriver.SetProperty("baud", 230400);

            #endregion

            #region 连接板子驱动

            serialDriver.ByteOutputPort.Connect(lidarDecoder.InputByteArray);
            serialDriver.ByteOutputPort.Connect(lidarConnectMonitor.Input);
            serialDriver.OutputConnectSignal.Connect(lidarMonitor.InputSerialConnect);

            #endregion

            #region 将板子驱动组件添加到驱动组件中

            Add(serialDriver);

            #endregion
        }
    }
}
