/*
 * Bridges tracking data over UDP using three groups. RemoteTrackCmdSender packs five named command
 * inputs into a ChannelPack, serializes it to JSON and sends the bytes. RemoteTrackMsgSender does
 * the same for eight status inputs, but splits the serialized bytes into packages before sending.
 * RemoteTrackMsgReceiver listens, recombines the packages, deserializes the ChannelPack and routes
 * each entry by channel name to one of eight outputs. The port Name strings are what connect the
 * two sides: each receiver output name matches a message sender input name.
 */
using Norvilin.Robobase.Component.Algorithm.PathRecordAndLoad;
using Norvilin.Robobase.Component.Algorithm.PathRecordAndLoad.DataType;
using Norvilin.Robobase.Component.Business.HandCart;
using Norvilin.Robobase.Component.Communication.Udp;
using Norvilin.Robobase.Component.Communication.Udp.DataType;
using Norvilin.Robobase.Component.Tools.Channel;
using Norvilin.Robobase.Component.Tools.Channel.DataType;
using Norvilin.Robobase.Component.Tools.JsonSerializer;
using Norvilin.Robobase.Component.Tools.SerializerData;
using Norvilin.Robobase.Geometry;
using System;

namespace Norvilin.Robobase.Component.Business.WellanixRemoteCtrl
{
    /// <summary>
    /// Sends record, local, track and stop commands as one JSON stream to the port named by its
    /// setting.
    /// </summary>
    [Serializable]
    public class RemoteTrackCmdSender : GroupComponent
    {
        #region Input

        /// <summary>
        /// Forwarded from the UDP sender's device status port, and the only input not registered
        /// with the packer.
        /// </summary>
        public InputPort<Stamp<UdpDeviceStatus>> InputConnectDevice;
        public InputPort<Stamp<string>> InputRecordPathName;          //录制路径名
        public InputPort<Stamp<string>> InputLocalPathName;           //本地路径名
        public InputPort<Stamp<string>> InputTrackPathName;           //跟踪路径名
        public InputPort<Stamp<Trigger>> InputRecordStopTrigger;      //录制停止触发器
        public InputPort<Stamp<Trigger>> InputFinishTrigger;          //完成触发器
        #endregion

        public RemoteTrackCmdSender()
        {
            var channelNamePacker = new ChannelNamePacker();
            var jsonSerializer = new JsonSerializer<ChannelPack>();
            var udpDeviceSender = new UdpDeviceSender();

            // Only the remote port is set here, as a braced setting name.
            udpDeviceSender.SetProperty("remotePort", "{remote.trackcmd.send.port}");

            // Each Name becomes the channel label in the packed data, so a changed name must also
            // change on the side that unpacks it.
            InputRecordPathName = new InputPort<Stamp<string>>() { Name = "RecordPathName" };
            InputLocalPathName = new InputPort<Stamp<string>>() { Name = "LocalPathName" };
            InputTrackPathName = new InputPort<Stamp<string>>() { Name = "TrackPathName" };
            InputFinishTrigger = new InputPort<Stamp<Trigger>>() { Name = "FinishTrigger" };
            InputRecordStopTrigger = new InputPort<Stamp<Trigger>>() { Name = "RecordStopTrigger" };

            //  打包
            channelNamePacker.AddInputPort(InputRecordPathName);
            channelNamePacker.AddInputPort(InputLocalPathName);
            channelNamePacker.AddInputPort(InputTrackPathName);
            channelNamePacker.AddInputPort(InputFinishTrigger);
            channelNamePacker.AddInputPort(InputRecordStopTrigger);

            //  内部连线
            channelNamePacker.OutputPortData.Connect(jsonSerializer.Input);
            // Unlike RemoteTrackMsgSender, there is no splitter in this chain. Each serialized
            // command goes to the UDP sender as a single byte array.
            jsonSerializer.Output.Connect(udpDeviceSender.InputByteArray);

            InputConnectDevice = udpDeviceSender.InputDeviceStatus;

            Add(channelNamePacker);
            Add(jsonSerializer);
            Add(udpDeviceSender);
        }
    }

    /// <summary>
    /// Receives the status stream produced by RemoteTrackMsgSender and restores it as typed
    /// outputs.
    /// </summary>
    [Serializable]
    public class RemoteTrackMsgReceiver : GroupComponent
    {
        #region Output
        public OutputPort<Stamp<RecordPose>> OutputRecordPose;                              //录制姿态
        public OutputPort<Stamp<RecordReport>> OutputRecordReport;                          //录制汇报
        public OutputPort<Stamp<Trigger>> OutputPathChangeTrigger;                          //路径切换触发器                                                            
        public OutputPort<Stamp<Pose2D[]>> OutputManualPredictTrajectory;                   //人工预测轨迹
        public OutputPort<Stamp<Pose2D[]>> OutputAutoPredictTrajectory;                     //自动预测轨迹
        public OutputPort<Stamp<bool>> OutputIsCollision;                                   //是否碰撞
        public OutputPort<Stamp<HandcartTrackMessage>> OutputTrackingMessage;            //跟踪消息
        public OutputPort<Stamp<TrackPath>> OutputTrackPath;                                //跟踪路径
        #endregion

        public RemoteTrackMsgReceiver()
        {
            var udpReceiver = new UdpReceiver();
            var jsonDeserializer = new JsonDeserializer<ChannelPack>();
            var binaryPackageCombiner = new BinaryPackageCombiner();
            var channelNameUnpacker = new ChannelNameUnPacker();

            // Gives the combiner a 2000 timeoutMs setting for joining the incoming packages.
            binaryPackageCombiner.SetProperty("timeoutMs", 2000);
            udpReceiver.SetProperty("listenPort", "{remote.trackmsg.listen.port}");
            // Requests raw byte arrays, which is the form the combiner's InputPackage port is
            // wired to take.
            udpReceiver.SetProperty("outputType", typeof(byte[]));

            //  输出端口
            OutputRecordPose = new OutputPort<Stamp<RecordPose>>() { Name = "RecordPose" };
            OutputRecordReport = new OutputPort<Stamp<RecordReport>>() { Name = "RecordReport" };
            OutputPathChangeTrigger = new OutputPort<Stamp<Trigger>>() { Name = "PathChangeTrigger" };
            OutputManualPredictTrajectory = new OutputPort<Stamp<Pose2D[]>>() { Name = "ManualPredictTrajectory" };
            OutputAutoPredictTrajectory = new OutputPort<Stamp<Pose2D[]>>() { Name = "AutoPredictTrajectory" };
            OutputIsCollision = new OutputPort<Stamp<bool>>() { Name = "IsCollision" };
            OutputTrackingMessage = new OutputPort<Stamp<HandcartTrackMessage>>() { Name = "TrackingMessage" };
            OutputTrackPath = new OutputPort<Stamp<TrackPath>>() { Name = "TrackPath" };

            //  解包
            channelNameUnpacker.AddOutputPort(OutputRecordPose);
            channelNameUnpacker.AddOutputPort(OutputRecordReport);
            channelNameUnpacker.AddOutputPort(OutputPathChangeTrigger);
            channelNameUnpacker.AddOutputPort(OutputManualPredictTrajectory);
            channelNameUnpacker.AddOutputPort(OutputAutoPredictTrajectory);
            channelNameUnpacker.AddOutputPort(OutputIsCollision);
            channelNameUnpacker.AddOutputPort(OutputTrackingMessage);
            channelNameUnpacker.AddOutputPort(OutputTrackPath);

            // Order matters: bytes must be recombined before JSON deserialization, since a single
            // package may hold only part of the serialized data.
            udpReceiver.OutputBytes.Connect(binaryPackageCombiner.InputPackage);
            binaryPackageCombiner.OutputData.Connect(jsonDeserializer.Input);
            jsonDeserializer.Output.Connect(channelNameUnpacker.InputPortData);

            Add(udpReceiver);
            Add(binaryPackageCombiner);
            Add(jsonDeserializer);
            Add(channelNameUnpacker);
        }
    }

    /// <summary>
    /// Sends recording, prediction, collision, tracking message and track path data to the port
    /// named by its setting.
    /// </summary>
    [Serializable]
    public class RemoteTrackMsgSender : GroupComponent
    {
        #region Input Port
        /// <summary>
        /// As in the command sender, this forwards the UDP sender's device status and is not
        /// packed.
        /// </summary>
        public InputPort<Stamp<UdpDeviceStatus>> InputConnectDevice;

        public InputPort<Stamp<RecordPose>> InputRecordPose;                          //录制姿态
        public InputPort<Stamp<RecordReport>> InputRecordReport;                      //录制汇报
        public InputPort<Stamp<Trigger>> InputPathChangeTrigger;                      //路径切换触发器                                                            
        public InputPort<Stamp<Pose2D[]>> InputManualPredictTrajectory;               //人工预测轨迹
        public InputPort<Stamp<Pose2D[]>> InputAutoPredictTrajectory;                 //自动预测轨迹
        public InputPort<Stamp<bool>> InputIsCollision;                               //是否碰撞
        public InputPort<Stamp<HandcartTrackMessage>> InputTrackingMessage;        //跟踪消息
        public InputPort<Stamp<TrackPath>> InputTrackPath;                            //跟踪路径
        #endregion


        public RemoteTrackMsgSender()
        {
            var channelNamePacker = new ChannelNamePacker();
            var jsonSerializer = new JsonSerializer<ChannelPack>();
            var binaryPackageSplitter = new BinaryPackageSplit();
            var udpDeviceSender = new UdpDeviceSender();

            // Serialized data is split using a maxPackageSize of 1024. The receiver's combiner
            // joins the packages back together.
            binaryPackageSplitter.SetProperty("maxPackageSize", 1024);
            udpDeviceSender.SetProperty("remotePort", "{remote.trackmsg.send.port}");

            InputRecordPose = new InputPort<Stamp<RecordPose>>() { Name = "RecordPose" };
            InputRecordReport = new InputPort<Stamp<RecordReport>>() { Name = "RecordReport" };
            InputPathChangeTrigger = new InputPort<Stamp<Trigger>>() { Name = "PathChangeTrigger" };
            InputManualPredictTrajectory = new InputPort<Stamp<Pose2D[]>>() { Name = "ManualPredictTrajectory" };
            InputAutoPredictTrajectory = new InputPort<Stamp<Pose2D[]>>() { Name = "AutoPredictTrajectory" };
            InputIsCollision = new InputPort<Stamp<bool>>() { Name = "IsCollision" };
            InputTrackingMessage = new InputPort<Stamp<HandcartTrackMessage>>() { Name = "TrackingMessage" };
            InputTrackPath = new InputPort<Stamp<TrackPath>>() { Name = "TrackPath" };


            //  打包
            channelNamePacker.AddInputPort(InputRecordPose);
            channelNamePacker.AddInputPort(InputRecordReport);
            channelNamePacker.AddInputPort(InputPathChangeTrigger);
            channelNamePacker.AddInputPort(InputManualPredictTrajectory);
            channelNamePacker.AddInputPort(InputAutoPredictTrajectory);
            channelNamePacker.AddInputPort(InputIsCollision);
            channelNamePacker.AddInputPort(InputTrackingMessage);
            // Eight channels are registered, matching the eight outputs the receiver unpacks.
            channelNamePacker.AddInputPort(InputTrackPath);

            //  内部连线
            channelNamePacker.OutputPortData.Connect(jsonSerializer.Input);
            jsonSerializer.Output.Connect(binaryPackageSplitter.InputData);
            // The splitter sits between the serializer and the UDP sender, which is the step the
            // command sender leaves out.
            binaryPackageSplitter.OutputPackage.Connect(udpDeviceSender.InputByteArray);

            InputConnectDevice = udpDeviceSender.InputDeviceStatus;

            Add(channelNamePacker);
            Add(jsonSerializer);
            Add(binaryPackageSplitter);
            Add(udpDeviceSender);
        }
    }
}
