/*
 * Reads a JSON file named on InputFileName, deserializes it into the points/intensities tuple and
 * emits that tuple. This reads the format that Ld19FrameSaver writes.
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
    public class Ld19FrameLoader : BaseComponent
    {
        public InputPort<Stamp<string>> InputFileName = new InputPort<Stamp<string>>();

        public OutputPort<Stamp<(PolarPoint[] points, double[] intensities)>> OutputLd19Polars =
            new OutputPort<Stamp<(PolarPoint[] points, double[] intensities)>>();

        public override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            var fileName = await InputFileName.ReadAsync(cancellationToken);
            // The file is read synchronously; a missing or unreadable file makes ExecuteAsync
            // throw.
            var content = File.ReadAllText(fileName.Data);
            // Newtonsoft.Json stores value tuples under Item1/Item2, so the file must use those
            // names; the tuple element names are not in the JSON.
            var points = JsonConvert.DeserializeObject<(PolarPoint[] points, double[] intensities)>(content);

            await OutputLd19Polars.WriteAsync(StampFactory.Make(points), cancellationToken);
        }
    }
}
