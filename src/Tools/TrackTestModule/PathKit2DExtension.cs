/*
 * Static helpers for building and analysing test paths of Pose2D points. Paths can be split into
 * consecutive or endpoint-sharing chunks, generated by integrating differential-drive motions
 * through OdometerUtils.DifferenceMoveByOdometer, and stored as JSON under the data path. Circle
 * fitting has two forms. One is an algebraic least-squares fit shared by GetAverageCurvature and
 * CircleRegression, both gated by IsLinearPath. The other is a RANSAC fit that samples point
 * triples through GetRandomIndices and solves each one with CircleFromThreePoints.
 */
using Norvilin.Robobase.Component.Coordinate.Frenet;
using Norvilin.Robobase.Geometry;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype;
using Newtonsoft.Json;
using Norvilin.Robobase.Component.Algorithm.PathTracker;

namespace Norvilin.Robobase.Component.Tools.TrackTestModule;

public static class PathKit2DExtension
{
    /// <summary>
    ///     将路径列表按照顺序不重合地分成指定数量的子列表。
    ///     如果分组后剩余点数不能被组数整除，则剩余的部分会被划分至最后一组。
    /// </summary>
    /// <param name="path">原始路径列表</param>
    /// <param name="splitNum">要划分的子列表数量</param>
    /// <returns>划分后的子列表数组</returns>
    public static Pose2D[][] SplitPath(Pose2D[] path, int splitNum)
    {
        // 检查输入的有效性
        if (splitNum <= 0)
        {
            TestKit.Logger.Error("splitNum must be greater than zero.");
            return null;
        }

        var totalPoints = path.Length;
        if (splitNum > totalPoints)
        {
            TestKit.Logger.Warn("splitNum should be less than the number of points in the path.");
            // Clamping gives one point per group when more groups than points are requested.
            splitNum = totalPoints;
        }

        // 计算每个子列表的基础大小和可能的剩余点
        var baseSize = totalPoints / splitNum;
        var remainder = totalPoints % splitNum;

        var result = new Pose2D[splitNum][];

        // 分配点
        var currentIndex = 0;
        for (var i = 0; i < splitNum; i++)
        {
            // 如果有剩余点，则最后一组增加这些点
            var subListSize = baseSize + (i == splitNum - 1 ? remainder : 0);
            var subList = new List<Pose2D>();

            for (var j = 0; j < subListSize; j++)
            {
                subList.Add(path[currentIndex]);
                currentIndex++;
            }

            result[i] = subList.ToArray();
        }

        return result;
    }

    /// <summary>
    ///     将路径按照重叠的方式拆分成指定数量的子路径。
    ///     每个子路径至少包含两个点，以保证重叠点的存在。
    ///     如果剩余点数不能被组数整除，则最后一组包含剩余的所有点。
    /// </summary>
    /// <param name="path">原始路径列表。</param>
    /// <param name="splitNum">要划分的子路径数量。</param>
    /// <returns>划分后的子路径数组，每个子路径至少包含两个点以保证重叠。</returns>
    public static Pose2D[][] SplitPathWithOverlap(this Pose2D[] path, int splitNum)
    {
        // 检查输入的有效性
        if (splitNum <= 0)
        {
            TestKit.Logger.Error("splitNum must be greater than zero.");
            return null;
        }

        var totalPoints = path.Length;
        // Each group needs at least two points, and consecutive groups share one, so n points
        // allow at most n - 1 groups. For example, 5 points with 10 requested become 4 groups:
        // [0,1], [1,2], [2,3] and [3,4].
        if (splitNum > totalPoints - 1)
        {
            TestKit.Logger.Warn("splitNum should be less than the number of points in the path.");
            splitNum = totalPoints - 1; // 至少每组两个点
        }

        var baseSize = totalPoints / splitNum;

        var result = new Pose2D[splitNum][];

        for (var i = 0; i < splitNum; i++)
        {
            var start = i * baseSize;
            // The extra point is also the next group's first point, which forms the overlap.
            // Example: 10 points in 3 groups have baseSize 3 and give index ranges 0–3, 3–6 and
            // 6–9, where the last group takes totalPoints - start = 4 points.
            var length = baseSize + 1; // 确保每组至少两个点，最后一组可能有更多点

            if (i == splitNum - 1)
                length = totalPoints - start; // 确保最后一组包含所有剩余点

            var subList = new Pose2D[length];
            Array.Copy(path, start, subList, 0, length);
            result[i] = subList;
        }

        return result;
    }

    /// <summary>
    ///     生成圆弧路径的方法。
    /// </summary>
    /// <param name="startPose">路径的起点位姿。</param>
    /// <param name="radius">圆弧的半径。</param>
    /// <param name="range">圆弧的弧度范围，正数表示逆时针，负数表示顺时针。</param>
    /// <returns>生成的圆弧路径点列表。</returns>
    public static List<Pose2D> GenerateCirclePath(Pose2D startPose, double radius, double range)
    {
        // With v = 1 and a 0.05 s step, each step covers v·dt = 0.05 of travel and turns the
        // heading by 0.05 / radius rad.
        var sampleTime = 0.05;
        var v = 1.0; 
        // The sign of range picks the turn direction. With range 0, omega is still negative, but
        // the loop below never runs, so only the start pose is returned.
        var omega = (range > 0 ? 1 : -1) * v / radius; 
      
        var vw = new RobotDifferenceMotion(v,omega);

        var currentAngle = 0.0; 
        var currentPose = startPose;
        var path = new List<Pose2D>();
        path.Add(currentPose);

        // Stops once the accumulated heading change reaches |range|, so the last step can
        // overshoot it. Example: radius 1 and range π/2 need 32 steps of 0.05 rad, because 31
        // steps reach only 1.55; that gives 33 points.
        while (Math.Abs(currentAngle) < Math.Abs(range))
        {
            var nextPose = OdometerUtils.DifferenceMoveByOdometer(currentPose, vw, sampleTime);

            path.Add(nextPose);

            currentAngle += MathExtend.AngleDifference(nextPose.Direction, currentPose.Direction);

            currentPose = nextPose;
        }

        return path;
    }


    public static List<Pose2D> GenerateRandomPath(double minRadius, double maxSpeed = 1.0, int randomCount = 100,
        int maxCount = 100)
    {
        var rand = new Random();
        var path = new List<Pose2D>();

        var currentPose = Pose2D.Zero;

        for (var i = 0; i < randomCount; i++)
        {
            var sampleTime = 0.05;

            var v = rand.NextDouble() * maxSpeed;
            // omega is drawn within ±v / minRadius, so the turning radius v / |omega| never drops
            // below minRadius.
            var omega = (rand.NextDouble() * 2.0 - 1.0) * v / minRadius;
            var vw = new RobotDifferenceMotion(v, omega);

            // Random.Next excludes its upper bound, so for maxCount above 10 each segment has 10
            // to maxCount - 1 steps. The path then holds between 10·randomCount and (maxCount -
            // 1)·randomCount points.
            var count = rand.Next(10, maxCount);

            for (var j = 0; j < count; j++)
            {
                var nextPose = OdometerUtils.DifferenceMoveByOdometer(currentPose, vw, sampleTime);
                path.Add(nextPose);
                currentPose = nextPose;
            }
        }

        return path;
    }

    public static void SavePathToFile(List<Pose2D> path, string pathName)
    {
        // Uses the same folder as LoadPathFromFile, so a name saved here loads back there; an
        // existing file with that name is overwritten.
        var dirPath = System.IO.Path.Combine(Kits.GetNorvilinDataPath(), _folder);
        if (!Directory.Exists(dirPath))
        {
            Directory.CreateDirectory(dirPath);
        }

        var path1 = System.IO.Path.Combine(dirPath, pathName);
        var jsonString = JsonConvert.SerializeObject(path);

        File.WriteAllText(path1, jsonString);
        Console.WriteLine($"路径已保存至 {path1}");
    }

    public static List<Pose2D> LoadPathFromFile(string pathName)
    {
        var path = System.IO.Path.Combine(System.IO.Path.Combine(Kits.GetNorvilinDataPath(), _folder), pathName);

        var fileContent = File.ReadAllText(path);
        var result = JsonConvert.DeserializeObject<List<Pose2D>>(fileContent);
        // A result of null, such as from a file holding only the JSON literal null, becomes an
        // exception. A missing file or malformed JSON fails earlier, in ReadAllText or
        // DeserializeObject.
        if (result == null) throw new Exception("加载路径数据失败。");
        return result;
    }


    /// <summary>
    ///     计算路径的平均曲率。
    /// </summary>
    /// <param name="path">路径</param>
    /// <returns>平均曲率</returns>
    /// <exception cref="ArgumentException">路径不足三个点时抛出异常</exception>
    public static double GetAverageCurvature(Pose2D[] path)
    {
        if (path == null || path.Length < 3)
            throw new ArgumentException("Path must contain at least 3 points to fit a circle.");

        // Collinear points have no finite fitted circle, so zero curvature is returned before the
        // fit divides by a vanishing determinant.
        if (IsLinearPath(path))
            return 0;

        // These sums feed an algebraic least-squares fit of x² + y² + a·x + b·y + f = 0.
        double sumX = 0, sumY = 0, sumX2 = 0, sumY2 = 0, sumXY = 0;
        double sumX3 = 0, sumX2Y = 0, sumXY2 = 0, sumY3 = 0;

        var n = path.Length;

        foreach (var p in path)
        {
            double x = p.Position.X;
            double y = p.Position.Y;

            sumX += x;
            sumY += y;
            sumX2 += x * x;
            sumY2 += y * y;
            sumXY += x * y;

            sumX3 += x * x * x;
            sumX2Y += x * x * y;
            sumXY2 += x * y * y;
            sumY3 += y * y * y;
        }

        // c, d and g are n-scaled covariances of x and y, and e and h are those of x and y with x²
        // + y². a and b solve d·a + c·b = -e and c·a + g·b = -h by Cramer's rule.
        var c = n * sumXY - sumX * sumY;
        var d = n * sumX2 - sumX * sumX;
        var e = n * (sumX3 + sumXY2) - sumX * (sumX2 + sumY2);
        var g = n * sumY2 - sumY * sumY;
        var h = n * (sumY3 + sumX2Y) - sumY * (sumX2 + sumY2);

        var a = (c * h - e * g) / (d * g - c * c);
        var b = (c * e - d * h) / (d * g - c * c);

        // f makes the mean residual zero. The centre is (-a/2, -b/2) and r = √(a² + b² - 4f) / 2.
        // Example: (1,0), (0,1), (-1,0) fit a = b = 0 and f = -1, so r = 1.
        var f = -(a * sumX + b * sumY + sumX2 + sumY2) / n;

        var cx = -0.5 * a;
        var cy = -0.5 * b;
        var r = 0.5 * Math.Sqrt(a * a + b * b - 4 * f);

        // The sign follows the turn direction around the centre: negative when the path sweeps
        // clockwise, and positive otherwise.
        double sweep = 0;
        for (var i = 0; i < n - 1; i++)
        {
            var q0 = path[i].Position;
            var q1 = path[i + 1].Position;
            // Each term is the cross product of two consecutive points taken about the centre, and
            // it is positive for a counterclockwise step. For the three points above, the terms
            // are 1 and 1, so the result is +1.
            sweep += (q0.X - cx) * (q1.Y - cy) - (q0.Y - cy) * (q1.X - cx);
        }

        return 1.0 / r * (sweep < 0 ? -1 : 1);
    }

    /// <summary>
    ///     使用最小二乘法计算路径的圆心和半径。
    /// </summary>
    /// <param name="path">路径</param>
    /// <param name="center">最终拟合的圆心坐标，单位为米。如果失败，则返回 Pose2D.Zero</param>
    /// <param name="radius">最终拟合的圆半径，单位为米。如果失败，则返回 -1米</param>
    /// <returns>true 表示拟合成功，false 表示拟合失败</returns>
    /// <exception cref="ArgumentException">路径不足三个点时抛出异常</exception>
    public static bool CircleRegression(Pose2D[] path,
        out Pose2D center, out double radius)
    {
        center = new Pose2D();
        radius = -1;

        if (path == null || path.Length < 3)
            throw new ArgumentException("Path must contain at least 3 points to fit a circle.");

        if (IsLinearPath(path))
            return false;

        double sumX = 0, sumY = 0, sumX2 = 0, sumY2 = 0, sumXY = 0;
        double sumX3 = 0, sumX2Y = 0, sumXY2 = 0, sumY3 = 0;

        var n = path.Length;

        foreach (var p in path)
        {
            double x = p.Position.X;
            double y = p.Position.Y;

            sumX += x;
            sumY += y;
            sumX2 += x * x;
            sumY2 += y * y;
            sumXY += x * y;

            sumX3 += x * x * x;
            sumX2Y += x * x * y;
            sumXY2 += x * y * y;
            sumY3 += y * y * y;
        }

        var c = n * sumXY - sumX * sumY;
        var d = n * sumX2 - sumX * sumX;
        var e = n * (sumX3 + sumXY2) - sumX * (sumX2 + sumY2);
        var g = n * sumY2 - sumY * sumY;
        var h = n * (sumY3 + sumX2Y) - sumY * (sumX2 + sumY2);

        var a = (c * h - e * g) / (d * g - c * c);
        var b = (c * e - d * h) / (d * g - c * c);

        var f = -(a * sumX + b * sumY + sumX2 + sumY2) / n;

        var cx = -0.5 * a;
        var cy = -0.5 * b;
        radius = 0.5 * Math.Sqrt(a * a + b * b - 4 * f);

        center = new Pose2D(cx, cy);
        return true;
    }

    /// <summary>
    /// Returns true only if every consecutive triple has an absolute cross product (twice the
    /// triangle area) of at most 1e-6. The tolerance is absolute and does not scale with point
    /// spacing, so (0,0), (1,0), (2, 0.0000005) counts as straight.
    /// </summary>
    private static bool IsLinearPath(Pose2D[] path)
    {
        var doubleValue = 1e-6;
        for (var i = 0; i < path.Length - 2; i++)
        {
            var p1 = path[i].Position;
            var p2 = path[i + 1].Position;
            var p3 = path[i + 2].Position;
            if (Math.Abs((p2.X - p1.X) * (p3.Y - p1.Y) - (p2.Y - p1.Y) * (p3.X - p1.X)) > doubleValue)
                return false;
        }

        return true;
    }

    /// <summary>
    ///     使用 RANSAC 算法对路径进行抗噪圆拟合。
    /// </summary>
    /// <param name="path">路径点集合。</param>
    /// <param name="center">拟合得到的圆心。</param>
    /// <param name="radius">拟合得到的圆半径。</param>
    /// <param name="iterations">RANSAC 算法的迭代次数。</param>
    /// <param name="threshold">内点距离阈值（单位：米）。</param>
    /// <returns>是否成功拟合圆。</returns>
    /// <exception cref="ArgumentException">路径点集合至少需要包含 3 个点。</exception>
    public static bool RansacCircleRegression(Pose2D[] path, out Pose2D center, out double radius, int iterations = 100,
        double threshold = 0.1)
    {
        center = new Pose2D();
        radius = -1;

        if (path == null || path.Length < 3)
            throw new ArgumentException("Path must contain at least 3 points to fit a circle.");

        // A candidate replaces the best only when it has strictly more inliers, so a tie keeps the
        // earlier candidate. Because the count starts at 0, the first solvable triple with any
        // inlier is taken.
        var bestInlierCount = 0;
        Pose2D bestCenter = null;
        double bestRadius = 0;

        var random = new Random();

        for (var iter = 0; iter < iterations; iter++)
        {
            // 随机选择三个点
            var sample = GetRandomIndices(path.Length, 3, random).Select(index => path[index]).ToArray();

            // 计算候选圆心和半径
            if (!CircleFromThreePoints(sample, out var candidateCenter, out var candidateRadius))
                continue;

            // 计算内点数量
            var inlierCount = 0;

            foreach (var p in path)
            {
                var dist = Math.Sqrt(Math.Pow(p.Position.X - candidateCenter.Position.X, 2) +
                                     Math.Pow(p.Position.Y - candidateCenter.Position.Y, 2));

                if (Math.Abs(dist - candidateRadius) <= threshold)
                    inlierCount++;
            }

            // 更新最佳模型
            if (inlierCount <= bestInlierCount)
                continue;

            bestInlierCount = inlierCount;
            bestCenter = candidateCenter;
            bestRadius = candidateRadius;
        }

        // No best model means every sampled triple was collinear or had no inliers, so false is
        // returned along with the failure outputs.
        if (bestCenter == null)
            return false;

        center = bestCenter;
        radius = bestRadius;
        return true;
    }

    /// <summary>
    ///     使用三点法计算圆心和半径。
    /// </summary>
    /// <param name="points">圆上的三个点</param>
    /// <param name="center">计算得到的圆心</param>
    /// <param name="radius">计算得到的圆半径</param>
    /// <returns>是否成功的标志</returns>
    /// <exception cref="ArgumentException">points列表至少需要包括3个点</exception>
    private static bool CircleFromThreePoints(Pose2D[] points, out Pose2D center, out double radius)
    {
        center = new Pose2D();
        radius = -1;

        if (points.Length != 3)
            throw new
                ArgumentException("Exactly 3 points are required to calculate a circle.");

        float x1 = points[0].Position.X, y1 = points[0].Position.Y;
        float x2 = points[1].Position.X, y2 = points[1].Position.Y;
        float x3 = points[2].Position.X, y3 = points[2].Position.Y;

        // denominator is twice the signed triangle area, and a value near zero means the points
        // are collinear. Example: (1,0), (0,1), (-1,0) give denominator 2, temp1 = temp2 = 0 and
        // temp3 = -2, so the centre is (0,0) and r = √(16/16) = 1.
        double denominator = x1 * (y2 - y3) - y1 * (x2 - x3) + (x2 * y3 - x3 * y2);
        if (Math.Abs(denominator) < 1e-6)
            return false; // 三点共线，无法形成圆

        double temp1 = (x1 * x1 + y1 * y1) * (y3 - y2) + (x2 * x2 + y2 * y2) * (y1 - y3) + (x3 * x3 + y3 * y3) * (y2 - y1);
        double temp2 = (x1 * x1 + y1 * y1) * (x2 - x3) + (x2 * x2 + y2 * y2) * (x3 - x1) + (x3 * x3 + y3 * y3) * (x1 - x2);
        double temp3 = (x1 * x1 + y1 * y1) * (x3 * y2 - x2 * y3) + (x2 * x2 + y2 * y2) * (x1 * y3 - x3 * y1) +
                    (x3 * x3 + y3 * y3) * (x2 * y1 - x1 * y2);
        var cx = -temp1 / (2 * denominator);
        var cy = -temp2 / (2 * denominator);
        radius = Math.Sqrt((temp1 * temp1 + temp2 * temp2 - 4 * denominator * temp3) / (4 * denominator * denominator));

        center = new Pose2D(cx, cy);
        return true;
    }

    /// <summary>
    ///     从指定范围内随机获取索引。
    /// </summary>
    /// <param name="maxIndex">索引的最大值（不包含）</param>
    /// <param name="count">需要随机获取的索引数量</param>
    /// <param name="random">随机数生成器</param>
    /// <returns>随机索引数组</returns>
    private static int[] GetRandomIndices(int maxIndex, int count, Random random)
    {
        // The set discards repeats, so the loop draws until count distinct indices exist. This
        // ends only when maxIndex ≥ count, which the callers' three-point check secures.
        var indices = new HashSet<int>();
        while (indices.Count < count)
        {
            var index = random.Next(0, maxIndex);
            indices.Add(index);
        }

        return indices.ToArray();
    }

    private static string _folder = "RandomPath";
}
