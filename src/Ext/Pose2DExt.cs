/*
 * Geometry helpers for 2D poses: side-of-line tests, clamped point-to-segment projection,
 * averaging, a sideways offset, a line equation and interpolation between poses. ProjectionResult
 * carries the distance, the projection parameter and the nearest pose found by
 * PerpendicularDistance.
 */
using System.Linq;
using Norvilin.Robobase.Geometry;

namespace Norvilin.Robobase.Component.Ext
{
    using System.Numerics;

    public static class Pose2DExt
    {
        /// <summary>
        /// Gives the z-component of the cross product of p1→p2 and p1→p3. It is positive when p3
        /// lies counter-clockwise of that direction and 0 when the three points are collinear. For
        /// example, (0,0), (1,0) and (0,1) give 1·1 − 0·0 = 1.
        /// </summary>
        public static double CrossProduct(this Pose2D p1, Pose2D p2, Pose2D p3)
        {
            return (p2.Position.X - p1.Position.X) * (p3.Position.Y - p1.Position.Y) - (p2.Position.Y - p1.Position.Y) * (p3.Position.X - p1.Position.X);
        }

        /// <summary>
        /// Crosses the heading unit vector (cos, sin) with the offset to the point. For a pose at
        /// the origin facing 0, the point (0,1) gives 1 &gt; 0, which means left. A point exactly
        /// on the heading line returns false from both side tests.
        /// </summary>
        public static bool IsLeftSideOf(this Pose2D point, Pose2D pose)
        {
            var dx = point.Position.X - pose.Position.X;
            var dy = point.Position.Y - pose.Position.Y;
            var cos = System.Math.Cos(pose.Direction);
            var sin = System.Math.Sin(pose.Direction);
            return cos * dy - sin * dx > 0;
        }
        public static bool IsRightSideOf(this Pose2D point, Pose2D pose)
        {
            var dx = point.Position.X - pose.Position.X;
            var dy = point.Position.Y - pose.Position.Y;
            var cos = System.Math.Cos(pose.Direction);
            var sin = System.Math.Sin(pose.Direction);
            return cos * dy - sin * dx < 0;
        }

        /// <summary>
        /// The ratio is the projection parameter along start→end. Below 0 the result is clamped to
        /// the start pose, above 1 to the end pose, and otherwise the foot of the perpendicular is
        /// used. For example, start (0,0), end (2,0) and point (1,1) give ratio 2/4 = 0.5, foot
        /// (1,0) and distance 1. The foot pose takes the point's direction, while the clamped cases
        /// return the endpoint pose unchanged.
        /// </summary>
        public static ProjectionResult PerpendicularDistance(this Pose2D point, Pose2D lineStart, Pose2D lineEnd)
        {
            var pointX = point.Position.X;
            var pointY = point.Position.Y;
            var lineStartX = lineStart.Position.X;
            var lineStartY = lineStart.Position.Y;
            var lineEndX = lineEnd.Position.X;
            var lineEndY = lineEnd.Position.Y;

            var k1 = lineEndX - lineStartX;
            var k2 = lineEndY - lineStartY;
            var n0 = pointX - lineStartX;
            var n1 = pointY - lineStartY;
            // The divisor is zero when the start and end positions coincide. The ratio is then
            // taken as 0, so the distance is measured to the start point.
            var ratio = (k1 * k1 + k2 * k2) == 0 ? 0 : (n0 * k1 + n1 * k2) / (k1 * k1 + k2 * k2); //ratio>=0:perpendicular to start point

            double distance;
            Pose2D interPose;

            if (ratio < 0) //左外
            {
                // Calculate the distance without projecting
                distance = System.Math.Sqrt(System.Math.Pow(pointX - lineStartX, 2) + System.Math.Pow(pointY - lineStartY, 2));
                interPose = lineStart;
            }
            else if(ratio > 1) //右外
            {
                // Calculate the distance without projecting
                distance = System.Math.Sqrt(System.Math.Pow(pointX - lineEndX, 2) + System.Math.Pow(pointY - lineEndY, 2));
                interPose = lineEnd;
            }
            else//内侧
            {
                var projectionX = lineStartX + ratio * k1;
                var projectionY = lineStartY + ratio * k2;
                distance = System.Math.Sqrt(System.Math.Pow(pointX - projectionX, 2) + System.Math.Pow(pointY - projectionY, 2));
                interPose = new Pose2D(projectionX, projectionY, point.Direction);
            }

            return new ProjectionResult
            {
                Distance = distance,
                ProjectionRatio = ratio,
                IntersectionPose = interPose
            };
        }

        public static Pose2D Average(this Pose2D[] poses)
        {
            // An empty array yields the origin with direction 0.
            if (poses.Length == 0) return new Pose2D(0, 0, 0);

            var x = poses.Average(p => p.Position.X);
            var y = poses.Average(p => p.Position.Y);
            // Directions are averaged as plain numbers without wrapping, so 3.1 and −3.1 average
            // to 0.
            var direction = poses.Average(p => p.Direction);
            return new Pose2D(x, y, direction);
        }

        /// <summary>
        /// position沿direction左侧垂直方向移动distance的点
        /// </summary>
        public static Pose2D LateralMove(this Pose2D pose, double distance)
        {
            // Adding π/2 turns the heading to the left. A positive distance moves left and a
            // negative one moves right. For example, facing 0 with distance 2 adds 2 to Y.
            var direction = pose.Direction + System.Math.PI / 2;
            var x = distance * System.Math.Cos(direction);
            var y = distance * System.Math.Sin(direction);
            return new Pose2D(new Vector2(pose.Position.X + (float)x, pose.Position.Y + (float)y), pose.Direction);
        }

        public static Pose2D MiddlePoint(this Pose2D p1, Pose2D p2)
        {
            // Both the position and the direction are plain arithmetic means.
            return new Pose2D((p1.Position + p2.Position) / 2, (p1.Direction + p2.Direction) / 2);
        }

        public static (double a, double b, double c) ConvertToLineEquation(this Pose2D pose, bool isCInRight = true)
        {
            // Yields a x + b y = c for the line through the pose along its heading, with normal
            // (−sin, cos). For example, the pose (1,0) facing π/2 gives a = −1, b ≈ 0 and c = −1,
            // which is the line x = 1. Passing false negates c for the form a x + b y + c = 0.
            var a = -System.Math.Sin(pose.Direction);
            var b = System.Math.Cos(pose.Direction);
            var c = a * pose.Position.X + b * pose.Position.Y;

            if (!isCInRight) return (a, b, -c);

            return (a, b, c);
        }

        /// <summary>
        /// 两个姿态之间的点，intervalM是间隔的长度，isEndInclusive姿态矩阵的输出是否包含终点
        /// </summary>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <param name="intervalM"></param>
        /// <param name="isEndInclusive"></param>
        /// <returns></returns>
        public static Pose2D[] Interpolation(this Pose2D start, Pose2D end, double intervalM, bool isEndInclusive =
            false)
        {
            // The count is the distance divided by the interval, rounded down, and the end pose is
            // excluded by default. For example, a distance of 1.0 with intervalM 0.3 gives 3
            // samples at 0, 1/3 and 2/3 of the way, so the spacing is 0.333 rather than 0.3.
            var number = (int)System.Math.Floor(start.DistanceTo(end) / intervalM);
            return Interpolation(start, end, number, isEndInclusive);
        }
        /// <summary>
        /// 两个姿态之间的点，num是输出的个数
        /// </summary>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <param name="num"></param>
        /// <param name="isEndInclusive"></param>
        /// <returns></returns>
        public static Pose2D[] Interpolation(this Pose2D start, Pose2D end, int num, bool isEndInclusive = false)
        {
            // A num of 0 returns an empty array. A negative num makes the array allocation throw.
            var poses = new Pose2D[num];
            // When the end is included, the step divides by num − 1 so the last sample lands on
            // the end pose. With num = 1 the divisor stays num, so only the start pose is emitted.
            // Otherwise the end pose is never emitted.
            var divisor = isEndInclusive && num > 1 ? num - 1 : num;
            // The heading steps by MathExtend.AngleDifference of the two directions rather than by
            // subtracting them directly.
            var dirDiff = MathExtend.AngleDifference(start.Direction, end.Direction);
            for (int i = 0; i < num; i++)
            {
                var positionX = start.Position.X + (end.Position.X - start.Position.X) * i / divisor;
                var positionY = start.Position.Y + (end.Position.Y - start.Position.Y) * i / divisor;
                var direction = start.Direction + dirDiff * i / divisor;

                poses[i] = new Pose2D(positionX, positionY, direction);
            }

            return poses;
        }
    }
    public class ProjectionResult
    {
        public double Distance { get; set; }
        /// <summary>
        /// True exactly when PerpendicularDistance took its inner branch and returned a
        /// perpendicular foot instead of an endpoint.
        /// </summary>
        public bool IsInside => ProjectionRatio >= 0 && ProjectionRatio <= 1;
        public double ProjectionRatio { get; set; }
        public Pose2D IntersectionPose { get; set; }
    }
}
