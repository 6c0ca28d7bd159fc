using System;
using System.Collections.Generic;
using System.Numerics;
using Norvilin.Robobase.Geometry;

namespace Norvilin.Robobase.Component.Coordinate.DataType;

/// <summary>
/// 极坐标系上点的创建工厂
///
/// 主要为Pose2D 提供创建极坐标系的方法
/// </summary>
public static class PolarFactory
{
    /// <summary>
    /// 创建极坐标系
    /// </summary>
    /// <param name="pose">表示二维空间的点</param>
    /// <returns>极坐标系上的等价的点</returns>
    public static PolarPoint MakePolarCoordinate(this Pose2D pose)
    {
        // The radius is the distance of the position from the origin. Theta is the bearing of the
        // position from the origin.
        return new PolarPoint(pose.Position.Length(), Math.Atan2(pose.Position.Y, pose.Position.X));
    }

    /// <summary>
    /// 创建以(0, 0)点为圆心的，指定半径的圆上，等角度分布的指定数量的点
    /// </summary>
    /// <param name="radius">圆的半径</param>
    /// <param name="count">在圆上创建点的数量</param>
    /// <returns> 圆上的点 </returns>
    public static PolarPoint[] CreateCirclePoints(double radius,
        int count)
    {
        var result = new List<PolarPoint>(count);
        // Example: count 4 gives spacing π/2 and angles 0, π/2, π, 3π/2. A count of zero leaves
        // the loop empty and returns no points.
        var space = 2 * Math.PI / count;
        for (var i = 0; i < count; i++)
        {
            var theta = i * space;
            result.Add(new PolarPoint(radius, theta));
        }

        return result.ToArray();
    }
}
