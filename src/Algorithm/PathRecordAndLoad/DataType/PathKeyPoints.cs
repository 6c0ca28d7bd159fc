/*
 * Holds a path of poses, the indices of its key points and a closed-path flag, with value equality
 * over all three.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Norvilin.Robobase.Geometry;

namespace Norvilin.Robobase.Component.Algorithm.PathRecordAndLoad.DataType {
    [Serializable]
    public class PathKeyPoints {
        public Pose2D[] Path;
        public int[] KeyIndex;
        public bool isClosePath;

        /// <summary>
        /// Copies both lists into new arrays, so later changes to the lists do not reach this
        /// object.
        /// </summary>
        public PathKeyPoints(List<Pose2D> path, List<int> index, bool isClosePath = false) {
            Path = path.ToArray();
            KeyIndex = index.ToArray();
            this.isClosePath = isClosePath;
        }

        /// <summary>
        /// Keeps the given arrays themselves, so changes made through them afterwards show up here.
        /// </summary>
        public PathKeyPoints(Pose2D[] path, int[] index, bool isClosePath = false) {
            Path = path;
            KeyIndex = index;
            this.isClosePath = isClosePath;
        }

        /// <summary>
        /// Leaves Path and KeyIndex null, while Equals and GetHashCode read both.
        /// </summary>
        public PathKeyPoints() {
        }

        public override string ToString() {
            return $"Path: {Path}, KeyIndex: {KeyIndex}, isClosePath: {isClosePath}";
        }
        
        public override bool Equals(object obj) {
            // Equality compares the poses, the index values and the flag.
            return obj is PathKeyPoints other && Path.SequenceEqual(other.Path) &&
                   KeyIndex.SequenceEqual(other.KeyIndex) && isClosePath == other.isClosePath;
        }

        public override int GetHashCode() {
            // Uses the arrays' lengths and the flag.
            return Path.Length.GetHashCode() ^ (KeyIndex.Length.GetHashCode() * 397) ^ isClosePath.GetHashCode();
        }
    }
}
