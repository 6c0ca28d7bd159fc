/*
 * Breaks a PathKeyPoints message into batches for downstream use. The key poses are picked out of
 * the path by their indices and sent as RecordKeyPose batches of at most SplitCount items. The
 * full path follows as RecordPath batches of the same size. A SplitCount of -1 sends each as a
 * single message instead, and all key-pose messages are written before any path message.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Algorithm.PathRecordAndLoad.DataType;

namespace Norvilin.Robobase.Component.Algorithm.PathRecordAndLoad
{
    [Serializable]
    public class PathKeySplitter : BaseComponent
    {
        public InputPort<Stamp<PathKeyPoints>> InputPathKey = new InputPort<Stamp<PathKeyPoints>>();
        public OutputPort<Stamp<RecordPath>> OutputRecordPath = new OutputPort<Stamp<RecordPath>>();
        public OutputPort<Stamp<RecordKeyPose>> OutputRecordKeyPose = new OutputPort<Stamp<RecordKeyPose>>();
        /// <summary>
        /// This default is replaced from the required SplitCount property on enable.
        /// </summary>
        private int _splitCount = 100;

        public PathKeySplitter()
        {
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Range,
                PropertyName = "SplitCount",
                PropertyType = typeof(int),
                Required = true
            });
        }

        protected override void OnEnable()
        {
            _splitCount = (int) GetProperty("SplitCount");
        }

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var pathKeyStamp = await InputPathKey.ReadAsync(token);
            var path = pathKeyStamp.Data.Path;
            var keyIndex = pathKeyStamp.Data.KeyIndex;

            // Every key index must be a valid position in path, otherwise the lookup throws.
            var keyPose = keyIndex.Select(i => path[i]).ToArray();

            var keyPoseLength = keyPose.Length;

            if (_splitCount == -1)
            {
                await OutputRecordKeyPose.WriteAsync(StampFactory.Make(new RecordKeyPose(keyPose)), token);
            }
            else
            {
                // Example: 250 key poses with SplitCount 100 give batches starting at 0, 100 and
                // 200, with sizes 100, 100 and 50. An empty array sends no batch here, whereas -1
                // mode still sends one empty message.
                for (var i = 0; i < keyPoseLength; i += _splitCount)
                {
                    var sendPath = new RecordKeyPose(keyPose.Skip(i).Take(_splitCount).ToArray());
                    await OutputRecordKeyPose.WriteAsync(StampFactory.Make(sendPath), token);
                }
            }

            var pathLength = path.Length;
            if (_splitCount == -1)
            {
                await OutputRecordPath.WriteAsync(StampFactory.Make(new RecordPath(path)), token);
            }
            else
            {
                for (var i = 0; i < pathLength; i += _splitCount)
                {
                    var sendPath = new RecordPath(path.Skip(i).Take(_splitCount).ToArray());
                    await OutputRecordPath.WriteAsync(StampFactory.Make(sendPath), token);
                }
            }
        }
    }
}
