/*
 * Saves up to FrameCount incoming frames as JSON files in a folder under the Norvilin data path
 * and emits each file path. Once the limit is reached, frames are still read but dropped.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Coordinate.DataType;
using Newtonsoft.Json;

namespace Norvilin.Robobase.Component.Driver.Lidar
{
    [Serializable]
    public class Ld19FrameSaver : BaseComponent
    {
        /// <summary>
        /// Number of files written so far. OnEnable does not reset it, so the FrameCount limit
        /// covers the component's whole lifetime.
        /// </summary>
        private int _saveCount;
        private int _frameCount = 1;
        private string _folder;
        public InputPort<Stamp<(PolarPoint[] points, double[] intensities)>> InputLd19Polars = new InputPort<Stamp<(PolarPoint[] points, double[] intensities)>>();

        public OutputPort<Stamp<string>> OutputFileName = new OutputPort<Stamp<string>>();

        public Ld19FrameSaver()
        {
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Properties,
                PropertyName = "FolderLocation",
                PropertyType = typeof(string),
                Required = true
            });
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Properties,
                PropertyName = "FrameCount",
                PropertyType = typeof(int),
                Required = true
            });
        }

        protected override void OnEnable()
        {
            var norvilinDataPath = Kits.GetNorvilinDataPath();
            // FolderLocation is relative to the data path returned by Kits.GetNorvilinDataPath.
            _folder = Path.Combine(norvilinDataPath, (string) GetProperty("FolderLocation"));

            _frameCount = (int) GetProperty("FrameCount");
            if (!Directory.Exists(_folder))
            {
                // The folder is created during enable, so ExecuteAsync can write into it without
                // checking.
                if (_folder != null) Directory.CreateDirectory(_folder);
            }
        }

        public override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            var pointsStamp = await InputLd19Polars.ReadAsync(cancellationToken);
            
            if (_saveCount < _frameCount)
            {
                // The timestamp is only to the second, so _saveCount in the name keeps files from
                // the same second apart.
                var fileName = Path.Combine(_folder, $"Ld19Frame_{DateTime.Now:yyyyMMddHHmmss}_{_saveCount}.json");
                // The tuple is written as Item1/Item2, which is the layout Ld19FrameLoader reads
                // back.
                var text = JsonConvert.SerializeObject(pointsStamp.Data);
                File.WriteAllText(fileName, text);
                await OutputFileName.WriteAsync(StampFactory.Make(fileName), cancellationToken);
                _saveCount++;
            }
        }
    }
}
