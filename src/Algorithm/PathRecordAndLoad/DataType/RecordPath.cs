/*
 * Wraps an array of path poses, storing the given array itself without a copy.
 */
using System;
using Norvilin.Robobase.Geometry;

namespace Norvilin.Robobase.Component.Algorithm.PathRecordAndLoad.DataType {
    [Serializable]
    public class RecordPath {
        public Pose2D[] Path;
        public RecordPath(Pose2D[] path) {
            Path = path;
        }
    }
}
