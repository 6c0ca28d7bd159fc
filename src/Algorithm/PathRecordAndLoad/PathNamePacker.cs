/*
 * Attaches a name to a path with key points by building a TrackPath. Each call waits until both
 * the path-key and name ports hold an item, then takes the path key first and the name second. It
 * writes one TrackPath built from them. Inputs are paired purely by arrival order, with no check
 * that they belong together.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Algorithm.PathRecordAndLoad.DataType;

namespace Norvilin.Robobase.Component.Algorithm.PathRecordAndLoad
{
    [Serializable]
    public class PathNamePacker : BaseComponent
    {
        public InputPort<Stamp<PathKeyPoints>> InputPathKey = new InputPort<Stamp<PathKeyPoints>>();
        public InputPort<Stamp<string>> InputPathName = new InputPort<Stamp<string>>();

        public OutputPort<Stamp<TrackPath>> OutputTrackPath = new OutputPort<Stamp<TrackPath>>();

        public override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            var pathKeyTask = InputPathKey.WaitToReadAsync(cancellationToken);
            var pathNameTask = InputPathName.WaitToReadAsync(cancellationToken);
            await Task.WhenAll(pathKeyTask, pathNameTask);

            var pathKey = await InputPathKey.ReadAsync(cancellationToken);

            var trackPath = new TrackPath
            (
                (await InputPathName.ReadAsync(cancellationToken))
                .Data, pathKey.Data
            );

            await OutputTrackPath.WriteAsync(StampFactory.Make(trackPath), cancellationToken);
        }
    }
}
