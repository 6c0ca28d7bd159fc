/*
 * Records a driven path as key points and saves it to a folder. PathRecorder takes the current
 * pose, a key trigger, and record and suspend signals. Its recorded path goes out directly and
 * also to PathKeyResolver, which emits poses and key indices separately. Poses become Enu points
 * and yaw values, and the Enu points become Wgs84 using a reference. PathDataSaver gets the Wgs84
 * path, yaw array and key indices and reports where the path is stored, while the record pose and
 * record report also leave as JSON.
 */
using Norvilin.Robobase.Component.Communication.Json;
using Norvilin.Robobase.Component.Coordinate;
using Norvilin.Robobase.Component.Driver.Rtk.DataType;
using Norvilin.Robobase.Component.Tools.FileOperate;
using Norvilin.Robobase.Component.Tools.FileOperate.DataType;
using Norvilin.Robobase.Component.Algorithm.PathRecordAndLoad;
using Norvilin.Robobase.Component.Algorithm.PathRecordAndLoad.DataType;
using Norvilin.Robobase.Geometry;


namespace Norvilin.Robobase.Component.Algorithm
{
    public class PathKeyRecorder : GroupComponent
    {
        public InputPort<Stamp<bool>> InputRecordSignal;
        public InputPort<Stamp<bool>> InputSuspendSignal;
        public InputPort<Stamp<Trigger>> InputKeyTrigger;
        public InputPort<Stamp<Pose2D>> InputCurrentPose;
        public InputPort<Stamp<Wgs84>> InputWgs84Refer;
        public OutputPort<Stamp<string>> OutputJsonRecordReport;
        public OutputPort<Stamp<string>> OutputPathLocation;
        public OutputPort<Stamp<string>> OutputJsonRecordPose;
        public OutputPort<Stamp<PathKeyPoints>> OutputPathKeyPoints;


        public PathKeyRecorder()
        {
            var recorder = new PathRecorder();
            var keyResolver = new PathKeyResolver();
            var pose2DCvt = new Pose2DToEnuYawConvertor();
            var enu2Wgs84 = new EnuToWgs84Convertor();
            var dataSaver = new PathDataSaver();
            var poseJson = new JsonTransformer<RecordPose>();
            var reportJson = new JsonTransformer<RecordReport>();

            Add(recorder);
            Add(keyResolver);
            Add(pose2DCvt);
            Add(enu2Wgs84);
            Add(dataSaver);
            Add(poseJson);
            Add(reportJson);

            recorder.SetProperty("IntervalDistance", "{recorder.interval}");
            enu2Wgs84.SetProperty("Wgs84Refer", "{recorder.wgs84Refer}");
            dataSaver.SetProperty("FolderLocation", "{recorder.folderLocation}");
            // DiffYaw is a fixed literal 0 here rather than a setting, unlike every other property
            // in this group.
            pose2DCvt.SetProperty("DiffYaw", 0d);

            recorder.OutputRecordPath.Connect(keyResolver.InputPathKey);
            keyResolver.OutputPath.Connect(pose2DCvt.InputPose2DArray);
            // The saver takes key indices from the resolver, and yaw and Wgs84 data through the
            // converters, so all three of its inputs derive from the same recorded path.
            keyResolver.OutputKeyIndex.Connect(dataSaver.InputKeyIndex);
            pose2DCvt.OutputEnuArray.Connect(enu2Wgs84.InputEnuArray);
            pose2DCvt.OutputYawArray.Connect(dataSaver.InputYawArray);
            enu2Wgs84.OutputWgs84Array.Connect(dataSaver.InputWgs84Path);
            recorder.OutputRecordPose.Connect(poseJson.Input);
            recorder.OutputRecordReport.Connect(reportJson.Input);

            InputCurrentPose = recorder.InputCurrentPose;
            InputKeyTrigger = recorder.InputKeyTrigger;
            InputRecordSignal = recorder.InputRecordSignal;
            InputSuspendSignal = recorder.InputSuspendSignal;
            InputWgs84Refer = enu2Wgs84.InputWgs84Refer;
            // The recorded key points are exposed unchanged, in parallel with the resolver branch
            // that saves them.
            OutputPathKeyPoints = recorder.OutputRecordPath;
            OutputJsonRecordReport = reportJson.Output;
            OutputPathLocation = dataSaver.OutputPathLocation;
            OutputJsonRecordPose = poseJson.Output;
        }
    }
}
