/*
 * Draws shapes into a grid map by converting world poses to cells and setting every cell that a
 * Bresenham line or circle visits to 1.
 */
using Norvilin.Robobase.Component.Algorithm.GridMap.Ext;
using Norvilin.Robobase.Component.Algorithm.GridMap.Tools;
using Norvilin.Robobase.Component.Ext;
using Norvilin.Robobase.Geometry;
using System;

namespace Norvilin.Robobase.Component.Algorithm.LidarDetection.Tools.Discrete;

/// <summary>
/// 障碍物生成
/// </summary>
public static class GridObstacleGenerator
{
    public static void AddCircle(GridMap2D gridMap2D, Pose2D center, double radius)
    {
        var centerGrid = (GridCell)gridMap2D.WorldToGrid(center);
        // The radius becomes whole cells with Math.Round's default half-to-even rounding: 0.25 at
        // 0.1 resolution is 2.5 cells, which rounds to 2.
        var gridRadius = (int)Math.Round(radius / gridMap2D.Resolution);
        BresenhamSearch.GetCircle(centerGrid.X, centerGrid.Y, gridRadius).ForEach(p => { gridMap2D[p] = 1; });
    }

    public static void AddLine(GridMap2D gridMap2D, Pose2D startPose, Pose2D endPose)
    {
        var start = gridMap2D.WorldToGrid(startPose);
        var end = gridMap2D.WorldToGrid(endPose);
        BresenhamSearch.GetLine((GridCell)start, (GridCell)end).ForEach(p => { gridMap2D[p] = 1; });
    }

    public static void AddCross(GridMap2D gridMap2D, Pose2D center, double length)
    {
        // Four arms of the given length start at the centre: along the heading and at +90°, 180°
        // and −90° from it. The centre cell is set again after the arms are drawn.
        var angle = center.Direction;
        double[] angles = [angle, angle + Math.PI / 2, angle + Math.PI, angle - Math.PI / 2];
        foreach (var a in angles)
        {
            var xOffset = length * Math.Cos(a);
            var yOffset = length * Math.Sin(a);
            var endPos = new Pose2D(center.Position.X + xOffset, center.Position.Y + yOffset, 0);
            AddLine(gridMap2D, center, endPos);
        }

        var gridCenter = gridMap2D.WorldToGrid(center);
        gridMap2D[gridCenter] = 1;
    }

    public static void AddL(GridMap2D gridMap2D, Pose2D center, double length, bool isLeft)
    {
        // One arm runs along the heading and one sideways, with a lateral offset of +length when
        // isLeft and −length otherwise.
        var forwardCenter = center.MoveForward(length);
        var lateralCenter = center.LateralMove(isLeft ? length : -length);
        AddLine(gridMap2D, center, forwardCenter);
        AddLine(gridMap2D, center, lateralCenter);
        var gridCenter = gridMap2D.WorldToGrid(center);
        gridMap2D[gridCenter] = 1;
    }
}
