/*
 * Holds a latitude, longitude and altitude as mutable doubles. Equality checks each coordinate
 * with the NearlyEqual extension, using double.Epsilon as the margin. The hash combines the three
 * raw double hashes with seed 17 and factor 23.
 */
using System;

namespace Norvilin.Robobase.Component.Driver.Rtk.DataType
{
    [Serializable]
    public class Wgs84
    {
        public Wgs84()
        {

        }
        public Wgs84(double latitude, double longitude, double altitude)
        {
            Latitude = latitude;
            Longitude = longitude;
            Altitude = altitude;
        }

        /// <summary>
        /// Each float is widened to double. The stored values keep only float precision, about
        /// seven significant digits, which is coarser than the double overload.
        /// </summary>
        public Wgs84(float latitude, float longitude, float altitude)
        {
            Latitude = latitude;
            Longitude = longitude;
            Altitude = altitude;
        }


        public double Latitude { get; set; }

        

        public double Longitude { get; set; }

        public double Altitude { get; set; }


        public override string ToString()
        {
            return $"Latitude:{Latitude},Longitude:{Longitude},Altitude:{Altitude}";
        }

        public override bool Equals(object obj)
        {
            // GetType is compared exactly, so a derived class never equals a plain Wgs84 and the
            // cast below cannot fail.
            if (obj == null || this.GetType() != obj.GetType())
            {
                return false;
            }

            // All three coordinates must pass for the points to be equal.
            return (Latitude.NearlyEqual(((Wgs84)obj).Latitude, double.Epsilon)
                && Longitude.NearlyEqual(((Wgs84)obj).Longitude, double.Epsilon)
                && Altitude.NearlyEqual(((Wgs84)obj).Altitude, double.Epsilon));
        }

        public override int GetHashCode()
        {
            // Wrapping arithmetic lets the multiply-and-add overflow silently instead of throwing.
            unchecked
            {
                int hash = 17;
                hash = hash * 23 + Latitude.GetHashCode();
                hash = hash * 23 + Longitude.GetHashCode();
                hash = hash * 23 + Altitude.GetHashCode();
                return hash;
            }
        }
    }
}
