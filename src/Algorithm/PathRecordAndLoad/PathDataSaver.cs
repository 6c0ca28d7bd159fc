/*
 * Saves a recorded path as JSON under a fixed data folder, optionally under a name supplied
 * beforehand. Each ExecuteAsync call waits until either a name arrives or all three of path, yaw
 * and key-index data are ready, and it handles only that one event. A pending name and pending
 * data are therefore dealt with over successive calls. A received name is kept in _specifyName,
 * applies to the next save only and is then cleared; without one, the file gets a timestamp name.
 * The full location written is published on OutputPathLocation.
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
    public class PathDataSaver : BaseComponent
    {
        private string _folder;
        /// <summary>
        /// Name for the next save only; null or empty means a timestamp name is used.
        /// </summary>
        private string _specifyName;

        public InputPort<Stamp<Wgs84[]>> InputWgs84Path = new InputPort<Stamp<Wgs84[]>>();
        public InputPort<Stamp<double[]>> InputYawArray = new InputPort<Stamp<double[]>>();
        public InputPort<Stamp<int[]>> InputKeyIndex = new InputPort<Stamp<int[]>>();
        public InputPort<Stamp<string>> InputPathName = new InputPort<Stamp<string>>();

        //当前保存的文件
        public OutputPort<Stamp<string>> OutputPathLocation = new OutputPort<Stamp<string>>();

        public PathDataSaver()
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
            _folder = Path.Combine(norvilinData, (string) GetProperty("FolderLocation"));
        }

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var taskPath = InputWgs84Path.WaitToReadAsync(token);
            var taskYaw = InputYawArray.WaitToReadAsync(token);
            var taskKeyIndex = InputKeyIndex.WaitToReadAsync(token);
            var recNameTask = InputPathName.WaitToReadAsync(token);
            // Joining the three data ports into one task means a save starts only once path, yaw
            // and key index all hold an item, so a partial set never triggers it.
            var dataTask = Task.WhenAll(taskPath, taskYaw, taskKeyIndex);

            Task completeTask = await Task.WhenAny(dataTask, recNameTask);

            if (completeTask == recNameTask)
            {
                var pathName = await InputPathName.ReadAsync(token);
                // An empty name skips the folder check and is stored as is, which later falls back
                // to the timestamp name. A name that resolves outside the folder also clears any
                // earlier name.
                if (!string.IsNullOrEmpty(pathName.Data) &&
                    !IsWithinFolder(_folder, Path.Combine(_folder, pathName.Data)))
                {
                    TestKit.Logger.Error("路径不在目录内：" + pathName.Data);
                    _specifyName = null;
                }
                else
                {
                    _specifyName = pathName.Data;
                }
            }

            if (completeTask == dataTask)
            {
                var path = await InputWgs84Path.ReadAsync(token);
                var yaw = await InputYawArray.ReadAsync(token);
                var keyIndex = await InputKeyIndex.ReadAsync(token);

                var pathKey = new Wgs84PathKey(path.Data, yaw.Data, keyIndex.Data);
                var jsonString = JsonConvert.SerializeObject(pathKey);

                // The name has fourteen digits running from year down to second, so two saves in
                // the same second get the same name, and the later write replaces the earlier
                // file.
                var uniqueName = DateTime.Now.ToString("yyyyMMddHHmmss");
                var fileName = "Path_" + uniqueName + ".json";

                if (!string.IsNullOrEmpty(_specifyName))
                {
                    fileName = _specifyName;
                }

                var pathLocation = Path.Combine
                (
                    _folder,
                    fileName
                );

                // A supplied name may contain subfolders, such as "runs/a.json", so the parent
                // directory is created when it is missing.
                var directory = Path.GetDirectoryName(pathLocation);
                if (!Directory.Exists(directory) && directory != null)
                {
                    Directory.CreateDirectory(directory);
                }

                File.WriteAllText(pathLocation, jsonString);
                await OutputPathLocation.WriteAsync(StampFactory.Make(pathLocation), token);

                // Clearing here makes a supplied name apply to exactly one save.
                _specifyName = null;
            }
        }

        private static bool IsWithinFolder(string folder, string fileLocation)
        {
            var root = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder)
                           .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                       + Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(fileLocation);
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
    }
}
