/*
 * Pairs one pose with a key-point flag, with value equality over both.
 */
using System;
using Norvilin.Robobase.Geometry;

namespace Norvilin.Robobase.Component.Algorithm.PathRecordAndLoad.DataType {
    [Serializable]
    public class RecordPose {
        public Pose2D Pose;
        public bool IsKeyPoint;

        public RecordPose(Pose2D pose, bool isKeyPoint) {
            Pose = pose;
            IsKeyPoint = isKeyPoint;
        }

        public override string ToString() {
            return $"Pose: {Pose}, IsKeyPoint: {IsKeyPoint}";
        }
        
        /// <summary>
        /// The pose part is decided by Pose2D's own Equals.
        /// </summary>
        public override bool Equals(object obj) {
            return obj is RecordPose other && Pose.Equals(other.Pose) && IsKeyPoint == other.IsKeyPoint;
        }

        public override int GetHashCode() {
            // Combines the same two values that Equals compares, by XOR.
            return Pose.GetHashCode() ^ IsKeyPoint.GetHashCode();
        }
    }
}
