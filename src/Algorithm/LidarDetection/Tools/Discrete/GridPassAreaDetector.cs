/*
 * Finds free lateral gaps across a reference path on an obstacle grid and picks one gap per pose,
 * shrunk by a safety margin. UpdateObstacles stores the map that DetectPassAreaArray reads. Until
 * it is called, each pose yields one area spanning the full configured width. DetectReferPathAreas
 * runs detection for every path pose and chooses each area relative to the centre of the area
 * chosen before it.
 */
using Norvilin.Robobase.Component.Algorithm.GridMap.Ext;
using Norvilin.Robobase.Component.Algorithm.GridMap.Tools;
using Norvilin.Robobase.Component.Algorithm.LidarDetection.DataType;
using Norvilin.Robobase.Component.Ext;
using Norvilin.Robobase.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Norvilin.Robobase.Component.Algorithm.LidarDetection.Tools.Discrete;

/// <summary>
/// 通行区域检测
/// </summary>
public class GridPassAreaDetector
{
    /// <summary>
    /// These are world lengths: the reach to each side of the path pose, the narrowest accepted
    /// gap, and the margin taken off each side of a chosen gap.
    /// </summary>
    private double _maxLeftWidth;
    private double _maxRightWidth;
    private double _minPassWidth;
    private double _safeMargin;
    private GridMap2D _obstacleMap;

    public GridPassAreaDetector(double maxLeftWidth, double maxRightWidth, double minPassWidth, double safeMargin)
    {
        _maxLeftWidth = maxLeftWidth;
        _maxRightWidth = maxRightWidth;
        _minPassWidth = minPassWidth;
        _safeMargin = safeMargin;
    }

    public void UpdateObstacles(GridMap2D obstacleMap) => _obstacleMap = obstacleMap;

    public PassArea[] DetectReferPathAreas(Pose2D[] referPath)
    {
        // An empty path returns null, and so does a pose with no gap at all. A pose whose gaps are
        // all rejected by SelectLeftPassArea is skipped, so the result can be shorter than the
        // path.
        if (referPath.Length == 0) return null;
        var paList = new List<PassArea>();
        var curPose = referPath[0];
        for (var i = 0; i < referPath.Length; i++)
        {
            var pose = referPath[i];
            var paArray = DetectPassAreaArray(pose);
            if (paArray.Length == 0)
            {
                TestKit.Logger.Trace("No pass area found");
                DetectPassAreaArray(pose);
                return null;
            }

            var area = SelectLeftPassArea(paArray, curPose);
            if (area != null)
            {
                paList.Add(area);
                // Later selections are judged against this area's centre instead of against the
                // path pose.
                curPose = area.Center;
            }
        }

        return paList.ToArray();
    }

    public PassArea[] DetectPassAreaArray(Pose2D pose)
    {
        var lp = pose.LateralMove(_maxLeftWidth);
        var rp = pose.LateralMove(-_maxRightWidth);
        if (_obstacleMap == null)
        {
            return
            [
                new PassArea
                {
                    LeftBoundary = lp,
                    RightBoundary = rp,
                    Width = _maxLeftWidth + _maxRightWidth
                }
            ];
        }

        var lcp = (GridCell)_obstacleMap.WorldToGrid(lp);
        var rcp = (GridCell)_obstacleMap.WorldToGrid(rp);
        // Cells are sampled from the left end to the right end. NaN cells are removed, so a free
        // run can span them.
        var linePoints = BresenhamSearch.GetLine(lcp, rcp);
        linePoints = linePoints.Where(p => !double.IsNaN(_obstacleMap[p])).ToList();
        var minGridPass = _minPassWidth / _obstacleMap.Resolution;
        //寻找符合条件的通行区域
        var paList = new List<PassArea>();
        var start = 0;
        var lsp = lcp;
        // While isStart holds, the loop looks for the first free cell (below 0.5). After that,
        // start counts the free cells following it until a cell above 0.5 closes the run. A value
        // of exactly 0.5 cannot open a run but does continue one.
        var isStart = true;
        foreach (var grid in linePoints)
        {
            var value = _obstacleMap[grid];
            if (isStart)
            {
                if (value < 0.5)
                {
                    isStart = false;
                    start = 0;
                    lsp = grid;
                }
            }
            else
            {
                if (value > 0.5) //障碍物停止
                {
                    // Because start is an integer, a 0.5 minimum width at 0.1 resolution (5 cells)
                    // needs start ≥ 5. The width is start × resolution, and the right boundary is
                    // the blocking cell itself.
                    if (start > minGridPass - 1) // 达到最小通行宽度
                    {
                        var lbp = _obstacleMap.GridToWorld(lsp);
                        var rbp = _obstacleMap.GridToWorld(grid);
                        lbp.Direction = pose.Direction;
                        rbp.Direction = pose.Direction;
                        paList.Add(new PassArea
                        {
                            LeftBoundary = lbp, RightBoundary = rbp, Width = start * _obstacleMap.Resolution
                        });
                    }

                    isStart = true;
                }
                else
                {
                    start++;
                }
            }
        }

        // 到达边界时检查最小通行宽度
        if (!isStart && start > minGridPass - 1)
        {
            var lbp = _obstacleMap.GridToWorld(lsp);
            var rbp = _obstacleMap.GridToWorld(linePoints[^1]);
            lbp.Direction = pose.Direction;
            rbp.Direction = pose.Direction;
            paList.Add(new PassArea
            {
                LeftBoundary = lbp, RightBoundary = rbp, Width = start * _obstacleMap.Resolution
            });
        }

        return paList.ToArray();
    }

    /// <summary>
    /// Picks the first area whose left boundary is left of the pose and whose right boundary is
    /// right of it. Failing that, it takes the area whose centre lies left of the pose and whose
    /// right boundary is nearest. The result takes the pose's heading and loses safeMargin on each
    /// side, so a width of 1.0 with a 0.2 margin gives 0.6.
    /// </summary>
    public PassArea SelectLeftPassArea(PassArea[] passAreas, Pose2D pose)
    {
        if (passAreas.Length == 0)
            return null;

        PassArea bestArea = null;
        double minDistance = double.MaxValue;
        foreach (var area in passAreas)
        {
            if (area.LeftBoundary.IsLeftSideOf(pose) && area.RightBoundary.IsRightSideOf(pose))
            {
                bestArea = area;
                break;
            }

            if (area.Center.IsLeftSideOf(pose))
            {
                double distance = area.RightBoundary.DistanceTo(pose);
                if (distance < minDistance)
                {
                    minDistance = distance;
                    bestArea = area;
                }
            }
        }

        if (bestArea != null)
        {
            var lbp = new Pose2D(bestArea.LeftBoundary.Position, pose.Direction);
            var rbp = new Pose2D(bestArea.RightBoundary.Position, pose.Direction);
            return new PassArea
            {
                LeftBoundary = lbp.LateralMove(-_safeMargin),
                RightBoundary = rbp.LateralMove(_safeMargin),
                Width = bestArea.Width - 2 * _safeMargin
            };
        }

        TestKit.Logger.Trace("No pass area found");
        return null;
    }

    /// <summary>
    /// Works like SelectLeftPassArea, except that the fallback takes the area with the nearest
    /// boundary on either side and no trace is logged.
    /// </summary>
    public PassArea SelectPassArea(PassArea[] passAreas, Pose2D pose)
    {
        if (passAreas.Length == 0)
            return null;

        PassArea bestArea = null;
        double minDistance = double.MaxValue;
        foreach (var area in passAreas)
        {
            if (area.LeftBoundary.IsLeftSideOf(pose) && area.RightBoundary.IsRightSideOf(pose))
            {
                bestArea = area;
                break;
            }

            double distance = Math.Min(area.LeftBoundary.DistanceTo(pose), area.RightBoundary.DistanceTo(pose));
            if (distance < minDistance)
            {
                minDistance = distance;
                bestArea = area;
            }
        }

        if (bestArea != null)
        {
            var lbp = new Pose2D(bestArea.LeftBoundary.Position, pose.Direction);
            var rbp = new Pose2D(bestArea.RightBoundary.Position, pose.Direction);
            return new PassArea
            {
                LeftBoundary = lbp.LateralMove(-_safeMargin),
                RightBoundary = rbp.LateralMove(_safeMargin),
                Width = bestArea.Width - 2 * _safeMargin
            };
        }

        return null;
    }
}
