/*
 * Intersects a line through a pose, perpendicular to its heading, with a segment by solving pose +
 * t·d = start + s·(end − start) with Cramer's rule. Because d is a unit vector, t is the signed
 * distance in metres along it, and s in [0,1] keeps the hit on the segment. The public variants
 * differ only in which side and which sign of t they accept. Each returns NaN and a null pose when
 * there is no hit, and the hit pose takes the segment's heading.
 */
using System;
using Norvilin.Robobase.Geometry;

namespace Norvilin.Robobase.Component.Algorithm.LidarDetection.Tools.Analytical
{
    public class LinearEquationKits
    {
        public static double PerpendicularLineIntersection(Pose2D lineStart, Pose2D lineEnd, Pose2D pose, out Pose2D intersectPose)
        {
            intersectPose = null;
            double x1 = lineStart.Position.X;
            double y1 = lineStart.Position.Y;
            double x2 = lineEnd.Position.X;
            double y2 = lineEnd.Position.Y;
            double x3 = pose.Position.X;
            double y3 = pose.Position.Y;
            double angle = pose.Direction;
            double dx1 = x2 - x1, dy1 = y2 - y1;
            // (−sin θ, cos θ) is the heading rotated 90° to the left; t may be negative here, so
            // hits on both sides count. Example: pose (0,0) with heading 0 and segment
            // (−1,2)→(1,2) give t = 2, s = 0.5 and a hit at (0,2) with heading 0.
            double dx2 = -Math.Sin(angle), dy2 = Math.Cos(angle);
            double dx3 = x1 - x3, dy3 = y1 - y3;

            if (SolveLinearEquations(dx1, dy1, dx2, dy2, dx3, dy3, out var t, out var s) && s >= 0 && s <= 1)
            {
                double intersectionX = x3 + t * dx2;
                double intersectionY = y3 + t * dy2;
                intersectPose = new Pose2D(intersectionX, intersectionY, Math.Atan2(dy1, dx1));
                return t;
            }
            return double.NaN;
        }

        public static double LeftRayLineIntersection(Pose2D lineStart, Pose2D lineEnd, Pose2D pose, out Pose2D intersectPose)
        {
            intersectPose = null;
            double x1 = lineStart.Position.X;
            double y1 = lineStart.Position.Y;
            double x2 = lineEnd.Position.X;
            double y2 = lineEnd.Position.Y;
            double x3 = pose.Position.X;
            double y3 = pose.Position.Y;
            double angle = pose.Direction;
            double dx1 = x2 - x1, dy1 = y2 - y1;
            double dx2 = -Math.Sin(angle), dy2 = Math.Cos(angle);
            double dx3 = x1 - x3, dy3 = y1 - y3;

            // t ≥ 0 limits this to the left half-line.
            if (SolveLinearEquations(dx1, dy1, dx2, dy2, dx3, dy3, out var t, out var s) && s >= 0 && s <= 1 && t >= 0)
            {
                double intersectionX = x3 + t * dx2;
                double intersectionY = y3 + t * dy2;
                intersectPose = new Pose2D(intersectionX, intersectionY, Math.Atan2(dy1, dx1));
                return t;
            }
            return double.NaN;
        }

        public static double RightRayLineIntersection(Pose2D lineStart, Pose2D lineEnd, Pose2D pose, out Pose2D intersectPose)
        {
            intersectPose = null;
            double x1 = lineStart.Position.X;
            double y1 = lineStart.Position.Y;
            double x2 = lineEnd.Position.X;
            double y2 = lineEnd.Position.Y;
            double x3 = pose.Position.X;
            double y3 = pose.Position.Y;
            double angle = pose.Direction;
            double dx1 = x2 - x1, dy1 = y2 - y1;
            double dx2 = Math.Sin(angle), dy2 = -Math.Cos(angle);
            double dx3 = x1 - x3, dy3 = y1 - y3;

            if (SolveLinearEquations(dx1, dy1, dx2, dy2, dx3, dy3, out var t, out var s) && s >= 0 && s <= 1 && t >= 0)
            {
                double intersectionX = x3 + t * dx2;
                double intersectionY = y3 + t * dy2;
                intersectPose = new Pose2D(intersectionX, intersectionY, Math.Atan2(dy1, dx1));
                // The ray points right, (sin θ, −cos θ), so the accepted t ≥ 0 is negated:
                // right-side distances come back negative, matching the left-positive sign of the
                // other two methods.
                return -t;
            }
            return double.NaN;
        }

        public static bool SolveLinearEquations(double dx1, double dy1, double dx2, double dy2, double dx3, double dy3, out double t, out double s)
        {
            double det = dx2 * dy1 - dy2 * dx1;
            // det is the cross product of the ray and segment directions. Because the ray
            // direction is unit length, |det| equals the segment length times the sine of the
            // angle between them, so near-parallel and very short segments are both rejected.
            if (Math.Abs(det) < 1e-6)
            {
                t = s = double.NaN;
                return false;
            }

            t = (dx3 * dy1 - dy3 * dx1) / det;
            s = (dx3 * dy2 - dy3 * dx2) / det;
            return true;
        }
    }
}
