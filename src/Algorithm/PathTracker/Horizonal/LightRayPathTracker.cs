/*
 * Computes a signed turning radius for following a path. Around a point ahead of the robot, it
 * finds the earliest and latest search-path samples inside a circle, extends the headings at those
 * samples until they cross the circle, and converts the angle turned between the two crossings
 * into a radius published on OutputPathRadius. Path, track-signal and track-index messages only
 * update state. A position message runs the computation only when a path with nonzero spacing, a
 * nonnegative track index and an active tracking flag are all present. The static helpers are
 * chained in order: GenerateSearchPath, GetAheadCenter, SearchStartAndEndIndexInCircle,
 * CalculateRayCircleIntersectPoint twice, then DirectedAngleBetweenPose.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Coordinate.Frenet;
using Norvilin.Robobase.Component.Coordinate.Tools;
using Norvilin.Robobase.Geometry;

namespace Norvilin.Robobase.Component.Algorithm.PathTracker.Horizonal
{
    [Serializable]
    public class LightRayPathTracker : BaseComponent
    {
        public InputPort<Stamp<Pose2D>> InputCurPos = new InputPort<Stamp<Pose2D>>();

        public InputPort<Stamp<Pose2D[]>> InputTargetPath = new InputPort<Stamp<Pose2D[]>>();

        public InputPort<Stamp<int>> InputTrackIndex = new InputPort<Stamp<int>>();

        public InputPort<Stamp<bool>> InputTrackSignal = new InputPort<Stamp<bool>>();

        public OutputPort<Stamp<Trigger>> OutputIntersectFindFailed = new OutputPort<Stamp<Trigger>>();

        public OutputPort<Stamp<double>> OutputPathRadius = new OutputPort<Stamp<double>>();

        /// <summary>
        /// OnEnable casts both properties to double, matching the types declared here; until it
        /// runs, the field defaults of 2 and 1 apply.
        /// </summary>
        public LightRayPathTracker()
        {
            Constraints.Add(new Constraint()
            {
                Type = ConstraintType.PropertyExisted,
                PropertyName = "LookAheadDistant",
                PropertyType = typeof(double),
                Required = true
            });

            Constraints.Add(new Constraint()
            {
                Type = ConstraintType.PropertyExisted,
                PropertyName = "CircleRadius",
                PropertyType = typeof(double),
                Required = true
            });
        }

        protected override void OnEnable()
        {
            _lookAheadDistant = (double)GetProperty("LookAheadDistant");
            _circleRadius = (double)GetProperty("CircleRadius");
        }

        public override async Task ExecuteAsync(CancellationToken token)
        {
            Task readTargetPath = InputTargetPath.WaitToReadAsync(token);
            Task readCurPos = InputCurPos.WaitToReadAsync(token);
            Task readTrackIndex = InputTrackIndex.WaitToReadAsync(token);
            Task readTrackSignal = InputTrackSignal.WaitToReadAsync(token);
            Task[] tasks = { readTargetPath, readCurPos, readTrackIndex, readTrackSignal };
            tasks.Shuffle();

            Task task = await Task.WhenAny(tasks);

            if (task == readTargetPath)
            {
                var targetPath = await InputTargetPath.ReadAsync(token);
                // Paths with fewer than two points are ignored and the previous path stays in use.
                if (targetPath.Data.Length < 2) return;
                _targetPath = targetPath.Data;

                var frenetBase = new FrenetBase(_targetPath);
                _targetInterval = frenetBase.AverageDistanceBetweenRefPoints();
                // The track index is cleared, so positions are ignored until an index arrives for
                // the new path. A zero average spacing is logged and then also blocks positions.
                _trackIndex = -1;
                if (_targetInterval == 0) TestKit.Logger.Error("Target path is errorType or not set!!");
            }
            else if (task == readTrackSignal)
            {
                var signal = await InputTrackSignal.ReadAsync(token);
                _isTracking = signal.Data;
                // Turning tracking off drops the path and the index, so resuming needs a new path
                // and a new index as well as a true signal.
                if (!_isTracking)
                {
                    _targetPath = null;
                    _trackIndex = -1;
                }
            }
            else if (task == readTrackIndex)
            {
                var trackIndex = await InputTrackIndex.ReadAsync(token);
                _trackIndex = trackIndex.Data;
            }
            else if (task == readCurPos)
            {
                var cp = (await InputCurPos.ReadAsync(token)).Data;
                if (_targetPath == null) return;
                if (_trackIndex < 0) return;
                if (_targetInterval == 0) return;
                if (!_isTracking) return;
                // Samples are counted on each side of the track index to cover the circle radius
                // and the look-ahead distance, plus 5 spare. For example, radius 2, look-ahead 1
                // and spacing 0.1 give 20 + 10 + 5 = 35.
                var maxSearchCount = Convert.ToInt32(_circleRadius / _targetInterval) + Convert.ToInt32(_lookAheadDistant / _targetInterval) + 5;
                var searchPath = GenerateSearchPath(_targetPath, _trackIndex, maxSearchCount, _targetInterval).ToArray();
                // centerIndex counts positions in searchPath, not in _targetPath, because
                // GetAheadCenter projects onto the search path.
                var (lookAheadCenter, centerIndex) = GetAheadCenter(searchPath, _lookAheadDistant, cp);
                var foundStartEnd = SearchStartAndEndIndexInCircle(out var startIdx,
                                                                   out var endIdx,
                                                                   searchPath,
                                                                   _circleRadius,
                                                                   lookAheadCenter,
                                                                   centerIndex);
                // This also covers the case where projection failed and centerIndex is -1.
                if (!foundStartEnd)
                {
                    await OutputIntersectFindFailed.WriteAsync(StampFactory.Make(new Trigger()), token);
                    return;
                }

                var localLookAheadCenter = CoordinateTransform2D.GlobalToLocal(cp, lookAheadCenter);
                var localStart = CoordinateTransform2D.GlobalToLocal(cp, searchPath[startIdx]);
                var localEnd = CoordinateTransform2D.GlobalToLocal(cp, searchPath[endIdx]);
                // Sign -1 selects the smaller root, the crossing back along the start sample's
                // heading. Sign +1 selects the larger root, the crossing forward along the end
                // sample's heading.
                var intersectPoint1 = CalculateRayCircleIntersectPoint(localLookAheadCenter, _circleRadius, localStart, -1);
                var intersectPoint2 = CalculateRayCircleIntersectPoint(localLookAheadCenter, _circleRadius, localEnd, 1);
                var includedAngle = DirectedAngleBetweenPose(localLookAheadCenter, intersectPoint1, intersectPoint2);
                // Radius is R / tan(angle/2). For example, circle radius 2 and angle π/4 give 2 /
                // 0.414 ≈ 4.83. The sign follows the turn direction, and a zero angle gives an
                // infinite radius.
                var radius = _circleRadius / Math.Tan(includedAngle / 2);
                await OutputPathRadius.WriteAsync(StampFactory.Make(radius), token);
            }
        }

        /// <summary>
        /// When trackIndex lies inside the path, this returns 2·maxSearchCount + 1 poses centred on
        /// it, padding with synthetic poses where the path runs out. For example, 100 points, index
        /// 10 and count 35 give 25 padded poses followed by path points 0..45. A 3-point path with
        /// index 1 gets 34 padded poses on each side.
        /// </summary>
        public static List<Pose2D> GenerateSearchPath(Pose2D[] targetPath,
                                                      int trackIndex,
                                                      int maxSearchCount,
                                                      double interval)
        {
            var expectedPointBefore = Math.Max(0, maxSearchCount - trackIndex);
            var actPointBefore = expectedPointBefore;

            var expectedPointAfter = Math.Max(0, maxSearchCount - (targetPath.Length - 1 - trackIndex));
            var actPointAfter = expectedPointAfter;

            // Padding poses step along the heading of the first and last path pose at the given
            // spacing, backward before the start and forward past the end.
            var before = Enumerable.Range(1, actPointBefore).Select(i => targetPath[0].MoveForward(-i * interval));
            var after = Enumerable.Range(1, actPointAfter).Select(i => targetPath.Last().MoveForward(i * interval));
            // Skip drops path points lying more than maxSearchCount before trackIndex. Take then
            // stops so that padding plus real points stays at 2·maxSearchCount + 1.
            var mid = targetPath.Skip(Math.Max(0, trackIndex - maxSearchCount + actPointBefore)).Take(2 * maxSearchCount + 1 - actPointBefore - actPointAfter);
            // The backward poses were produced nearest-first, so they are reversed to keep the
            // whole list ordered along the path.
            return before.Reverse().Concat(mid).Concat(after).ToList();
        }

        /// <summary>
        /// The centre is the current pose moved along its own heading, not a point on the route.
        /// Its index is the rounded Frenet X, which is a fractional path index. It is -1 when
        /// projection fails.
        /// </summary>
        public static (Pose2D lookAheadCenter, int centerIndex) GetAheadCenter(Pose2D[] path,
                                                                               double aheadDistant,
                                                                               Pose2D curPose)
        {
            var frenetBase = new FrenetBase(path);
            var lookAheadCenter = curPose.MoveForward(aheadDistant);
            var found = frenetBase.CartesianToFrenet(lookAheadCenter, out var nearCur);
            if (!found) return (lookAheadCenter, -1);
            return (lookAheadCenter, Convert.ToInt32(nearCur.Position.X));
        }

        /// <summary>
        /// Scans indices 0..centerIndex for the first sample within radius and centerIndex onward
        /// for the last such sample. The two can therefore lie far apart even if samples between
        /// them leave the circle. A side with no hit yields -1, and the method returns true only
        /// when both sides hit. A centerIndex of -1 empties the left part, so the search fails.
        /// </summary>
        public static bool SearchStartAndEndIndexInCircle(out int startIdx,
                                                          out int endIdx,
                                                          Pose2D[] path,
                                                          double radius,
                                                          Pose2D centerPose,
                                                          int centerIndex)
        {
            var left = path.Take(centerIndex + 1).Select((point, index) => new { point, index });
            var startItem = left.FirstOrDefault(item => centerPose.DistanceTo(item.point) <= radius);

            // Select numbers from zero after Skip, so centerIndex is added back to give searchPath
            // positions. centerIndex itself belongs to both halves.
            var right = path.Skip(centerIndex).Select((point, index) => new { point, index = index + centerIndex });
            var endItem = right.LastOrDefault(item => centerPose.DistanceTo(item.point) <= radius);

            startIdx = startItem?.index ?? -1;
            endIdx = endItem?.index ?? -1;
            return startItem != null && endItem != null;
        }

        /// <summary>
        /// Solves |p + t·d − centre|² = radius² for the ray from pose along its heading. Here a =
        /// |d|², about 1 because d is a unit vector in single precision.
        /// </summary>
        public static Pose2D CalculateRayCircleIntersectPoint(Pose2D center, double radius, Pose2D pose, int discriminantSign)
        {
            var cx = center.Position.X;
            var cy = center.Position.Y;

            var point = pose.Position;
            var rayDirection = new Vector2(Convert.ToSingle(Math.Cos(pose.Direction)),
                                           Convert.ToSingle(Math.Sin(pose.Direction)));

            var a = rayDirection.X * rayDirection.X + rayDirection.Y * rayDirection.Y;
            var b = 2 * (rayDirection.X * (point.X - cx) + rayDirection.Y *
                         (point.Y - cy));
            var c = (point.X - cx) * (point.X - cx) + (point.Y - cy) *
                (point.Y - cy) - radius * radius;
            var discriminant = b * b - 4 * a * c;

            // With no real root the method returns null; with an exact zero discriminant it
            // returns the input pose unchanged.
            if (discriminant < 0)
            {
                //射线不与圆相交
                return null;
            }
            else if (discriminant == 0)
            {
                //射线与圆相切（只有一个交点）
                return pose;
            }
            else
            {
                //射线与圆相交
                double t = (-b + Math.Sqrt(discriminant) * discriminantSign) / (2 * a);
                // t is the chosen root: sign -1 picks the smaller, +1 the larger. When the ray
                // origin is inside the circle the constant term is at most 0, so the roots
                // straddle zero and lie behind and ahead of the pose. The result keeps the ray
                // heading.
                var intersectionX = point.X + t * rayDirection.X;
                var intersectionY = point.Y + t * rayDirection.Y;
                return new Pose2D(intersectionX, intersectionY, pose.Direction);
            }
        }

        /// <summary>
        /// Returns the signed turn, in radians within [-π, π], from direction start→centre to
        /// direction centre→end, with counterclockwise turns positive. For example, start (-1,0),
        /// centre (0,0) and end (1,1) give π/4.
        /// </summary>
        public static double DirectedAngleBetweenPose(Pose2D center, Pose2D startPose, Pose2D endPos)
        {
            var pc = new Vector2(center.Position.X, center.Position.Y);
            var s = new Vector2(startPose.Position.X, startPose.Position.Y);
            var e = new Vector2(endPos.Position.X, endPos.Position.Y);

            var vectorA = pc - s;
            var vectorB = e - pc;

            // The cosine is clamped to [-1, 1] so that rounding cannot push Acos outside its
            // domain and return NaN.
            var rad =
                (float)Math.Acos(Convert.ToSingle(MathExtend.Clamp(Vector2.Dot(vectorA, vectorB) / (vectorA.Length() * vectorB.Length()),
                                                                   -1,
                                                                   1)));

            // The test is the negated cross product A×B, so clockwise turns, where A×B < 0, get a
            // negative angle.
            if (vectorB.X * vectorA.Y - vectorA.X * vectorB.Y > 0) rad = -rad;
            return rad;
        }

        private double _targetInterval;
        private Pose2D[] _targetPath;
        private bool _isTracking;
        private double _circleRadius = 2;
        private double _lookAheadDistant = 1;
        private int _trackIndex = -1;
    }
}
