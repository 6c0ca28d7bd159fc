/*
 * Loads a saved path file, chosen by name, from a fixed data folder and publishes its parts.
 * OnEnable resolves the folder once from the data root and the FolderLocation property. Each
 * ExecuteAsync call consumes one file name and rejects names that resolve outside that folder or
 * that do not exist. It then deserializes the JSON into a Wgs84PathKey and writes positions, yaws,
 * key indices and finally the name on four outputs, in that order.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Algorithm.PathRecordAndLoad.DataType;
using Norvilin.Robobase.Component.Driver.Rtk.DataType;
using Newtonsoft.Json;

namespace Norvilin.Robobase.Component.Algorithm.PathRecordAndLoad
{
    [Serializable]
    public class PathDataLoader : BaseComponent
    {
        private string _folder;

        public InputPort<Stamp<string>> InputFileName = new InputPort<Stamp<string>>();

        public OutputPort<Stamp<Wgs84[]>> OutputWgs84Path = new OutputPort<Stamp<Wgs84[]>>();
        public OutputPort<Stamp<double[]>> OutputYawArray = new OutputPort<Stamp<double[]>>();
        public OutputPort<Stamp<int[]>> OutputKeyPointIndex = new OutputPort<Stamp<int[]>>();
        public OutputPort<Stamp<string>> OutputPathName = new OutputPort<Stamp<string>>();

        public PathDataLoader()
        {
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Range,
                PropertyName = "FolderLocation",
                PropertyType = typeof(string),
                Required = true
            });
        }

        protected override void OnEnable()
        {
            var norvilinData = Kits.GetNorvilinDataPath();
            // ExecuteAsync relies on _folder, which is set only here.
            _folder = Path.Combine(norvilinData, (string) GetProperty("FolderLocation"));
        }

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var fileName = await InputFileName.ReadAsync(token);
            TestKit.Logger.Info("收到读取路径名称：" + fileName.Data);

            // Path.Combine returns the second argument alone when it is rooted, so an absolute
            // name such as "/tmp/a.json" would ignore _folder; the check below catches that as
            // well as names containing "..".
            var fileLocation = Path.Combine(_folder, fileName.Data);
            if (!IsWithinFolder(_folder, fileLocation))
            {
                TestKit.Logger.Error("路径不在目录内：" + fileLocation);
                return;
            }

            if (!File.Exists(fileLocation))
            {
                TestKit.Logger.Error("未找到文件：" + fileLocation);
                return;
            }

            var pathKey = JsonConvert.DeserializeObject<Wgs84PathKey>(File.ReadAllText(fileLocation));
            // A file whose text deserializes to null, such as an empty file, is logged and
            // skipped, and nothing is written.
            if (pathKey == null)
            {
                TestKit.Logger.Error("无法解析文件内容：" + fileLocation);
                return;
            }

            var path = pathKey.Path;
            var yawArray = pathKey.Yaw;
            var keyPointIndex = pathKey.KeyIndex;

            await OutputWgs84Path.WriteAsync(StampFactory.Make(path), token);
            await OutputYawArray.WriteAsync(StampFactory.Make(yawArray), token);
            await OutputKeyPointIndex.WriteAsync(StampFactory.Make(keyPointIndex), token);
            await OutputPathName.WriteAsync(StampFactory.Make(fileName.Data), token);
        }

        private static bool IsWithinFolder(string folder, string fileLocation)
        {
            // Appending exactly one separator after trimming stops a sibling such as
            // "/data/paths2/a.json" from matching the root "/data/paths/". GetFullPath also
            // collapses "..", so "../x.json" resolves outside the folder and fails. The comparison
            // ignores case.
            var root = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder)
                           .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                       + Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(fileLocation);
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
    }
}
