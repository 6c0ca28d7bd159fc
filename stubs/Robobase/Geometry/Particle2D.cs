// Part of the stand-in of the Robobase host geometry: one weighted pose hypothesis of a particle filter.
using MathNet.Numerics.Distributions;

namespace Norvilin.Robobase.Geometry
{
    [Serializable]
    public class Particle2D
    {
        public Pose2D Pose { get; set; }
        public double Weight { get; set; }

        public Particle2D()
        {
        }

        public Particle2D(Pose2D pose, double weight)
        {
            Pose = pose;
            Weight = weight;
        }

        public Particle2D(double x, double y, double direction, double weight)
            : this(new Pose2D(x, y, direction), weight)
        {
        }

        /// <summary>
        /// A particle drawn around center: x and y each Gaussian with standard deviation posSigma, the
        /// heading Gaussian with standard deviation angleSigma (normalized to (-π, π]).
        /// </summary>
        public static Particle2D GetRandomParticle(Pose2D center, float posSigma, float angleSigma, double weight)
        {
            var x = Normal.Sample(Random.Shared, center.Position.X, posSigma);
            var y = Normal.Sample(Random.Shared, center.Position.Y, posSigma);
            var direction = Normal.Sample(Random.Shared, center.Direction, angleSigma);
            return new Particle2D(x, y, MathExtend.NormalizeRadian(direction), weight);
        }

        public override string ToString() => $"Pose: {Pose}, Weight: {Weight}";
    }
}
