/*
 * Keeps only the obstacle cells of a grid map that lie within a corridor around a reference path.
 * The path is offset to the left and right, and each offset line is split into four overlapping
 * pieces. Each left/right pair of pieces becomes a convex hull. Cells above 0.99 that fall inside
 * any hull are copied into a fresh map with the same geometry.
 */
using System.Linq;
using Norvilin.Robobase.Component.Algorithm.GridMap.Ext;
using Norvilin.Robobase.Component.Algorithm.LidarDetection.Tools.Analytical;
using Norvilin.Robobase.Component.Ext;
using Norvilin.Robobase.Component.Tools.TrackTestModule;
using Norvilin.Robobase.Geometry;
using TestKit;

namespace Norvilin.Robobase.Component.Algorithm.GridMap.Tools
{
    /// <summary>
    /// 感兴趣区域提取
    /// </summary>
    public static class ROIExtract
    {
        /// <summary>
        /// 从栅格地图里根据路线把感兴趣区域提取出来
        /// </summary>
        /// <param name="gridMap"></param>
        /// <param name="referPath"></param>
        /// <param name="leftWidth"></param>
        /// <param name="rightWidth"></param>
        /// <returns></returns>
        public static GridMap2D ExtractObstacleInRoi(GridMap2D gridMap, Pose2D[] referPath, double leftWidth,
            double rightWidth)
        {
            // Logs an error and returns null for a null map, a path of fewer than two poses or a
            // negative width; zero widths pass.
            if (gridMap == null || referPath.Length < 2 || leftWidth < 0 || rightWidth < 0)
            {
                Logger.Error("提取ROI失败，输入条件不满足，请检查输入");
                return null;
            }

            //先沿着左右偏移 得到近端路径 和 远端路径
            var leftLine = referPath.Select(p => p.LateralMove(leftWidth)).ToArray();
            // rightWidth is passed negated, so the two lines lie on opposite sides of the path.
            var rightLine = referPath.Select(p => p.LateralMove(-rightWidth)).ToArray();

            //然后分段 并且形成重叠区域,
            var leftLineSplits = leftLine.SplitPathWithOverlap(4);
            var rightLineSplits = rightLine.SplitPathWithOverlap(4);
            var hulls = new System.Collections.Generic.List<Pose2D[]>();
            var ordered = new System.Collections.Generic.List<Pose2D>();
            // Four hulls instead of one let the covered area bend with the path. The loop reads
            // four pieces from each split.
            for (var i = 0; i < 4; i++)
            {
                // 每段路径对应的多点集生成一个凸包路径
                var hull =
                    ConvexHull.ComputeConvexHull((leftLineSplits[i].Concat(rightLineSplits[i])).ToArray(), 0.1);
                hulls.Add(hull);
                ordered.AddRange(hull);
            }


            // Hull vertices are turned into cells only to bound the scan. The box is then clipped
            // to the grid so that the indices stay within GridWidth and GridHeight.
            var bounding = ordered.Select(p => (GridCell)gridMap.WorldToGrid(p)).ToArray();

            var minX = bounding.Min(p => p.X);
            var maxX = bounding.Max(p => p.X);
            var minY = bounding.Min(p => p.Y);
            var maxY = bounding.Max(p => p.Y);
            minX = minX < 0 ? 0 : minX;
            minY = minY < 0 ? 0 : minY;
            maxX = maxX >= gridMap.GridWidth ? gridMap.GridWidth - 1 : maxX;
            maxY = maxY >= gridMap.GridHeight ? gridMap.GridHeight - 1 : maxY;

            var roi = new GridMap2D(gridMap.Width, gridMap.Height, gridMap.Resolution, gridMap.WorldOrigin);
            for (var i = minX; i <= maxX; i++)
            {
                for (var j = minY; j <= maxY; j++)
                {
                    //只考虑大于0.99看作障碍物的部分
                    if (gridMap[i, j] <= 0.99)
                    {
                        continue;
                    }

                    //边界外没必要做点划分
                    // 计算该点对应中心点的世界坐标
                    var worldPoint = gridMap.GridToWorld(new GridCell(i, j));
                    // 如果该点在任一凸多边形内，则保留该点的概率，否则置为 0
                    var inAnyHull = hulls.Any(hull => worldPoint.IsPointInConvexHull(hull));

                    if (inAnyHull)
                    {
                        roi[i, j] = gridMap[i, j];
                    }
                }
            }

            return roi;
        }
    }
}
