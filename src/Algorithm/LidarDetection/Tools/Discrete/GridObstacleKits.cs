/*
 * Orders obstacles by the distance from their centre to a pose, nearest first. Filtering keeps
 * only obstacles with strictly fewer raw points than count and a radius strictly below radius.
 */
using Norvilin.Robobase.Component.Algorithm.LidarDetection.DataType;
using Norvilin.Robobase.Geometry;
using System.Collections.Generic;
using System.Linq;

namespace Norvilin.Robobase.Component.Algorithm.LidarDetection.Tools.Discrete;

/// <summary>
/// 障碍物工具
/// </summary>
public static class GridObstacleKits
{
    public static GridObstacle[] SortByDistance(Pose2D curPose, IEnumerable<GridObstacle> obstacles)
    {
        return obstacles.OrderBy(o => o.Center.DistanceTo(curPose)).ToArray();
    }
    
    public static GridObstacle[] FilterByCountAndRadius(GridObstacle[] obstacles, int count, double radius)
    {
        return obstacles.Where(o => o.RawPoints.Length < count && o.Radius < radius).ToArray();
    }
}
