// Part of the stand-in of the Robobase host geometry: a planar pose (position in metres, heading in radians).
using System.Numerics;

namespace Norvilin.Robobase.Geometry
{
    /// <summary>
    /// Planar pose: Position (x, y) and Direction, the heading in radians measured counter-clockwise
    /// from the x axis. A mutable reference type; Equals compares values.
    /// </summary>
    [Serializable]
    public class Pose2D
    {
        // Kept as plain floats so BinaryFormatter never has to serialize a Vector2.
        private float _x;
        private float _y;

        public Vector2 Position
        {
            get => new Vector2(_x, _y);
            set { _x = value.X; _y = value.Y; }
        }

        public double Direction { get; set; }

        public Pose2D()
        {
        }

        public Pose2D(double x, double y, double direction = 0)
        {
            _x = (float)x;
            _y = (float)y;
            Direction = direction;
        }

        public Pose2D(Vector2 position, double direction)
        {
            Position = position;
            Direction = direction;
        }

        /// <summary>A new pose at the origin with heading 0 on every call.</summary>
        public static Pose2D Zero => new Pose2D(0, 0, 0);

        public Pose2D Copy() => new Pose2D(Position, Direction);

        public double DistanceTo(Pose2D other)
        {
            double dx = other._x - _x;
            double dy = other._y - _y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>The pose moved distance along its own heading (negative moves backwards).</summary>
        public Pose2D MoveForward(double distance)
        {
            return new Pose2D(_x + distance * Math.Cos(Direction), _y + distance * Math.Sin(Direction), Direction);
        }

        /// <summary>Signed heading change from this pose to other, in (-π, π]; positive is counter-clockwise.</summary>
        public double DirectionAngleTo(Pose2D other) => MathExtend.NormalizeRadian(other.Direction - Direction);

        /// <summary>
        /// Interpolates from start (t = 0) to end (t = 1): position linearly, heading along the shorter
        /// arc; the heading is normalized to (-π, π].
        /// </summary>
        public static Pose2D Slerp(Pose2D start, Pose2D end, double t)
        {
            var position = Vector2.Lerp(start.Position, end.Position, (float)t);
            var direction = start.Direction + MathExtend.NormalizeRadian(end.Direction - start.Direction) * t;
            return new Pose2D(position, MathExtend.NormalizeRadian(direction));
        }

        /// <summary>A pose uniformly distributed over the disc of the given radius around center, with a uniform heading in [-π, π).</summary>
        public static Pose2D GetRandomPose2D(Vector2 center, double radius)
        {
            var r = radius * Math.Sqrt(Random.Shared.NextDouble());
            var angle = 2 * Math.PI * Random.Shared.NextDouble();
            var direction = -Math.PI + 2 * Math.PI * Random.Shared.NextDouble();
            return new Pose2D(center.X + r * Math.Cos(angle), center.Y + r * Math.Sin(angle), direction);
        }

        public override bool Equals(object obj)
        {
            return obj is Pose2D other && _x.Equals(other._x) && _y.Equals(other._y) && Direction.Equals(other.Direction);
        }

        public override int GetHashCode() => HashCode.Combine(_x, _y, Direction);

        public override string ToString() => $"X:{_x}, Y:{_y}, Direction:{Direction}";
    }
}
