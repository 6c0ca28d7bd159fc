/*
 * Splits a PathKeyPoints message back into its pose path and key indices, the reverse of
 * PathKeyPacker. Each call consumes one message and writes the path first and then the indices, so
 * a consumer reading both outputs gets them in that order. Nothing is validated or changed on the
 * way.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Algorithm.PathRecordAndLoad.DataType;
using Norvilin.Robobase.Geometry;

namespace Norvilin.Robobase.Component.Algorithm.PathRecordAndLoad
{
    [Serializable]
    public class PathKeyResolver : BaseComponent
    {
        public InputPort<Stamp<PathKeyPoints>> InputPathKey = new InputPort<Stamp<PathKeyPoints>>();
        public OutputPort<Stamp<Pose2D[]>> OutputPath = new OutputPort<Stamp<Pose2D[]>>();
        public OutputPort<Stamp<int[]>> OutputKeyIndex = new OutputPort<Stamp<int[]>>();

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var pathKeyStamp = await InputPathKey.ReadAsync(token);

            var path = pathKeyStamp.Data.Path;
            await OutputPath.WriteAsync(StampFactory.Make(path), token);
            await OutputKeyIndex.WriteAsync(StampFactory.Make(pathKeyStamp.Data.KeyIndex), token);
        }
    }
}
