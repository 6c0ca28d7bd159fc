/*
 * Casts a sideways ray from a pose across obstacle polygons and returns the edge crossings in the
 * order they are met along the ray. Each edge, including the closing one, is tested with
 * LinearEquationKits, and each hit is tagged as entering or leaving from the sign of the cross
 * product of ray and edge. Per-obstacle lists are sorted and tie-broken, then the multi-obstacle
 * methods merge and re-sort them. Left distances are positive and ascending, right ones negative
 * and descending, so both lists run from the pose outward.
 */
using Norvilin.Robobase.Component.Algorithm.LidarDetection.DataType;
using Norvilin.Robobase.Component.Algorithm.LidarDetection.Tools.Analytical;
using Norvilin.Robobase.Geometry;
using System.Collections.Generic;

namespace Norvilin.Robobase.Component.Algorithm.LidarDetection.Tools.Analytical
{
    public static class ObstacleKits
    {
        public static IntersectPoint[] DetectLeftSideIntersect(Obstacle obstacle, Pose2D pose)
        {
            var vertexs = obstacle.Vertexs;
            // Fewer than three vertices, or none, yields null rather than an empty array; the
            // multi-obstacle methods skip it.
            if (vertexs == null || vertexs.Length < 3) return null;
            var intersectDatas = new List<IntersectPoint>();
            for (int i = 0; i < vertexs.Length; i++)
            {
                var v1 = vertexs[i];
                var v2 = vertexs[(i + 1) % vertexs.Length];
                double t = LinearEquationKits.LeftRayLineIntersection(v1, v2, pose, out Pose2D intersectData);
                // The out pose is set only on a real hit, so it, not t, decides whether a hit is
                // recorded.
                if (intersectData != null)
                {
                    double angle = pose.Direction + System.Math.PI / 2;
                    // sin(edge heading − ray heading) is the cross product of the two directions.
                    // With counter-clockwise vertices a negative value means entering: a ray
                    // heading π/2 through a bottom edge heading 0 gives −1, entering, and through
                    // the top edge heading π gives +1, leaving. Clockwise vertices flip the tags.
                    double cddis = System.Math.Sin(intersectData.Direction - angle);
                    intersectDatas.Add(new IntersectPoint
                    {
                        Pose = intersectData,
                        Distance = t,
                        IsIntoObstacle = cddis < 0
                    });
                }
            }
            if (intersectDatas.Count > 1)
            {
                intersectDatas.Sort((a, b) => a.Distance.CompareTo(b.Distance));
                for (int i = 1; i < intersectDatas.Count; i++)
                {
                    var current = intersectDatas[i];
                    var previous = intersectDatas[i - 1];
                    // Two hits at the same point come from a ray passing through a shared vertex.
                    // If the earlier hit is entering, it keeps first place and moves 0.0001
                    // closer; otherwise the later hit moves ahead, also 0.0001 closer. Because the
                    // nudge changes the distance itself, the order survives the unstable List.Sort
                    // in the merge methods.
                    if (System.Math.Abs(current.Pose.Position.X - previous.Pose.Position.X) < 1e-6 &&
                        System.Math.Abs(current.Pose.Position.Y - previous.Pose.Position.Y) < 1e-6)
                    {
                        if (!previous.IsIntoObstacle)
                        {
                            current.Distance -= 0.0001;
                            intersectDatas[i] = previous;
                            intersectDatas[i - 1] = current;
                        }
                        else
                        {
                            previous.Distance -= 0.0001;
                        }
                    }
                }
            }
            return intersectDatas.ToArray();
        }

        public static IntersectPoint[] DetectRightSideIntersect(Obstacle obstacle, Pose2D pose)
        {
            var vertexs = obstacle.Vertexs;
            if (vertexs == null || vertexs.Length < 3) return null;
            var intersectDatas = new List<IntersectPoint>();
            for (int i = 0; i < vertexs.Length; i++)
            {
                var v1 = vertexs[i];
                var v2 = vertexs[(i + 1) % vertexs.Length];
                double t = LinearEquationKits.RightRayLineIntersection(v1, v2, pose, out Pose2D intersectData);
                if (intersectData != null)
                {
                    double angle = pose.Direction + System.Math.PI / 2;
                    // angle is still the left direction, opposite to this ray, which flips the
                    // sign of the cross product; testing cddis > 0 therefore applies the same
                    // entering rule as the left side.
                    double cddis = System.Math.Sin(intersectData.Direction - angle);
                    intersectDatas.Add(new IntersectPoint
                    {
                        Pose = intersectData,
                        Distance = t,
                        IsIntoObstacle = cddis > 0
                    });
                }
            }
            if (intersectDatas.Count > 1)
            {
                // Descending order puts the hit nearest the pose first, because right distances
                // are negative: −0.5 comes before −2.
                intersectDatas.Sort((a, b) => b.Distance.CompareTo(a.Distance));
                for (int i = 1; i < intersectDatas.Count; i++)
                {
                    var current = intersectDatas[i];
                    var previous = intersectDatas[i - 1];
                    if (System.Math.Abs(current.Pose.Position.X - previous.Pose.Position.X) < 1e-6 &&
                        System.Math.Abs(current.Pose.Position.Y - previous.Pose.Position.Y) < 1e-6)
                    {
                        if (!previous.IsIntoObstacle)
                        {
                            // Adding 0.0001 moves a hit toward zero, which is earlier in this
                            // descending order, mirroring the subtraction on the left side.
                            current.Distance += 0.0001;
                            intersectDatas[i] = previous;
                            intersectDatas[i - 1] = current;
                        }
                        else
                        {
                            previous.Distance += 0.0001;
                        }
                    }
                }
            }
            return intersectDatas.ToArray();
        }

        public static IntersectPoint[] DetectLeftObstacles(Obstacle[] obstacles, Pose2D pose)
        {
            var allIntersectDatas = new List<IntersectPoint>();
            foreach (var obstacle in obstacles)
            {
                var intersectDatas = DetectLeftSideIntersect(obstacle, pose);
                if (intersectDatas != null && intersectDatas.Length != 0)
                {
                    allIntersectDatas.AddRange(intersectDatas);
                }
            }
            allIntersectDatas.Sort((a, b) => a.Distance.CompareTo(b.Distance));
            return allIntersectDatas.ToArray();
        }

        public static IntersectPoint[] DetectRightObstacles(Obstacle[] obstacles, Pose2D pose)
        {
            var allIntersectDatas = new List<IntersectPoint>();
            foreach (var obstacle in obstacles)
            {
                var intersectDatas = DetectRightSideIntersect(obstacle, pose);
                if (intersectDatas != null && intersectDatas.Length != 0)
                {
                    allIntersectDatas.AddRange(intersectDatas);
                }
            }
            allIntersectDatas.Sort((a, b) => b.Distance.CompareTo(a.Distance));
            return allIntersectDatas.ToArray();
        }
    }
}
