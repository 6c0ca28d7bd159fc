/*
 * Generates random 2D point sets in which only Position is set on each Pose2D. Each method creates
 * its own Random and returns a new array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Norvilin.Robobase.Geometry;

namespace Norvilin.Robobase.Component.Algorithm.LidarDetection.Tools
{
    public static class Lidar2DUtils
    {
        // 随机生成多个位置不重合的点
        public static Pose2D[] GenerateRandomPointsWithMinDistance(int num, double minDistance)
        {
            Random random = new Random();
            var points = new List<Pose2D>();

            // Uses rejection sampling. A candidate in the square from -500 to 500 on each axis is
            // kept only if it is at least minDistance from every accepted point, and the loop
            // retries until num points are accepted.
            while (points.Count < num)
            {
                // 随机生成一个点
                float newX = Convert.ToSingle(random.NextDouble() * 1000 - 500); // 随机范围 -500 到 500
                float newY = Convert.ToSingle(random.NextDouble() * 1000 - 500); // 随机范围 -500 到 500
                var newPoint = new Pose2D{  Position = new System.Numerics.Vector2(newX,newY) };

                // 检查新点是否与已有点距离大于最小距离
                bool isValid = points.All(point =>  newPoint.DistanceTo(point) >= minDistance);

                if (isValid)
                {
                    points.Add(newPoint);
                }
            }
            return points.ToArray();
        }
        
        // 给定中心扰动点
        public static Pose2D[] GeneratePointsAroundCenter(Pose2D center, int num, double maxDistance)
        {
            Random random = new Random();
            List<Pose2D> points = new List<Pose2D>();
            
            while (points.Count < num)
            {
                // Offsets are drawn in a square of half-width maxDistance and then kept only
                // inside the circle of that radius, so the points spread over a disk. About pi/4,
                // roughly 79 percent, of draws are accepted.
                float offsetX = Convert.ToSingle(random.NextDouble() * 2 * maxDistance - maxDistance);
                float offsetY = Convert.ToSingle(random.NextDouble() * 2 * maxDistance - maxDistance);
                float newX = center.Position.X + offsetX;
                float newY = center.Position.Y + offsetY;
                var newPoint = new Pose2D{  Position = new System.Numerics.Vector2( newX, newY) };

                // Example: center (1, 1), maxDistance 2 and offsets (1.5, 1.5) give a distance of
                // about 2.12, so that point is dropped.
                if (center.DistanceTo(newPoint) <= maxDistance)
                {
                    points.Add(newPoint);
                }
            }

            return points.ToArray();
        }

        // 随机生成一定范围内的点，配合生成指定的障碍物
        public static Pose2D[] GenerateRandomPointInRange(double minX, double maxX, double minY, double maxY, int numPoints=100)
        {
            Random random = new Random();
            List<Pose2D> points = new List<Pose2D>();

            for (int i = 0; i < numPoints; i++)
            {
                // 随机生成一定范围内的 x 和 y 坐标
                float x = Convert.ToSingle(random.NextDouble() * (maxX - minX) + minX);
                // Scales NextDouble into the half-open range from min to max: with minX 0 and maxX
                // 10, a draw of 0.25 gives x 2.5. The method returns exactly numPoints points with
                // no spacing rule.
                float y = Convert.ToSingle(random.NextDouble() * (maxY - minY)+ minY);
                var point = new Pose2D{  Position = new System.Numerics.Vector2(x,y) };
                points.Add(point);
            }

            return points.ToArray();
        }
    }
}
