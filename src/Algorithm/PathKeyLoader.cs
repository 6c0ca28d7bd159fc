/*
 * Lists stored path files and loads a chosen one as planar key points. A path operation drives
 * FolderOperator, whose file list is exposed both raw and as JSON. A file name drives
 * PathDataLoader. Its Wgs84 path is converted to Enu with a reference and combined with the loaded
 * yaw values into Pose2D poses. Those poses are packed with the key point indices and finally
 * split into a record path and key poses.
 */
using Norvilin.Robobase.Component.Algorithm.PathRecordAndLoad;
using Norvilin.Robobase.Component.Algorithm.PathRecordAndLoad.DataType;
using Norvilin.Robobase.Component.Communication.Json;
using Norvilin.Robobase.Component.Coordinate;
using Norvilin.Robobase.Component.Driver.Rtk.DataType;
using Norvilin.Robobase.Component.Tools.FileOperate;
using Norvilin.Robobase.Component.Tools.FileOperate.DataType;

namespace Norvilin.Robobase.Component.Algorithm
{
    public class PathKeyLoader : GroupComponent
    {
        public InputPort<Stamp<PathOperation>> InputPathOperation;
        public InputPort<Stamp<string>> InputFileName;
        public InputPort<Stamp<Wgs84>> InputWgs84Refer;
        public OutputPort<Stamp<string>> OutputJsonFileList;
        public OutputPort<Stamp<FileList>> OutputFileList;
        public OutputPort<Stamp<PathKeyPoints>> OutputPathKey;
        public OutputPort<Stamp<RecordPath>> OutputRecordPath;
        public OutputPort<Stamp<RecordKeyPose>> OutputRecordKeyPose;

        public PathKeyLoader()
        {
            var folderOperator = new FolderOperator();
            var loader = new PathDataLoader();
            var enu2Wgs84 = new Wgs84ToEnuConvertor();
            var pose2DCvt = new EnuYawToPose2DConvertor();
            var keyPacker = new PathKeyPacker();
            var keySplitter = new PathKeySplitter();
            var fileJsonPacker = new JsonTransformer<FileList>();
            // The folder lister and the loader read the same folder setting, so a name taken from
            // the listed files is looked up in that same folder.
            folderOperator.SetProperty("FolderLocation", "{path.loader.folder}");
            loader.SetProperty("FolderLocation", "{path.loader.folder}");
            folderOperator.SetProperty("FileExtension", "{path.loader.extension}");
            // The reference is set from settings here and can also arrive at run time through
            // InputWgs84Refer, which is this child's own port.
            enu2Wgs84.SetProperty("Wgs84Refer", "{path.loader.refer}");
            keySplitter.SetProperty("SplitCount", "{path.loader.split}");

            loader.OutputWgs84Path.Connect(enu2Wgs84.InputWgs84Array);
            // pose2DCvt combines yaw taken straight from the loader with Enu points coming from
            // enu2Wgs84; both arrays derive from the same loaded file.
            loader.OutputYawArray.Connect(pose2DCvt.InputYawArray);
            loader.OutputKeyPointIndex.Connect(keyPacker.InputKeyIndex);
            enu2Wgs84.OutputEnuArray.Connect(pose2DCvt.InputEnuArray);
            pose2DCvt.OutputPose2DArray.Connect(keyPacker.InputPath);
            folderOperator.OutputFileList.Connect(fileJsonPacker.Input);
            keyPacker.OutputPathKey.Connect(keySplitter.InputPathKey);

            Add(folderOperator);
            Add(loader);
            Add(enu2Wgs84);
            Add(pose2DCvt);
            Add(keyPacker);
            Add(keySplitter);
            Add(fileJsonPacker);

            InputPathOperation = folderOperator.InputPathOperation;
            InputFileName = loader.InputFileName;
            InputWgs84Refer = enu2Wgs84.InputWgs84Refer;
            OutputFileList = folderOperator.OutputFileList;
            // OutputPathKey exposes the packed key points before splitting, alongside the two
            // split outputs from keySplitter.
            OutputPathKey = keyPacker.OutputPathKey;
            OutputJsonFileList = fileJsonPacker.Output;
            OutputRecordPath = keySplitter.OutputRecordPath;
            OutputRecordKeyPose = keySplitter.OutputRecordKeyPose;
        }
    }

}
