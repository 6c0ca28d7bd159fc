/*
 * Builds a separate map in which every cell within the radius of any cell above threshold is set
 * to 1. Only the new map is written.
 */
using Norvilin.Robobase.Geometry;
using System;
using System.Collections.Generic;

namespace Norvilin.Robobase.Component.Algorithm.LidarDetection.Tools.Discrete;

public static class ObstacleInflation
{
    public static GridMap2D InflationRadius(GridMap2D gridMap, double threshold, double radius)
    {
        var dilationMap = new GridMap2D(gridMap.Width, gridMap.Height, gridMap.Resolution, gridMap.WorldOrigin);
        var dilationRadius = radius / gridMap.Resolution; // 膨胀半径
        var obstaclePoints = new List<GridCell>();
        gridMap.Each((cell, value) =>
                     {
                         if (value <= threshold) return;
                         obstaclePoints.Add(cell);
                     });

        foreach (var point in obstaclePoints)
        {
            // Each obstacle gets a square window of truncated radius, clipped to the grid, then
            // limited to cells whose squared distance is at most ceil(r²). Example: 0.25 at 0.1
            // resolution gives r = 2.5, a window of ±2 and a limit of 7. So offset (2,1), at 5, is
            // set and (2,2), at 8, is not.
            int radiusSquared = (int)Math.Ceiling(dilationRadius * dilationRadius);
            for (int dx = Math.Max(point.X - (int)dilationRadius, 0); dx < Math.Min(point.X + (int)dilationRadius + 1, gridMap.GridWidth); dx++)
            {
                for (int dy = Math.Max(point.Y - (int)dilationRadius, 0); dy < Math.Min(point.Y + (int)dilationRadius + 1, gridMap.GridHeight); dy++)
                {
                    int distSquared = (dx - point.X) * (dx - point.X) + (dy - point.Y) * (dy - point.Y);
                    if (distSquared > radiusSquared) continue;
                    dilationMap[dx, dy] = 1.0; // 膨胀地图设为障碍物1
                }
            }
        }

        return dilationMap;
    }
}
