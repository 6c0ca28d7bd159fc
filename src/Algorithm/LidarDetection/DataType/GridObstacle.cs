/*
 * Describes an obstacle as a center pose with a radius and an optional set of raw points;
 * GridObstacleKit fills those points by calling Pose2D.GetRandomPose2D with the center's position
 * and the radius.
 */
using System;
using System.Linq;
using Norvilin.Robobase.Geometry;

namespace Norvilin.Robobase.Component.Algorithm.LidarDetection.DataType
{
    public class GridObstacle
    {
        public Pose2D Center;
        public double Radius;
        public Pose2D[] RawPoints;

        public GridObstacle()
        {
        }

        public GridObstacle(Pose2D center, double radius, Pose2D[] rawPoints = null)
        {
            Center = center;
            Radius = radius;
            RawPoints = rawPoints;
        }
    }

    public static class GridObstacleKit
    {
        public static GridObstacle CreateGridObstacle(Pose2D center, double radius, int rawPointNum)
        {
            // Each of the rawPointNum samples is drawn separately; zero gives an empty array, and
            // a negative count makes Enumerable.Range throw.
            var randomPoints = Enumerable.Range(0, rawPointNum).Select(_ => Pose2D.GetRandomPose2D(center.Position, radius)).ToArray();
            return new GridObstacle(center, radius, randomPoints);
        }
    }
}
