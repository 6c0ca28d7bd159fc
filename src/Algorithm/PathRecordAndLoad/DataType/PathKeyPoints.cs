using System;
using System.Collections.Generic;
using Norvilin.Robobase.Geometry;

namespace Norvilin.Robobase.Component.Algorithm.PathRecordAndLoad.DataType {
    /// <summary>
    /// A path together with the indices of its key points, and whether the path closes on itself.
    /// </summary>
    [Serializable]
    public class PathKeyPoints {
        public Pose2D[] Path;
        public int[] KeyIndex;
        public bool isClosePath;

        public PathKeyPoints(List<Pose2D> path, List<int> index, bool isClosePath = false) {
            // Copies the lists, so later changes to them do not affect this instance.
            Path = path.ToArray();
            KeyIndex = index.ToArray();
            this.isClosePath = isClosePath;
        }

        public PathKeyPoints(Pose2D[] path, int[] index, bool isClosePath = false) {
            // Keeps the given arrays by reference, so later changes to the caller's arrays are
            // visible here.
            Path = path;
            KeyIndex = index;
            this.isClosePath = isClosePath;
        }

        /// <summary>
        /// Leaves Path and KeyIndex null. Equals and GetHashCode dereference them.
        /// </summary>
        public PathKeyPoints() {
        }

        public override string ToString() {
            // Arrays print as their type name, not their contents.
            return $"Path: {Path}, KeyIndex: {KeyIndex}, isClosePath: {isClosePath}";
        }
        
        public override bool Equals(object obj) {
            // Equality compares only the two array lengths and the flag, never the poses or index
            // values.
            return obj is PathKeyPoints other && Path.Length == other.Path.Length &&
                   KeyIndex.Length == other.KeyIndex.Length && isClosePath == other.isClosePath;
        }

        public override int GetHashCode() {
            // Uses the arrays' reference hashes.
            return Path.GetHashCode() ^ KeyIndex.GetHashCode() ^ isClosePath.GetHashCode();
        }
    }
}
