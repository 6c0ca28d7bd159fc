/*
 * Builds Ld19Message values from a scan given either as Cartesian poses, which are first converted
 * to polar form, or as polar points. Each point keeps only its radius, paired with the intensity
 * at the same index. The start and end angles come from the Theta of the first and last point.
 * LdPoint is the distance and intensity pair stored in the message, and it compares equal within a
 * small tolerance.
 */
using Norvilin.Robobase.Geometry;
using Norvilin.Robobase.Component.Coordinate.DataType;
using System.Linq;


namespace Norvilin.Robobase.Component.Driver.Lidar.DataType
{
    public static class Ld19MessageFactory
    {
        /// <summary>
        /// poses and intensity are matched by index, so intensity needs at least as many entries as
        /// poses, or the Select throws. An empty poses array throws when polarCoordinates[0] is
        /// read.
        /// </summary>
        public static Ld19Message FromPose2D(Pose2D[] poses, double[] intensity, double angular, uint captureTimeMs)
        {
            var polarCoordinates = poses.Select(p => PolarFactory.MakePolarCoordinate(p)).ToArray();
            // Per-point angles are dropped after this, so the input order alone fixes StartAngle
            // and EndAngle. A reversed scan gives StartAngle greater than EndAngle.
            var startAngle = polarCoordinates[0].Theta;
            var endAngle = polarCoordinates[polarCoordinates.Length - 1].Theta;
            var data = polarCoordinates.Select((p, i) => new LdPoint { distance = p.Radius, intensity = intensity[i] }).ToArray();
            return new Ld19Message
            {
                Angular = angular,
                StartAngle = startAngle,
                EndAngle = endAngle,
                LdPointsRaw = data,
                CaptureTimeMs = captureTimeMs
            };
        }
        
        /// <summary>
        /// Does the same as FromPose2D but skips the Cartesian-to-polar conversion. It has the same
        /// index pairing and the same failure on empty input.
        /// </summary>
        public static Ld19Message FromPolar(PolarPoint[] polar, double[] intensity, double angular, uint captureTimeMs)
        {
            var startAngle = polar[0].Theta;
            var endAngle = polar[polar.Length - 1].Theta;
            var data = polar.Select((p, i) => new LdPoint { distance = p.Radius, intensity = intensity[i] }).ToArray();
            return new Ld19Message
            {
                Angular = angular,
                StartAngle = startAngle,
                EndAngle = endAngle,
                LdPointsRaw = data,
                CaptureTimeMs = captureTimeMs
            };
        }
    }
    
    public class LdPoint
    {

        public double distance;
        
        public double intensity;

        /// <summary>
        /// Two points are equal when both distance and intensity differ by no more than 0.0001, as
        /// judged by MathExtend.NearlyEqual.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            var other = (LdPoint)obj;
            return MathExtend.NearlyEqual(distance, other.distance, 0.0001) && MathExtend.NearlyEqual(intensity, other.intensity, 0.0001);
        }

        public override int GetHashCode()
        {
            // Mixes the exact hash codes of both fields: (17 * 23 + h(distance)) * 23 +
            // h(intensity).
            return (((17 * 23)  + distance.GetHashCode())* 23) + intensity.GetHashCode();
        }
        
        public override string ToString()
        {
            return $"Distance: {distance}, Intensity: {intensity}";
        }
    }
}
