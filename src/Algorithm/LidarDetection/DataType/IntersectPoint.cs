/*
 * Records where a sideways ray crossed an obstacle edge, its signed distance along that ray, and
 * whether the crossing enters the obstacle.
 */
using System;
using Norvilin.Robobase.Geometry;

namespace Norvilin.Robobase.Component.Algorithm.LidarDetection.DataType
{
    [Serializable]
    public class IntersectPoint
    {
        public Pose2D Pose;
        public double Distance;
        public bool IsIntoObstacle;

        public override string ToString()
        {
            return $"IntersectPoint(Pose: {Pose}, Distance: {Distance:F2}, IsIntoObstacle: {IsIntoObstacle})";
        }
    }
}
