/*
 * Decodes LD19 lidar bytes into polar points and point sets in car and global frames, and reports
 * lidar health. Bytes go through Ld19Decoder to Ld19FramePacker. The packer emits polar points,
 * points in the car axis and raw data. Car-axis points are offset by the lidar mount position,
 * throttled, and then transformed again by the chassis pose from InputCurPose2D into global
 * points. Raw data sampled at a 1000 ms interval is checked by Ld19DataExaminator, and its result
 * and link state go to Ld19Monitor.
 */
using Norvilin.Robobase.Component.Communication;
using Norvilin.Robobase.Component.Communication.Udp;
using Norvilin.Robobase.Component.Coordinate;
using Norvilin.Robobase.Component.Coordinate.DataType;
using Norvilin.Robobase.Component.Driver.DataType;
using Norvilin.Robobase.Component.Driver.Lidar;
using Norvilin.Robobase.Component.Simulator.Lidar;
using Norvilin.Robobase.Component.Tools.TimeComponent;
using Norvilin.Robobase.Geometry;

namespace Norvilin.Robobase.Component.Driver
{
    public class Ld19Driver : GroupComponent
    {
        /// <summary>
        /// 底盘坐标输入
        /// </summary>
        public InputPort<Stamp<Pose2D>> InputCurPose2D;

        /// <summary>
        /// 激光笛卡尔坐标系下的极坐标输出
        /// </summary>
        public OutputPort<Stamp<PolarPoint[]>> OutputLidarPolar;

        /// <summary>
        /// 激光全局坐标的原始数据输出
        /// </summary>
        public OutputPort<Stamp<Pose2D[]>> OutputLidarPose2D;

        /// <summary>
        /// 激光笛卡尔坐标系下的原始数据输出
        /// </summary>
        public OutputPort<Stamp<Pose2D[]>> OutputLocalLidarPose2D;

        /// <summary>
        /// 激光诊断数据
        /// </summary>
        public OutputPort<Stamp<Diagnostics>> OutputLidarDiagnostic;


        public Ld19Driver()
        {
            //基础组件，供内部组合
            var decoder = new Ld19Decoder();
            var packer = new Ld19FramePacker();
            // Raw data is carried as a pair of polar points and a double array, and it is limited
            // before examination.
            var rawSpeedLimiter = new SpeedLimiter<(PolarPoint[], double[])>();
            var pointSpeedLimiter = new SpeedLimiter<Pose2D[]>();
            var examinator = new Ld19DataExaminator();
            // The two transformers share a type but differ in role. carTransformer applies fixed
            // mount offsets, while lidarTransformer applies the chassis pose received on
            // InputBasePose.
            var carTransformer = new LocalToGlobalTransformer();
            var lidarConnectMonitor = new ConnectMonitor<byte[]>();
            var lidarTransformer = new LocalToGlobalTransformer();
            var ldMonitor = new Ld19Monitor();

            //参数设定
            decoder.SetProperty("BufferSize", 4096);
            decoder.SetProperty("Rotation", "{lidar.rotation}");
            // Flip is fixed false, while Rotation comes from a key.
            decoder.SetProperty("Flip", false);

            packer.SetProperty("StartRad", "{lidar.startRad}");
            packer.SetProperty("RangeRad", "{lidar.rangeRad}");
            packer.SetProperty("IntensityLevel", "{lidar.intensityLevel}");
            packer.SetProperty("OriginName", "{lidar.originName}");

            rawSpeedLimiter.SetProperty("OutputIntervalMs", 1000);

            pointSpeedLimiter.SetProperty("OutputIntervalMs", "{lidar.display.interval}");

            examinator.SetProperty("StartRad", "{lidar.examine.startRad}");
            examinator.SetProperty("RangeRad", "{lidar.examine.rangeRad}");
            examinator.SetProperty("FilterRange", "{lidar.examine.range}");
            examinator.SetProperty("FilterIntense", "{lidar.examine.intense}");
            examinator.SetProperty("TotalCount", "{lidar.examine.count}");
            examinator.SetProperty("ValidFactor", "{lidar.examine.factor}");

            carTransformer.SetProperty("LocalX", "{lidar.x}");
            carTransformer.SetProperty("LocalY", "{lidar.y}");
            // Only x and y mount offsets come from configuration. Theta is fixed at 0.0, so the
            // decoder's Rotation is the only other angle setting.
            carTransformer.SetProperty("LocalTheta", 0.0);

            // This monitor reads raw bytes, so its 800 ms timeout reflects byte arrival regardless
            // of whether the frames decode.
            lidarConnectMonitor.SetProperty("TimeoutMs", 800);

            //内部组合
            decoder.OutputLdMsg.Connect(packer.InputLdMsg);
            packer.OutputLidarPointInCarAxis.Connect(carTransformer.InputTransPoses);
            packer.OutputRawData.Connect(rawSpeedLimiter.Input);
            rawSpeedLimiter.Output.Connect(examinator.InputLd19RawData);
            examinator.OutputExamineResult.Connect(ldMonitor.InputExamineResult);
            // Throttling happens before the global transform. As a result, both
            // OutputLocalLidarPose2D and OutputLidarPose2D follow the display interval, while
            // OutputLidarPolar comes straight from the packer.
            carTransformer.OutputTransPoses.Connect(pointSpeedLimiter.Input);
            pointSpeedLimiter.Output.Connect(lidarTransformer.InputTransPoses);
            lidarConnectMonitor.OutputConnectSignal.Connect(ldMonitor.InputLidarConnect);

            //接口关联
            InputCurPose2D = lidarTransformer.InputBasePose;
            OutputLidarPose2D = lidarTransformer.OutputTransPoses;
            OutputLocalLidarPose2D = pointSpeedLimiter.Output;
            OutputLidarPolar = packer.OutputPolarPoints;
            OutputLidarDiagnostic = ldMonitor.OutputLd19Diagnostic;

            //添加到内部
            Add(decoder);
            Add(packer);
            Add(rawSpeedLimiter);
            Add(pointSpeedLimiter);
            Add(examinator);
            Add(carTransformer);
            Add(lidarTransformer);
            Add(ldMonitor);
            Add(lidarConnectMonitor);

#region 使用模拟硬件时
            var simLidarClient = new SimLidarRpcClient();
            var udpReceiver = new UdpReceiver();

            udpReceiver.IsRequireSimulator = true;
            simLidarClient.IsRequireSimulator = true;

            udpReceiver.SetProperty("listenPort", "{sim.lidar.listen.port}");
            simLidarClient.SetProperty("RpcPort", "{sim.lidar.rpc.port}");
            simLidarClient.SetProperty("ServerIp", "{sim.lidar.server.ip}");
            simLidarClient.SetProperty("TimeoutMs", 3000);

            // Received bytes go both to the decoder and to the connect monitor, the same pair the
            // serial driver feeds below.
            udpReceiver.OutputBytes.Connect(decoder.InputByteArray);
            udpReceiver.OutputBytes.Connect(lidarConnectMonitor.Input);
            // In simulation, the RPC client's connect signal feeds the serial-connect input of the
            // monitor.
            simLidarClient.OutputConnectSignal.Connect(ldMonitor.InputSerialConnect);

            Add(udpReceiver);
            Add(simLidarClient);
#endregion

#region 驱动真实硬件时
            var serialDriver = new SerialDriver();

            serialDriver.IsRequireHardware = true;

            serialDriver.SetProperty("port", "{lidar.port}");
            // The lidar serial port runs at 230400 baud, while its port name comes from a key.
            serialDriver.SetProperty("baud", 230400);

            serialDriver.ByteOutputPort.Connect(decoder.InputByteArray);
            serialDriver.ByteOutputPort.Connect(lidarConnectMonitor.Input);
            serialDriver.OutputConnectSignal.Connect(ldMonitor.InputSerialConnect);

            Add(serialDriver);
#endregion
        }
    }
}
