/*
 * Cleans noise from a lidar scan. Points at radius 5 or more pass unchanged. Nearer points are
 * sorted by angle and split by GroupPoints into runs close in angle and radius, and ConnectGroups
 * joins the last run onto the first across the wrap. Each run is then kept, or its points are
 * moved out to MaxRange, according to its size and mean intensity. Points are changed in place and
 * returned far points first, then the runs in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Norvilin.Robobase.Component.Coordinate.DataType;

namespace Norvilin.Robobase.Component.Driver.Lidar.Tools;

public static class Ld19Utils
{
    private const double IntensityLow = 15;
    private const double ScanFrequency = 4500;
    public const double MaxRange = 20.0;

    /// <summary>
    /// 过滤噪点
    /// </summary>
    /// <param name="points">点阵</param>
    /// <param name="intensities">点强度</param>
    /// <param name="currentSpeed">角速度：deg/s</param>
    public static PolarPoint[] FilterPoints(PolarPoint[] points, double[] intensities, double currentSpeed, double intensityLevel)
    {
        // 近距离点集
        var pendingPoints = new List<PolarPoint>();
        // 保存未被过滤点
        var result = new List<PolarPoint>();
        // Index of each point in the input array, so its own intensity can be found after sorting.
        var inputIndex = new Dictionary<PolarPoint, int>(ReferenceEqualityComparer.Instance);

        // The reference comparer gives each point instance its own index even when two points hold
        // equal values.
        for (int i = 0; i < points.Length; i++)
        {
            PolarPoint point = points[i];
            inputIndex[point] = i;
            if (point.Radius < 5)
            {
                pendingPoints.Add(point);
            }
            else
            {
                result.Add(point);
            }
        }

        // With no near points, the far points come back in input order.
        if (!pendingPoints.Any()) return result.ToArray();
        // Scales with currentSpeed, e.g. 3600 gives 3600 / 4500 * 2 = 1.6.
        var angleDeltaUpLimit = currentSpeed / ScanFrequency * 2;
        pendingPoints.Sort((a, b) => a.Theta.CompareTo(b.Theta));

        // 分组
        var groups = GroupPoints(pendingPoints, angleDeltaUpLimit);

        // 相连组处理
        ConnectGroups(groups, angleDeltaUpLimit);

        // 筛除噪点组
        foreach (var group in groups)
        {
            if (!group.Any()) continue;
            // Runs longer than 15 points are kept whatever their intensity.
            if (group.Count > 15)
            {
                result.AddRange(group);
            }
            else
            {
                // Short runs face intensityLevel first and, if they pass, still face IntensityLow;
                // e.g. intensities 10 and 20 average 15, pushed out here with intensityLevel 20,
                // and with 10 they pass but fail 15 > 15 below.
                if (group.Count < 3)
                {
                    var total = 0.0;
                    // This sums intensities by the points' indices in the input array.
                    for (int i = 0; i < group.Count; i++)
                        total += intensities[inputIndex[group[i]]];
                    if (total / group.Count < intensityLevel)
                    {
                        foreach (var point in group)
                        {
                            // Noise is not removed but moved to MaxRange, so the output has as
                            // many points as the input.
                            point.Radius = MaxRange;
                            result.Add(point);
                        }

                        continue;
                    }
                }

                var tempTtl = 0.0;
                foreach (var point in group)
                {
                    // Each point's own intensity is taken by its index in the input array.
                    tempTtl += intensities[inputIndex[point]];
                }

                if (tempTtl / group.Count > IntensityLow)
                {
                    result.AddRange(group);
                }
                else
                {
                    foreach (var point in group)
                    {
                        point.Radius = MaxRange;
                        result.Add(point);
                    }
                }
            }
        }

        return result.ToArray();
    }

    private static List<List<PolarPoint>> GroupPoints(List<PolarPoint> pending, double angleDeltaUpLimit)
    {
        var groups = new List<List<PolarPoint>>();
        var tempGroup = new List<PolarPoint>();
        // The sentinel's radius -10 makes the first point always break a run, since its radius gap
        // exceeds the negative tolerance, but an empty run is never stored.
        var lastPoint = new PolarPoint(-10, 0);

        foreach (var currPoint in pending)
        {
            // Breaks when the angle step exceeds the limit or the radius changes by more than 3%
            // of the previous point's; after 2.0, a radius of 2.05 stays (0.05 ≤ 0.06) and 2.1
            // breaks.
            if (Math.Abs(MathExtend.AngleDifference(currPoint.Theta, lastPoint.Theta)) > angleDeltaUpLimit ||
                Math.Abs(currPoint.Radius - lastPoint.Radius) > lastPoint.Radius * 0.03)
            {
                if (tempGroup.Any())
                {
                    // Stored as a copy because tempGroup is cleared and reused; the final run is
                    // added as is.
                    groups.Add(new List<PolarPoint>(tempGroup));
                    tempGroup.Clear();
                }
            }

            tempGroup.Add(currPoint);
            lastPoint = currPoint;
        }

        if (tempGroup.Any())
        {
            groups.Add(tempGroup);
        }

        return groups;
    }

    private static void ConnectGroups(List<List<PolarPoint>> groups, double angleDeltaUpLimit)
    {
        // Since points were sorted by angle, the highest-angle run can continue the lowest across
        // the wrap; when both gaps are under the limits, the last run is put in front of the first
        // and removed. Needs at least two runs.
        if (groups.Count > 1)
        {
            var firstGroup = groups[0];
            var lastGroup = groups[groups.Count - 1];

            var firstPointFirstGroup = firstGroup[0];
            var lastPointLastGroup = lastGroup[lastGroup.Count - 1];

            // 前后相连处理
            if (Math.Abs(MathExtend.AngleDifference(firstPointFirstGroup.Theta, lastPointLastGroup.Theta)) <
                angleDeltaUpLimit &&
                Math.Abs(firstPointFirstGroup.Radius - lastPointLastGroup.Radius) < lastPointLastGroup.Radius * 0.03)
            {
                firstGroup.InsertRange(0, lastGroup);
                groups.RemoveAt(groups.Count - 1);
            }
        }
    }
}
