/*
 * Builds a test Obstacle from pointCount poses drawn by Pose2D.GetRandomPose2D around the center
 * with the given distance, then wraps their convex hull.
 */
using Norvilin.Robobase.Geometry;
using Norvilin.Robobase.Component.Algorithm.LidarDetection.DataType;
using Norvilin.Robobase.Component.Algorithm.LidarDetection.Tools.Analytical;

namespace Norvilin.Robobase.Component.Algorithm.LidarDetection.Tools
{
    public static class ObstacleFactory
    {
        // 随机生成障碍物
        public static Obstacle Make(Pose2D center, double distance, int pointCount)
        {
            var points = new Pose2D[pointCount];
            for (int i = 0; i < pointCount; i++)
            {
                points[i] = Pose2D.GetRandomPose2D(center.Position, distance);
            }
            // The same distance is also passed as the second argument of ComputeConvexHull.
            return new Obstacle(ConvexHull.ComputeConvexHull(points,distance));
        }
    }
}
