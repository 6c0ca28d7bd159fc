/*
 * Listens on a configured UDP port for path-tracking commands. It decodes each payload as a JSON
 * ChannelPack and splits it into five outputs: three path names given as bare file names, and two
 * triggers, one for finishing and one for stopping a recording. The chain runs from UdpReceiver to
 * JsonDeserializer to ChannelNameUnPacker with no package combiner, so each command pack has to
 * arrive as one payload.
 */
using System;
using Norvilin.Robobase.Component.Communication.Udp;
using Norvilin.Robobase.Component.Tools.Channel;
using Norvilin.Robobase.Component.Tools.Channel.DataType;
using Norvilin.Robobase.Component.Tools.JsonSerializer;

namespace Norvilin.Robobase.Component.Business.WellanixRemoteCtrl
{
    [Serializable]
    public class RemoteTrackCmdReceiver : GroupComponent
    {
        public OutputPort<Stamp<string>>
            OutputRecordPathName; // 路径记录文件名（非文件路径）
        
        public OutputPort<Stamp<string>>
            OutputLocalPathName; // 局部路径记录文件名（非文件路径）

        public OutputPort<Stamp<string>>
            OutputTrackPathName; // 用于巡航的路径文件名（非文件路径）

        public OutputPort<Stamp<Trigger>>
            OutputFinishTrigger; // 完成

        public OutputPort<Stamp<Trigger>>
            OutputRecordStopTrigger; // 停止记录
        
        public RemoteTrackCmdReceiver()
        {
            // 部件实例化
            var udpReceiver = new UdpReceiver();
            var jsonDeserializer = new JsonDeserializer<ChannelPack>();
            var unpacker = new ChannelNameUnPacker();

            // 配置组件属性
            udpReceiver.SetProperty(@"listenPort", @"{remote.trackcmd.listen.port}");
            // Raw bytes are needed because the JSON deserializer is the next stage.
            udpReceiver.SetProperty(@"outputType", typeof(byte[]));

            // 配置输出名字
            OutputRecordPathName = new OutputPort<Stamp<string>> { Name = @"RecordPathName" };
            OutputLocalPathName = new OutputPort<Stamp<string>> { Name = @"LocalPathName" };
            OutputTrackPathName = new OutputPort<Stamp<string>> { Name = @"TrackPathName" };
            OutputFinishTrigger = new OutputPort<Stamp<Trigger>> { Name = @"FinishTrigger" };
            OutputRecordStopTrigger = new OutputPort<Stamp<Trigger>> { Name = @"RecordStopTrigger" };

            // 绑定输出
            unpacker.AddOutputPort(OutputRecordPathName);
            unpacker.AddOutputPort(OutputLocalPathName);
            unpacker.AddOutputPort(OutputTrackPathName);
            unpacker.AddOutputPort(OutputFinishTrigger);
            unpacker.AddOutputPort(OutputRecordStopTrigger);

            // 构建图
            udpReceiver.OutputBytes.Connect(jsonDeserializer.Input);
            jsonDeserializer.Output.Connect(unpacker.InputPortData);

            // 部件管理
            this.Add(udpReceiver);
            this.Add(jsonDeserializer);
            this.Add(unpacker);
        }
    }
}
