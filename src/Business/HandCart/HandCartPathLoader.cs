/*
 * Builds a path-loading pipeline out of five inner components. A file name on InputPathName drives
 * PathDataLoader. Its WGS84 points are converted to ENU against the RTK reference, then joined
 * with the loaded yaw values into 2D poses. The poses are packed with the key point indices and
 * then with the path name, so the result leaves on OutputTrackPath as a TrackPath. The group's
 * public ports are the inner components' own ports, assigned after the wiring.
 */
using Norvilin.Robobase.Component.Algorithm.PathRecordAndLoad;
using Norvilin.Robobase.Component.Algorithm.PathRecordAndLoad.DataType;
using Norvilin.Robobase.Component.Coordinate;
using Norvilin.Robobase.Component.Driver.Rtk.DataType;
using System;

namespace Norvilin.Robobase.Component.Business.HandCart
{
    [Serializable]
    public class HandCartPathLoader : GroupComponent
    {
        #region Input Port
        public InputPort<Stamp<string>> InputPathName;
        public InputPort<Stamp<Wgs84>> InputRtkRefer;
        #endregion

        #region Output Port
        public OutputPort<Stamp<TrackPath>> OutputTrackPath;
        #endregion
        public HandCartPathLoader() 
        {
            var pathDataLoader = new PathDataLoader();
            var wgs84ToEnuConvertor = new Wgs84ToEnuConvertor();
            var enuYawToPose2DConvertor = new EnuYawToPose2DConvertor();
            var pathKeyPacker = new PathKeyPacker();
            var pathNamePacker = new PathNamePacker();

            Add(pathDataLoader);
            Add(wgs84ToEnuConvertor);
            Add(enuYawToPose2DConvertor);
            Add(pathKeyPacker);
            Add(pathNamePacker);

            // The folder and the reference are given as braced setting names, not literal values.
            pathDataLoader.SetProperty("FolderLocation", "{path.loader.folder}");
            wgs84ToEnuConvertor.SetProperty("Wgs84Refer", "{path.loader.refer}");

            // The loader fans out four streams: points, yaw, key indices and name. Each is
            // consumed by a different stage further down.
            pathDataLoader.OutputWgs84Path.Connect(wgs84ToEnuConvertor.InputWgs84Array);
            pathDataLoader.OutputYawArray.Connect(enuYawToPose2DConvertor.InputYawArray);
            pathDataLoader.OutputKeyPointIndex.Connect(pathKeyPacker.InputKeyIndex);
            pathDataLoader.OutputPathName.Connect(pathNamePacker.InputPathName);
            // The pose converter needs both inputs: ENU positions from the converter and yaw taken
            // directly from the loader.
            wgs84ToEnuConvertor.OutputEnuArray.Connect(enuYawToPose2DConvertor.InputEnuArray);
            enuYawToPose2DConvertor.OutputPose2DArray.Connect(pathKeyPacker.InputPath);
            pathKeyPacker.OutputPathKey.Connect(pathNamePacker.InputPathKey);

            // These are the inner ports themselves, so writing to InputPathName feeds the loader
            // with no extra buffering in the group.
            InputPathName = pathDataLoader.InputFileName;
            InputRtkRefer = wgs84ToEnuConvertor.InputWgs84Refer;
            OutputTrackPath = pathNamePacker.OutputTrackPath;
        }
    }
}
