/*
 * Groups 2D points into clusters by chaining neighbours. Every point goes into a k-d tree keyed by
 * its position. Each point not yet visited seeds a breadth-first expansion, which pulls in every
 * point that RadialSearch returns within the tolerance of any point already in the cluster. A
 * shared visited set puts each point in at most one cluster, and clusters below the minimum size
 * are dropped.
 */
using KdTree;
using System;
using System.Collections.Generic;
using System.Linq;
using Norvilin.Robobase.Geometry;
using Norvilin.Robobase.Component.Ext;

namespace Norvilin.Robobase.Component.Algorithm.LidarDetection.Tools.Analytical
{
    public static class EuclideanCluster
    {
        public static List<List<Pose2D>> EuclideanCluster2D(Pose2D[] points, double clusterTolerance, int minClusterSize = 2)
        {
            // Null or empty input throws rather than returning an empty list.
            if (points == null || points.Length == 0)
            {
                throw new ArgumentException("输入点集不能为空");
            }

            // 创建KdTree用于加速近邻搜索
            var tree = new KdTree<float, Pose2D>(2, new KdTree.Math.FloatMath());
            foreach (var point in points)
            {
                tree.Add(point.Position.ToArray(), point);
            }

            // 存储聚类结果
            var clusters = new List<List<Pose2D>>();

            // 用于标记已访问的点
            var visited = new HashSet<Pose2D>();

            foreach (var point in points)
            {
                if (visited.Contains(point)) continue;

                var cluster = new List<Pose2D>();
                ExpandCluster(point, tree, cluster, visited, clusterTolerance);

                // Points of an undersized cluster stay visited, so they never seed or join another
                // cluster. With tolerance 0.6, points at x = 0, 0.5, 1.0 and 5.0 give one cluster
                // {0, 0.5, 1.0}, linked through 0.5, and a dropped singleton {5.0}.
                if (cluster.Count >= minClusterSize)
                {
                    clusters.Add(cluster);
                }
            }

            return clusters;
        }

        private static void ExpandCluster(Pose2D seedPoint, KdTree<float, Pose2D> tree, List<Pose2D> cluster, HashSet<Pose2D> visited, double clusterTolerance)
        {
            var queue = new Queue<Pose2D>();
            queue.Enqueue(seedPoint);
            visited.Add(seedPoint);

            while (queue.Count > 0)
            {
                var currentPoint = queue.Dequeue();
                cluster.Add(currentPoint);

                var neighbors = tree.RadialSearch(currentPoint.Position.ToArray(), (float)clusterTolerance);
                foreach (var neighbor in neighbors)
                {
                    var neighborPose = neighbor.Value;
                    if (!visited.Contains(neighborPose))
                    {
                        // Marking a point when it is enqueued, not when it is dequeued, keeps it
                        // from being queued twice when several neighbours find it.
                        visited.Add(neighborPose);
                        queue.Enqueue(neighborPose);
                    }
                }
            }
        }
    }
}
