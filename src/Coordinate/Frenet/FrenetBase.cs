/*
 * Holds a reference path of poses and converts between Cartesian poses and Frenet poses whose X is
 * a fractional point index (not arc length) and whose Y is a signed lateral offset.
 * CalculateDistance derives per-segment lengths and cumulative arc lengths. GetDistance and
 * FindIndexByDistance use those arrays to move between fractional indices and distances. The
 * projection and look-ahead methods chain CartesianToFrenet, GetFrenetIndexByDistance and
 * GetCartesianPoseByIndex. The distance arrays are built only for paths with at least two points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Norvilin.Robobase.Geometry;

namespace Norvilin.Robobase.Component.Coordinate.Frenet;

public class FrenetBase
{
    public int Length => _refPath.Length;
    /// <summary>
    /// Total arc length is the last cumulative distance. For points (0,0), (3,4), (3,10) it is 11.
    /// </summary>
    public double TrackLength => _distance[_distance.Length - 1];
    
    private Pose2D[] _refPath;
    /// <summary>
    /// After CalculateDistance this holds one length per point: the n−1 segment lengths plus a copy
    /// of the last one. For the example path it is [5, 6, 6].
    /// </summary>
    private List<float> _intervals;
    /// <summary>
    /// Holds the cumulative arc length at each point, starting at 0. For the example path it is [0,
    /// 5, 11].
    /// </summary>
    private float[] _distance;

    public FrenetBase(Pose2D[] referencePath = null)
    {
        if (referencePath == null) return;
        // Copying into a new array means that replacing entries in the caller's array does not
        // change this path.
        _refPath = new Pose2D[referencePath.Length];
        referencePath.CopyTo(_refPath, 0);
        CalculateDistance();
    }

    private void CalculateDistance()
    {
        if(_refPath == null || _refPath.Length < 2)
            return;
        
        _intervals = Enumerable.Range(0, _refPath.Length - 1)
            .Select(i => Vector2.Distance(_refPath[i].Position, _refPath[i+1].Position))
            .ToList();
        _distance = _intervals.Aggregate(new List<float> { 0 }, (acc, current) =>
        {
            acc.Add(acc.Last() + current);
            return acc;
        }).ToArray();
        // Repeating the last segment gives index n−1 an interval, so lookups at the final point
        // stay in range.
        _intervals.Add(_intervals.Last());
    }
    
    /// <summary>
    /// Returns the first index at or after floor(index) whose distance from that start point is
    /// greater than range, or the last index if none is. With distances [0, 5, 11], index 0.4 and
    /// range 6, index 1 gives 5 and index 2 gives 11, so the result is 2.
    /// </summary>
    public int FindIndexByDistance(double index, double range)
    {
        if (_distance == null || _distance.Length == 0)
            return -1;
        var startIndex = (int)Math.Floor(index);

        for (var i = startIndex; i < _distance.Length; i++)
        {
            if (_distance[i] - _distance[startIndex] > range)
            {
                return i;
            }
        }

        return _distance.Length - 1;
    }

    public double GetDistanceToEnd(double index)
    {
        return TrackLength - GetDistance(index);
    }

    /// <summary>
    /// Maps a fractional index to arc length by linear interpolation inside its segment, for
    /// example 1.5 gives 5 + 6 × 0.5 = 8. Indices below 0 give 0, and indices at or past n−1 give
    /// the total length.
    /// </summary>
    public double GetDistance(double index)
    {
        if (_distance == null || _distance.Length == 0)
            return 0;

        if (index < 0)
            return 0;

        if (index >= _distance.Length - 1)
            return _distance[_distance.Length - 1];

        var i = (int)Math.Floor(index);
        var rate = index - i;
        var interval = _intervals[i];

        return _distance[i] + interval * rate;
    }

    public void UpdateReferencePath(Pose2D[] referencePath)
    {
        if (referencePath == null)
            return;
        _refPath = new Pose2D[referencePath.Length];
        referencePath.CopyTo(_refPath, 0);
        CalculateDistance();
    }

    /// <summary>
    /// Returns the stored array itself, so changing its entries bypasses the recalculation of the
    /// distance arrays.
    /// </summary>
    public Pose2D[] GetRefPath()
    {
        return _refPath;
    }

    public float AverageDistanceBetweenRefPoints()
    {
        if (_refPath == null)
            return 0;

        // The average includes the repeated last interval, so [5, 6, 6] gives about 5.67.
        return _intervals.Average();
    }

    /// <summary>
    /// Finds the nearest reference point (ties keep the lower index), then measures the offset from
    /// that point against the unit tangent toward the next point. The final point uses the tangent
    /// from the previous point. Y is the cross product, which is positive to the left of the
    /// tangent. X is the index plus the dot product divided by the segment length. For the path
    /// (0,0), (10,0), (20,0) and the point (12,3), the nearest index is 1, the offset is (2,3), and
    /// the result is (1.2, 3).
    /// </summary>
    public bool CartesianToFrenet(Pose2D cartesianPose, out Pose2D frenetPose)
    {
        if (_refPath == null)
        {
            frenetPose = new Pose2D(0, 0);
            return false;
        }

        var curPos = new Vector2(cartesianPose.Position.X, cartesianPose.Position.Y);
        var minDist = float.MaxValue;
        var minIndex = -1;

        for (var i = 0; i < _refPath.Length; i++)
        {
            var dist = Vector2.Distance(curPos, _refPath[i].Position);

            if (dist < minDist)
            {
                minDist = dist;
                minIndex = i;
            }
        }

        var p = _refPath[minIndex];
        var pNormal = minIndex < _refPath.Length - 1
            ? Vector2.Normalize(_refPath[minIndex + 1].Position - p.Position)
            : Vector2.Normalize(p.Position - _refPath[minIndex - 1].Position);

        // A zero-length segment, caused by two identical consecutive points, normalises to NaN, so
        // the conversion is rejected.
        if (double.IsNaN(pNormal.X) || double.IsNaN(pNormal.Y))
        {
            frenetPose = new Pose2D(0, 0);
            return false;
        }

        var pToTheTargetPoint = cartesianPose.Position - _refPath[minIndex].Position;
        var cross = pToTheTargetPoint.Y * pNormal.X - pToTheTargetPoint.X * pNormal.Y;
        var dot = Vector2.Dot(pToTheTargetPoint, pNormal);
        dot = Math.Abs(dot) < 0.00001 ? 0 : dot;

        // Before the first point or past the last, the result keeps the Euclidean distance to the
        // end point as its offset, signed by side, and clamps X to that end index.
        if (minIndex == 0 && dot <= 0)
        {
            var tmp = cross > 0 ? minDist : -minDist;
            frenetPose = new Pose2D(0, tmp, cartesianPose.Direction);
            return true;
        }

        if (minIndex == _refPath.Length - 1 && dot >= 0)
        {
            var tmp = cross > 0 ? minDist : -minDist;
            frenetPose = new Pose2D(_refPath.Length - 1, tmp, cartesianPose.Direction);
            return true;
        }

        // A point behind its nearest reference point is scaled by the previous segment's length,
        // so X falls below minIndex.
        var refPIndex = dot < 0 ? minIndex - 1 : minIndex;
        var pIndex = minIndex + dot / _intervals[refPIndex];
        pIndex = pIndex < 0 ? 0 : pIndex;
        pIndex = pIndex > _refPath.Length - 1 ? (_refPath.Length - 1) : pIndex;
        frenetPose = new Pose2D(pIndex, cross, cartesianPose.Direction);
        return true;
    }

    /// <summary>
    /// Inverts CartesianToFrenet. It walks the fractional part of X along the segment's tangent,
    /// then moves Y along the left normal (−t.Y, t.X). With the example path, (1.2, 3) gives (10,0)
    /// + 2 × (1,0) + 3 × (0,1) = (12,3). X must lie in [0, n−1].
    /// </summary>
    public bool FrenetToCartesian(Pose2D frenetPose, out Pose2D cartesianPose)
    {
        if (_refPath == null)
        {
            cartesianPose = new Pose2D(0, 0);
            return false;
        }

        if (frenetPose.Position.X > _refPath.Length - 1 || frenetPose.Position.X < 0)
        {
            cartesianPose = new Pose2D(0, 0);
            return false;
        }

        var s = frenetPose.Position.X;
        var minIndex = Convert.ToInt32(Math.Floor(s));
        var p = _refPath[minIndex];
        var pNormal = minIndex < _refPath.Length - 1
            ? Vector2.Normalize(_refPath[minIndex + 1].Position - p.Position)
            : Vector2.Normalize(p.Position - _refPath[minIndex - 1].Position);

        var oriDistPercentage = Convert.ToSingle(s - Math.Floor(s));
        var oriDistPos = p.Position + oriDistPercentage * pNormal * _intervals[minIndex];
        var xOffset = new Vector2(-pNormal.Y, pNormal.X);
        var target = oriDistPos + frenetPose.Position.Y * xOffset;
        cartesianPose = new Pose2D(target, frenetPose.Direction);
        return true;
    }

    /// <summary>
    /// Returns the point on the path at a fractional index, using the heading of the segment's
    /// start point rather than an interpolated one. An index of exactly n−1 returns the final
    /// reference pose unchanged.
    /// </summary>
    public bool GetCartesianPoseByIndex(double index, out Pose2D cartesianPose)
    {
        if (_refPath == null)
        {
            cartesianPose = new Pose2D(0, 0);
            return false;
        }

        if (index > _refPath.Length - 1 || index < 0)
        {
            cartesianPose = new Pose2D(0, 0);
            return false;
        }

        var frontIndex = Convert.ToInt32(Math.Floor(index));

        if (frontIndex == _refPath.Length - 1)
        {
            cartesianPose = _refPath[frontIndex];
            return true;
        }

        var p = _refPath[frontIndex];
        var percentage = Convert.ToSingle(index - Math.Floor(index));
        var pNormal = frontIndex < _refPath.Length - 1
            ? Vector2.Normalize(_refPath[frontIndex + 1].Position - p.Position)
            : Vector2.Normalize(p.Position - _refPath[frontIndex - 1].Position);
        var index2dPos = p.Position + percentage * pNormal * _intervals[frontIndex];
        cartesianPose = new Pose2D(index2dPos, p.Direction);
        return true;
    }

    /// <summary>
    /// Drops the lateral offset, which gives the foot of the pose on the path.
    /// </summary>
    public bool CartesianProjection(Pose2D cartesianPose, out Pose2D projectionPose)
    {
        if (!CartesianToFrenet(cartesianPose, out var frenetPose))
        {
            projectionPose = new Pose2D(0, 0);
            return false;
        }

        return GetCartesianPoseByIndex(frenetPose.Position.X, out projectionPose);
    }

    public bool GetFrenetIndexByDistance(double startIndex, double distance, out double endIndex)
    {
        // FindIndexByDistance measures from floor(startIndex), so the part of the segment already
        // behind a fractional start is added to the walk.
        var targetIndex = FindIndexByDistance(startIndex, distance + GetDistance(startIndex) - GetDistance(Math.Floor(startIndex)));
        if (targetIndex < 0)
        {
            endIndex = -1;
            return false;
        }

        var startDist = GetDistance(startIndex);

        // A walk that would pass the end of the path stops at the last index.
        if (targetIndex >= _refPath.Length - 1 && (startDist + distance > _distance[_refPath.Length - 1]))
        {
            endIndex = _refPath.Length - 1;
            return true;
        }

        // The answer lies in the segment just before targetIndex. With distances [0, 5, 11], a
        // start of 0.5 (2.5 along the path) and a distance of 4, targetIndex is 2, and rate = (4 −
        // (5 − 2.5)) / 6 = 0.25, which gives 1.25. Its arc length is 6.5, which equals 2.5 + 4.
        var prevIndex = targetIndex - 1;
        var prevDist = _distance[prevIndex];
        var interval = _intervals[prevIndex];
        var rate = (distance - (prevDist - startDist)) / interval;
        rate = MathExtend.Clamp(rate, 0, 1);
        endIndex = prevIndex + rate;
        return true;
    }


    public bool GetDistanceProjectionPoint(Pose2D cartesianPose, double distance, out Pose2D projectionPose)
    {
        var result = GetArrayByDistance(cartesianPose, new[] { distance }, out var points);
        // Element 0 is the projection of the start itself, so element 1 is the pose one distance
        // further along.
        projectionPose = result ? points[1] : new Pose2D(0, 0);
        return result;
    }

    /// <summary>
    /// Re-projects the pose against a three-point window around index (the first or last three
    /// points at the ends), then adds the window's start index back. A nearer point elsewhere on
    /// the path therefore cannot be chosen. For example, index 5 uses points 4 to 6, so a local 1.3
    /// becomes 5.3.
    /// </summary>
    public double GetInterpolateIndex(int index, Pose2D cartesianPose)
    {
        FrenetBase frenetBase = new FrenetBase();
        int seg = 0;

        if (index == 0)
        {
            frenetBase.UpdateReferencePath(_refPath.Take(3).ToArray());
            seg = 0;
        }
        else if (index == _refPath.Length - 1)
        {
            frenetBase.UpdateReferencePath(_refPath.Skip(_refPath.Length - 3).ToArray());
           
            seg = _refPath.Length - 3;
        }
        else
        {
            frenetBase.UpdateReferencePath(_refPath.Skip(index - 1).Take(3).ToArray());
           
            seg = index - 1;
        }

        if (!frenetBase.CartesianToFrenet(cartesianPose, out var frenetPose))
            return -1;

        return frenetPose.Position.X + seg;
    }

    /// <summary>
    /// Searches only forward, over windowSize points starting at floor(index), or over the rest of
    /// the path near the end. It returns −1 when the index is out of range or the projection fails.
    /// </summary>
    public double GetClosestIndexInWindow(double index, Pose2D cartesianPose, int windowSize)
    {
        if (index < 0 || index >= _refPath.Length)
            return -1;

        var i = Convert.ToInt32(Math.Floor(index));
        if (i == _refPath.Length - 1)
            return _refPath.Length - 1;
        FrenetBase frenetBase = new FrenetBase();
        if (i + windowSize > _refPath.Length - 1)
        {
            frenetBase.UpdateReferencePath(_refPath.Skip(i).ToArray());
        }
        else
        {
            frenetBase.UpdateReferencePath(_refPath.Skip(i).Take(windowSize).ToArray());
        }

        if (!frenetBase.CartesianToFrenet(cartesianPose, out var frenetPose))
            return -1;

        return frenetPose.Position.X + i;
    }

    /// <summary>
    /// Treats distanceArray as steps that add up. Steps [1, 2] place points 1 and 3 along the path
    /// from index, after the start pose itself. Once the end is reached, the result is padded with
    /// the last reference pose, so a full result always has distanceArray.Length + 1 entries.
    /// </summary>
    public bool GetArrayByDistanceAndIndex(double index, double[] distanceArray, out Pose2D[] projectionPoints)
    {
        GetCartesianPoseByIndex(index, out var point);
        var result = new List<Pose2D> { point };
        var totalDist = 0.0;

        foreach (var dist in distanceArray)
        {
            totalDist += dist;

            if (!GetFrenetIndexByDistance(index, totalDist, out var i))
            {
                projectionPoints = Array.Empty<Pose2D>();
                return false;
            }

            GetCartesianPoseByIndex(i, out point);
            result.Add(point);

            if (i >= _refPath.Length - 1)
            {
                var lastPoint = _refPath.Last();
                while (result.Count <= distanceArray.Length)
                {
                    result.Add(lastPoint);
                }

                break;
            }
        }

        projectionPoints = result.ToArray();
        return true;
    }

    /// <summary>
    /// Requires at least two path points and a non-empty distanceArray. It then projects the start
    /// point and delegates to GetArrayByDistanceAndIndex.
    /// </summary>
    public bool GetArrayByDistance(Pose2D startPoint, double[] distanceArray, out Pose2D[] projectionPoints)
    {
        if (_refPath == null || _refPath.Length < 2 || distanceArray == null || distanceArray.Length == 0)
        {
            projectionPoints = Array.Empty<Pose2D>();
            return false;
        }

        if (!CartesianToFrenet(startPoint, out var frenetPose))
        {
            projectionPoints = Array.Empty<Pose2D>();
            return false;
        }

        var index = frenetPose.Position.X;
        GetArrayByDistanceAndIndex(index, distanceArray, out projectionPoints);
        return true;
    }
}
