/*
 * Records a driven path and saves it under a name. A name on InputRecordPathName goes both to the
 * saver and to the true input of a BoolTranslator, whose boolean output is the recorder's record
 * signal. The stop trigger is wired to the translator's false input, so starting and stopping
 * share that one signal. PathRecorder samples the current pose using distance and direction
 * interval settings. PathKeyResolver splits the recorded path into poses and key indices. The
 * poses become ENU plus yaw, and ENU becomes WGS84 using the RTK reference. PathDataSaver then
 * takes WGS84, yaw, key indices and the name, and reports a location.
 */
using System;
using Norvilin.Robobase.Component.Algorithm.PathRecordAndLoad;
using Norvilin.Robobase.Component.Algorithm.PathRecordAndLoad.DataType;
using Norvilin.Robobase.Component.Coordinate;
using Norvilin.Robobase.Component.Driver.Rtk.DataType;
using Norvilin.Robobase.Component.Tools.Logical;
using Norvilin.Robobase.Geometry;

namespace Norvilin.Robobase.Component.Business.HandCart
{
    [Serializable]
    public class HandCartPathRecord : GroupComponent
    {
        #region Input Port

        public InputPort<Stamp<string>> InputRecordPathName;                //输入录制路径名
        public InputPort<Stamp<Trigger>> InputRecordStopTrigger;            //输入录制停止触发器
        public InputPort<Stamp<Pose2D>> InputCurPose;                       //输入当前姿态
        public InputPort<Stamp<Wgs84>> InputRtkRefer;                       //输入Rtk基准
        #endregion

        #region Output Port
        public OutputPort<Stamp<RecordPose>> OutputRecordPose;              //输出录制姿态
        public OutputPort<Stamp<RecordReport>> OutputRecordReport;          //输出录制汇报
        public OutputPort<Stamp<string>> OutputRecordPathLocation;          //输出录制路径位置
        #endregion

        public HandCartPathRecord()
        {
            var pathRecorder = new PathRecorder();
            var pathKeyResolver = new PathKeyResolver();
            var pose2DToEnuYawConvertor = new Pose2DToEnuYawConvertor();
            var enuToWgs84Convertor = new EnuToWgs84Convertor();
            var pathDataSaver = new PathDataSaver();
            // A passthrough lets the single external name port feed two consumers: the translator
            // and the saver.
            var stringPassthrough = new Passthrough<string>();
            // Turns a string on InputTrue and a trigger on InputFalse into one Boolean stream.
            var boolTranslator = new BoolTranslator<string, Trigger>();

            Add(pathRecorder);
            Add(pathKeyResolver);
            Add(pose2DToEnuYawConvertor);
            Add(enuToWgs84Convertor);
            Add(pathDataSaver);
            Add(stringPassthrough);
            Add(boolTranslator);

            pathRecorder.SetProperty("IntervalDistance", "{recorder.interval}");
            pathRecorder.SetProperty("IntervalDirection", "{recorder.intervalDirection}");
            enuToWgs84Convertor.SetProperty("Wgs84Refer", "{recorder.wgs84Refer}");
            pathDataSaver.SetProperty("FolderLocation", "{recorder.folderLocation}");
            // Unlike the other properties, DiffYaw is a literal number rather than a braced
            // setting name.
            pose2DToEnuYawConvertor.SetProperty("DiffYaw", 0.0);

            stringPassthrough.Output.Connect(boolTranslator.InputTrue);
            // The saver gets the same name that started the recording, so the saved data is tied
            // to that name.
            stringPassthrough.Output.Connect(pathDataSaver.InputPathName);
           

            boolTranslator.OutputBoolean.Connect(pathRecorder.InputRecordSignal);
            // The recorded path goes through the key resolver before any coordinate conversion,
            // because the saver needs the key indices separately.
            pathRecorder.OutputRecordPath.Connect(pathKeyResolver.InputPathKey);

            pathKeyResolver.OutputPath.Connect(pose2DToEnuYawConvertor.InputPose2DArray);
            pathKeyResolver.OutputKeyIndex.Connect(pathDataSaver.InputKeyIndex);

            pose2DToEnuYawConvertor.OutputEnuArray.Connect(enuToWgs84Convertor.InputEnuArray);
            // Yaw skips the ENU-to-WGS84 step and goes straight to the saver alongside the
            // converted points.
            pose2DToEnuYawConvertor.OutputYawArray.Connect(pathDataSaver.InputYawArray);

            enuToWgs84Convertor.OutputWgs84Array.Connect(pathDataSaver.InputWgs84Path);

            InputRecordPathName = stringPassthrough.Input;
            // The stop trigger is exposed as the translator's false input rather than as a
            // separate recorder port.
            InputRecordStopTrigger = boolTranslator.InputFalse;
            InputCurPose = pathRecorder.InputCurrentPose;
            InputRtkRefer = enuToWgs84Convertor.InputWgs84Refer;
            OutputRecordPose = pathRecorder.OutputRecordPose;
            OutputRecordReport = pathRecorder.OutputRecordReport;
            OutputRecordPathLocation = pathDataSaver.OutputPathLocation;
        }
    }
}
