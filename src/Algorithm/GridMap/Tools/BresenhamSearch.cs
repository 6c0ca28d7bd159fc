/*
 * Rasterises shapes into grid cells using integer arithmetic only. GetLine walks Bresenham's line
 * between two cells. GetCircle uses the midpoint circle method and mirrors each computed point
 * into all eight octants.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Norvilin.Robobase.Geometry;

namespace Norvilin.Robobase.Component.Algorithm.GridMap.Tools
{
    /// <summary>
    /// 用bresenham实现的搜索表
    /// </summary>
    public static class BresenhamSearch
    {
        /// <summary>
        /// Both endpoints are included, and the list holds max(dx, dy) + 1 cells; an equal start
        /// and end yields one cell. Example (0,0) to (3,1): dx 3, dy 1, err 2, giving (0,0), (1,0),
        /// (2,1), (3,1).
        /// </summary>
        public static List<GridCell> GetLine(GridCell start, GridCell end)
        {
            var ret = new List<GridCell>();

            var x1 = start.X;
            var y1 = start.Y;
            var x2 = end.X;
            var y2 = end.Y;

            var dx = Math.Abs(x2 - x1);
            var dy = Math.Abs(y2 - y1);
            var sx = x1 < x2 ? 1 : -1;
            var sy = y1 < y2 ? 1 : -1;; 
            var err = dx - dy;

            while (true)
            {
                ret.Add(new GridCell(x1,y1));

                if (x1 == x2 && y1 == y2)
                {
                    break;
                }

                var e2 = 2 * err;
                // Here 2 * err equals e2 because err has not changed yet. e2 keeps the value from
                // before the x step for the y test, so both axes can advance in one pass, which
                // gives a diagonal step.
                if (2 * err > -dy)
                {
                    err -= dy;
                    x1 += sx;
                }

                if (e2 < dx)
                {
                    err += dx;
                    y1 += sy;
                }
            }

            return ret;
        }
        
        /// <summary>
        /// 计算以 (cx, cy) 为圆心，半径为 r 的圆上的所有点坐标。
        /// </summary>
        public static List<GridCell> GetCircle(int cx, int cy, int r)
        {
            var points = new List<GridCell>();
            var x = 0;
            var y = r;
            var d = 1 - r;
            while (x <= y)
            {
                // 对称点（8 个方向）
                points.Add(new GridCell(cx + x, cy + y));
                points.Add(new GridCell(cx - x, cy + y));
                points.Add(new GridCell(cx + x, cy - y));
                points.Add(new GridCell(cx - x, cy - y));
                points.Add(new GridCell(cx + y, cy + x));
                points.Add(new GridCell(cx - y, cy + x));
                points.Add(new GridCell(cx + y, cy - x));
                points.Add(new GridCell(cx - y, cy - x));

                if (d < 0)
                {
                    // 保持 y 不变，移动 x
                    d += 2 * x + 3;
                }
                else
                {
                    // y 减 1
                    d += 2 * (x - y) + 5;
                    y--;
                }
                x++;
            }

            // Distinct drops the repeats that mirroring creates where x is 0 or x equals y. For r
            // = 1 the eight adds reduce to the four axis neighbours, and a negative r returns an
            // empty list.
            return points.Distinct().ToList();
        }
    }
}
