/*
 * Holds a robot pose together with the obstacle points recorded against it, and prints both for
 * logging, substituting placeholder text when either is null.
 */
using System;
using System.Linq;
using Norvilin.Robobase.Geometry;

namespace Norvilin.Robobase.Component.Algorithm.LidarDetection.DataType
{
    [Serializable]
    public class Collision
    {
        public Pose2D CurPose { get; set; }

        public Pose2D[] ObstaclePoints { get; set; }

        public override string ToString()
        {
            string curPoseString = CurPose != null ? CurPose.ToString() : "No Current Pose";
            // A null array prints the placeholder, while an empty array prints empty brackets.
            string obstaclePointsString = ObstaclePoints != null
                ? string.Join(", ", ObstaclePoints.Select(p => p.ToString()))
                : "No Obstacle Points";

            return $"Current Pose: {curPoseString}, Obstacle Points: [{obstaclePointsString}]";
        }
    }
}
