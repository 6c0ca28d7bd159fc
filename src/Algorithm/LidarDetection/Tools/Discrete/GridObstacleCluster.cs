/*
 * Groups grid cells whose value exceeds 0.99 into eight-connected clusters. Each large enough
 * cluster becomes an obstacle with world points, a mean centre and a bounding radius.
 * ExtractObstacles scans the map and shares one visited array with every BfsCluster call, so no
 * cell joins two clusters. It hands each kept cluster to ComputeClusterObstacle.
 */
using Norvilin.Robobase.Component.Algorithm.GridMap.Ext;
using Norvilin.Robobase.Component.Algorithm.LidarDetection.DataType;
using Norvilin.Robobase.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Norvilin.Robobase.Component.Algorithm.LidarDetection.Tools.Discrete;

/// <summary>
/// 障碍物聚类
/// </summary>
public static class GridObstacleCluster
{
    public static GridObstacle[] ExtractObstacles(GridMap2D gridMap, int minPointNum = 3)
    {
        var gridWidth = gridMap.GridWidth;
        var visited = new bool[gridWidth, gridMap.GridHeight];
        var obstacles = new List<GridObstacle>();
        for (var x = 0; x < gridMap.GridWidth; x++)
        for (var y = 0; y < gridMap.GridHeight; y++)
        {
            var value = gridMap[x, y];
            if (value > 0.99 && !visited[x, y]) // 找到未访问的疑似障碍物点
            {
                var clusterPoints = BfsCluster(gridMap, visited, x, y, gridMap);
                // The test is strictly greater: with the default of 3, a three-cell cluster is
                // dropped and a four-cell one is kept.
                if (clusterPoints.Count > minPointNum)
                {
                    var obstacle = ComputeClusterObstacle(clusterPoints, gridMap);
                    obstacles.Add(obstacle);
                }
            }
        }

        return obstacles.ToArray();
    }

    /// <summary>
    /// Breadth-first flood fill from the seed cell; ExtractObstacles passes the same map as both
    /// obstacleMask and gridMap.
    /// </summary>
    public static List<GridCell> BfsCluster(GridMap2D obstacleMask, bool[,] visited, int startX, int startY, GridMap2D gridMap)
    {
        var clusterPoints = new List<GridCell>(); //存储一个簇（一个障碍物）的所有点
        var queue = new Queue<GridCell>();

        queue.Enqueue(new GridCell(startX, startY));
        // Cells are marked visited when queued, not when dequeued, so no cell enters the queue
        // twice.
        visited[startX, startY] = true;
        // 八邻域
        int[] dx = { 1, -1, 0, 0, 1, 1, -1, -1 };
        int[] dy = { 0, 0, 1, -1, 1, -1, 1, -1 };
        while (queue.Count > 0)
        {
            var currentCell = queue.Dequeue();
            clusterPoints.Add(currentCell);
            for (var i = 0; i < dx.Length; i++)
            {
                var newCell = new GridCell(currentCell.X + dx[i], currentCell.Y + dy[i]);
                // NaN cells and cells at or below 0.99 stop the fill. The NaN test runs first, so
                // visited is indexed only for cells whose map value is a number.
                if (double.IsNaN(gridMap[newCell]) || !(obstacleMask[newCell] > 0.99) || visited[newCell.X, newCell.Y])
                    continue;
                visited[newCell.X, newCell.Y] = true;
                queue.Enqueue(newCell);
            }
        }

        return clusterPoints;
    }

    private static GridObstacle ComputeClusterObstacle(List<GridCell> clusterPoints, GridMap2D gridMap)
    {
        var worldPoses = new List<Pose2D>();
        foreach (var point in clusterPoints)
        {
            var pt = gridMap.GridToWorld(point);
            worldPoses.Add(pt);
        }

        // The centre is the plain mean of the world points, and the radius is the largest distance
        // from it. Example: points (0,0) and (0.1,0) give centre (0.05,0) and radius 0.05.
        var centerX = worldPoses.Average(p => p.Position.X);
        var centerY = worldPoses.Average(p => p.Position.Y);
        var radius = 0.0;
        foreach (var point in worldPoses)
        {
            var distance = Math.Sqrt(Math.Pow(point.Position.X - centerX, 2) + Math.Pow(point.Position.Y - centerY, 2));
            if (distance > radius)
            {
                radius = distance;
            }
        }

        return new GridObstacle
        {
            Center = new Pose2D(centerX, centerY, 0),
            Radius = radius,
            RawPoints = worldPoses.ToArray(),
        };
    }
}
