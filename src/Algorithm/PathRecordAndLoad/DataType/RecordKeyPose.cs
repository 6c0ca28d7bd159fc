/*
 * Wraps an array of key poses; the constructor keeps the caller's array without copying it.
 */
using System;
using Norvilin.Robobase.Geometry;

namespace Norvilin.Robobase.Component.Algorithm.PathRecordAndLoad.DataType {
    [Serializable]
    public class RecordKeyPose {
        public Pose2D[] KeyPose;

        public RecordKeyPose(Pose2D[] keyPose) {
            KeyPose = keyPose;
        }
    }
}
