/*
 * Joins a pose path and its key-point indices into one PathKeyPoints message. Each ExecuteAsync
 * call waits until both ports hold an item, then takes one from each, so inputs are paired
 * strictly in arrival order. The result is built with the flag set to true and written to
 * OutputPathKey.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Algorithm.PathRecordAndLoad.DataType;
using Norvilin.Robobase.Geometry;

namespace Norvilin.Robobase.Component.Algorithm.PathRecordAndLoad
{
    [Serializable]
    public class PathKeyPacker : BaseComponent
    {
        public InputPort<Stamp<Pose2D[]>> InputPath = new InputPort<Stamp<Pose2D[]>>();
        public InputPort<Stamp<int[]>> InputKeyIndex = new InputPort<Stamp<int[]>>();
        public OutputPort<Stamp<PathKeyPoints>> OutputPathKey = new OutputPort<Stamp<PathKeyPoints>>();

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var taskPath = InputPath.WaitToReadAsync(token);

            var taskIndex = InputKeyIndex.WaitToReadAsync(token);

            await Task.WhenAll(taskPath, taskIndex);

            var path = await InputPath.ReadAsync(token);
            var keyIndex = await InputKeyIndex.ReadAsync(token);

            var pathKeyPoints = new PathKeyPoints(path.Data, keyIndex.Data, true);
            
            await OutputPathKey.WriteAsync(StampFactory.Make(pathKeyPoints), token);
        }
    }
}
