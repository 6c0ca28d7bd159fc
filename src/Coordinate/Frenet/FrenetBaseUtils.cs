/*
 * Builds Frenet paths in the index-based form used by FrenetBase, where X is the point index 0 to
 * n−1 and Y is a constant lateral offset. GenerateBiasedPath converts one such path back through
 * FrenetBase, which yields a copy of a path shifted sideways by bias. Positive bias follows
 * FrenetBase's left normal.
 */
using System.Linq;
using Norvilin.Robobase.Geometry;

namespace Norvilin.Robobase.Component.Coordinate.Frenet;

public static class FrenetBaseUtils
{
    /// <summary>
    /// An offset of 0 puts every point on the reference path itself.
    /// </summary>
    public static Pose2D[] GenerateZeroPathFromFrenet(int pointCount)
    {
        var result = new Pose2D[pointCount];
        for (var i = 0; i < pointCount; i++)
        {
            result[i] = new Pose2D(i, 0);
        }

        return result;
    }

    public static Pose2D[] GenerateBiasPathFromFrenet(int pointCount, float bias)
    {
        var result = new Pose2D[pointCount];
        for (var i = 0; i < pointCount; i++)
        {
            result[i] = new Pose2D(i, bias);
        }

        return result;
    }

    /// <summary>
    /// Keeps each input point's direction but takes only its position in the sequence, not its
    /// coordinates.
    /// </summary>
    public static Pose2D[] GenerateBiasPathFromFrenet(Pose2D[] path, float bias)
    {
        var result = new Pose2D[path.Length];
        for (var i = 0; i < path.Length; i++)
        {
            result[i] = new Pose2D(i, bias, path[i].Direction);
        }

        return result;
    }
    /// <summary>
    /// 以targetPath为参考路径，生成目标点左右bias距离的新路径
    /// </summary>
    /// <param name="targetPath">输入的主体道路点</param>
    /// <param name="bias">单侧偏移量</param>
    /// <returns>新路径</returns>
    public static Pose2D[] GenerateBiasedPath(Pose2D[] targetPath, double bias)
    {
        var frenetBase = new FrenetBase(targetPath);
        // Each result sits at reference point i, moved by bias along that segment's left normal.
        // Points whose conversion fails are dropped, so the result can be shorter than targetPath.
        // For a path along +x, a bias of 2 gives points on y = 2.
        var resultPath = GenerateBiasPathFromFrenet(targetPath, (float)bias)
            .Select((p) => (Result: frenetBase.FrenetToCartesian(p, out var result), Cartesian: result))
            .Where((p) => p.Result)
            .Select((p) => p.Cartesian)
            .ToArray();
        return resultPath;
    }
}
