/*
 * Builds a convex hull of poses with a monotone chain over points sorted by Y then X, can thin the
 * hull, and tests whether a position lies inside a polygon. ComputeConvexHull builds a lower and
 * an upper chain and simplifies each one on its own with a recursive farthest-point split. It then
 * joins the chains with their shared end points kept once, and thins the closed loop by
 * projection. The two point-in-hull overloads run one edge-sign test over any vertex list, closing
 * it from the last vertex back to the first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Norvilin.Robobase.Component.Ext;
using Norvilin.Robobase.Geometry;

namespace Norvilin.Robobase.Component.Algorithm.LidarDetection.Tools.Analytical
{
    public static class ConvexHull
    {
        public static Pose2D[] ComputeConvexHull(Pose2D[] points, double prjectionTolerance, bool isNeedSimplify = true)
        {
            // Fewer than three points logs an error and returns null, not a hull.
            if (points.Length < 3)
            {
                TestKit.Logger.Error("凸包计算失败，点集数量小于3");
                return null;
            }

            // 按y升序、x升序排序
            var sortedPoints = points.OrderBy(p => p.Position.Y).ThenBy(p => p.Position.X).ToArray();
            var lowerHull = new List<Pose2D>();
            foreach (var point in sortedPoints)
            {
                // Pops the last point while CrossProduct of the last two points and the new one is
                // zero or negative, so one new point can remove several earlier ones.
                while (lowerHull.Count >= 2 && lowerHull[^2].CrossProduct(lowerHull[^1], point) <= 0)
                    lowerHull.RemoveAt(lowerHull.Count - 1);
                lowerHull.Add(point);
            }

            var upperHull = new List<Pose2D>();
            // Walking backwards makes this chain start at the highest point, where the lower chain
            // ends, and end at the lowest point, where the lower chain starts.
            for (int i = sortedPoints.Length - 1; i >= 0; i--)
            {
                var point = sortedPoints[i];
                while (upperHull.Count >= 2 && upperHull[^2].CrossProduct(upperHull[^1], point) <= 0)
                    upperHull.RemoveAt(upperHull.Count - 1);
                upperHull.Add(point);
            }

            if (isNeedSimplify)
            {
                upperHull = SimplifyConvexHull(upperHull, prjectionTolerance);
                lowerHull = SimplifyConvexHull(lowerHull, prjectionTolerance);
            }



            // SimplifyConvexHull keeps the ends of each chain, so both shared end points survive
            // it and are removed here from the upper chain.
            if (lowerHull.Count > 0 && upperHull.Count > 0)
            {
                if (lowerHull[^1].Equals(upperHull[0]))
                {
                    upperHull.RemoveAt(0);
                }
            }
            if (lowerHull.Count > 0 && upperHull.Count > 0)
            {
                if (lowerHull[0].Equals(upperHull[^1]))
                {
                    upperHull.RemoveAt(upperHull.Count - 1);
                }
            }

            lowerHull.AddRange(upperHull);
            if (isNeedSimplify)
            {
                lowerHull = SimplifyPointsByProjection(lowerHull, prjectionTolerance);
            }

            return lowerHull.ToArray();
        }

        /// <summary>
        /// Keeps the two ends. If no interior point is at least tolerance from their chord, only
        /// the ends remain; otherwise both halves are split again at the farthest point. Example: a
        /// middle point 0.05 off the chord with tolerance 0.1 collapses three points to two.
        /// </summary>
        public static  List<Pose2D> SimplifyConvexHull(List<Pose2D> hullPoints, double tolerance)
        {
            if (hullPoints.Count < 3)
                return hullPoints;

            var startPoint = hullPoints.First();
            var endPoint = hullPoints.Last();

            int maxIndex = -1;
            double maxDistance = 0;

            for (int i = 1; i < hullPoints.Count - 1; i++)
            {
                var distance = hullPoints[i].PerpendicularDistance(startPoint, endPoint);
                if (distance.Distance > maxDistance)
                {
                    maxDistance = distance.Distance;
                    maxIndex = i;
                }
            }

            if (maxDistance < tolerance)
                return new List<Pose2D> { startPoint, endPoint };
            var leftPart = SimplifyConvexHull(hullPoints.Take(maxIndex + 1).ToList(), tolerance);
            var rightPart = SimplifyConvexHull(hullPoints.Skip(maxIndex).ToList(), tolerance);
            // The split point ends the left half and starts the right half, so one copy is
            // dropped.
            leftPart.RemoveAt(leftPart.Count - 1);

            leftPart.AddRange(rightPart);
            return leftPart;
        }

        /// <summary>
        /// A vertex is dropped when PerpendicularDistance against its wrap-around neighbours
        /// reports IsInside and a distance under tolerance. The neighbours come from the input
        /// list, not the result, so two adjacent near-straight vertices can both go.
        /// </summary>
        public static List<Pose2D> SimplifyPointsByProjection(List<Pose2D> poses, double tolerance)
        {
            if (poses == null || poses.Count < 3)
            {
                return poses;
            }

            var result = new List<Pose2D>();
            for (int i = 0; i < poses.Count; i++)
            {
                var curPose = i == 0 ? poses[poses.Count - 1] : poses[(i - 1)];
                var verticalPose = poses[(i)];
                var forwardPose = i == poses.Count - 1 ? poses[0] : poses[(i + 1)];
                var result1 = verticalPose.PerpendicularDistance(curPose, forwardPose);
                if (!result1.IsInside || !(result1.Distance < tolerance))
                {
                    result.Add(verticalPose);
                }
            }

            return result;
        }

        /// <summary>
        /// 判断点是否在凸包内
        /// </summary>
        public static bool IsPointInConvexHull(this Pose2D pose, Pose2D[] convexHull, double tolerance = 1e-3)
        {
            // Every cross product of an edge with the vector to the point must share one sign, so
            // either winding works. Tolerance bounds edge length times distance, not distance
            // alone. Example: square (0,0),(1,0),(1,1),(0,1) and point (2,0.5): the first edge
            // gives 0.5 and the second gives −1, so the result is false.
            if (convexHull == null || convexHull.Length < 3)
                return false;

            bool? sign = null;
            int n = convexHull.Length;
            for (int i = 0; i < n; i++)
            {
                var p1 = convexHull[i].Position;
                var p2 = convexHull[(i + 1) % n].Position;
                var edge = p2 - p1;
                var toPoint = pose.Position - p1;
                // 计算叉积判断方向
                float cross = edge.X * toPoint.Y - edge.Y * toPoint.X;
                if (Math.Abs(cross) < tolerance) continue; // 点在边上
                if (!sign.HasValue)
                    sign = cross > 0;
                else if ((cross > 0) != sign.Value)
                    return false;
            }

            // Also reached when every edge was skipped, so such a point counts as inside.
            return true;
        }
        /// <summary>
        /// Same edge-sign test for a bare position and a list of poses.
        /// </summary>
        public static bool IsPointInConvexHull(Vector2 position, List<Pose2D> convexHull, double tolerance = 1e-3)
        {
            if (convexHull == null || convexHull.Count < 3)
                return false;

            bool? sign = null;
            int n = convexHull.Count;
            for (int i = 0; i < n; i++)
            {
                var p1 = convexHull[i].Position;
                var p2 = convexHull[(i + 1) % n].Position;
                var edge = p2 - p1;
                var toPoint = position - p1;
                // 计算叉积判断方向
                float cross = edge.X * toPoint.Y - edge.Y * toPoint.X;
                if (Math.Abs(cross) < tolerance) continue; // 点在边上
                if (!sign.HasValue)
                    sign = cross > 0;
                else if ((cross > 0) != sign.Value)
                    return false;
            }

            return true;
        }
    }
}
