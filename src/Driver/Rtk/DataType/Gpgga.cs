using Mono.Posix;
using Mono.Unix.Native;
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Norvilin.Robobase.Component.Driver.Rtk.DataType
{
    /// <summary>
    /// GPGGA 语句
    /// https://aprs.gids.nl/nmea/
    /// Example:
    /// $GPGGA,145209.00,3722.77420869,N,11853.22350394,W,2,08,1.55,1060.9280,M,-30.8000,M,1.0000,0000*69
    /// 145209.00      hhmmss.ss = UTC of rtk
    /// 3722.77420869  39°48′30″N  ==> DDmm.mmmmmmmmm
    /// N              Northern Latitude
    /// 11853.22350394 123°50′53.4″W ==>DDDmm.mmmmmmmmm
    /// W              Western Longitudde
    /// 2              fix quality
    /// 08             Number of satellites being tracked
    /// 1.55           HDOP
    /// 1060.9280      Altitude, Metres above mean sea level
    /// M              Metres (Altitude units) 
    /// -30.8000       Difference between WGS-84 earth ellipsoid and mean sea level
    /// M              Metres (Geoidal separation units)
    /// 1.0000         The number of seconds since the last update from a DGPS station. 
    ///                Blank (null) fields when not DGPS
    /// 0000           Differential station ID number
    /// </summary>
    [Serializable]
    public class Gpgga
    {
        /// <summary>
        /// Needs exactly 13 comma-terminated fields after "$GPGGA,"; any field may be empty.
        /// </summary>
        private static readonly Regex GpggaPattern = new Regex(@"^(\$GPGGA,){1}(.*?,){13}.*?\*[0-9A-Fa-f]{2}$",RegexOptions.Compiled);

        const double Tolerance = 0.000001;

        public double Latitude { get; set; }

        public double Longitude { get; set; }

        public int FixQuality { get; set; }

        public int NumberOfSatellites { get; set; }

        public double Hdop { get; set; }

        public double Altitude { get; set; }

        public double GeoidalSeparation { get; set; }

        public double AgeOfDgpsData { get; set; }

        /// <summary>
        /// Throws on a wrong format. Returns null when the time field is empty or when fix quality
        /// is not an integer or the position is empty, so callers have to handle both outcomes.
        /// </summary>
        public static Gpgga Parse(string data)
        {
            // Validate GPGGA format
            if (!GpggaPattern.IsMatch(data))
            {
                throw new ArgumentException("Invalid GPGGA data format.", nameof(data));
            }

            // Split the data into fields
            string[] parts = data.Split(',');
            
            var gpgga = new Gpgga();
            if (string.IsNullOrEmpty(parts[1]))
                return null;
            // Fix quality and position are tried first so that a fix-less sentence gives null
            // instead of an exception; the fields below can still throw when they are empty.
            if (!int.TryParse(parts[6],out var fixQuality) || parts[2] == "" || parts[4] == "")
            {
                return null;
            }
            gpgga.Latitude = ParseLatitude(parts[2], parts[3]);
            gpgga.Longitude = ParseLongitude(parts[4], parts[5]);
            gpgga.FixQuality = int.Parse(parts[6]);
            gpgga.NumberOfSatellites = int.Parse(parts[7]);
            gpgga.Hdop = double.Parse(parts[8]);
            gpgga.Altitude = double.Parse(parts[9]);
            // Field 10 holds the altitude unit 'M' and is skipped, as is field 12.
            gpgga.GeoidalSeparation = double.Parse(parts[11]);
            // An empty age field means no DGPS data and is stored as 0.
            gpgga.AgeOfDgpsData =parts[13]!=""? double.Parse(parts[13]):0;

            return gpgga;
        }
        private static DateTime ParseTime(string hhmmss)
        {
            int hours = int.Parse(hhmmss.Substring(0, 2));
            int minutes = int.Parse(hhmmss.Substring(2, 2));
            int seconds = int.Parse(hhmmss.Substring(4, 2));

            return new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, hours, minutes, seconds);
        }

        private static double ParseLatitude(string lat, string ns)
        {
            // Expects ddmm.mmmm. For example, "3722.7742" gives 37 + 22.7742/60 ≈ 37.37957.
            double latitude = double.Parse(lat.Substring(0, 2));
            double minutes = double.Parse(lat.Substring(2));

            // Any hemisphere letter other than "N", including an empty one, makes the value
            // negative.
            return (ns == "N" ? 1 : -1) * (latitude + minutes / 60);
        }

        private static double ParseLongitude(string lon, string ew)
        {
            // Expects dddmm.mmmm. For example, "11853.2235" gives 118 + 53.2235/60 ≈ 118.88706.
            double longitude = double.Parse(lon.Substring(0, 3));
            double minutes = double.Parse(lon.Substring(3));

            return (ew == "E" ? 1 : -1) * (longitude + minutes / 60);
        }

        /// <summary>
        /// Checks the format and then compares the XOR of the text between '$' and '*' with the two
        /// hex digits after '*'.
        /// </summary>
        public static bool IsValidate(string data)
        {
            if (!GpggaPattern.IsMatch(data))
            {
                return false;

            }
            int checksumIndex = data.IndexOf('*');
            byte calculatedChecksum = CalculateChecksum(data.Substring(1, checksumIndex - 1));
            byte providedChecksum = Convert.ToByte(data.Substring(checksumIndex + 1, 2), 16);

            return calculatedChecksum == providedChecksum;
        }


        /// <summary>
        /// This one is public because GpggaSerializer also uses it. A character above 255 makes
        /// Convert.ToByte throw.
        /// </summary>
        public static byte CalculateChecksum(string data)
        {
            byte checksum = 0;
            foreach (char c in data)
            {
                checksum ^= Convert.ToByte(c);
            }

            return checksum;
        }

        public override string ToString()
        {
            return $"Latitude: {Latitude:F11}, Longitude: {Longitude:F11}, FixQuality: {FixQuality}, " +
                   $"NumberOfSatellites: {NumberOfSatellites}, Hdop: {Hdop}, Altitude: {Altitude}, " +
                   $"GeoidalSeparation: {GeoidalSeparation}, AgeOfDgpsData: {AgeOfDgpsData}";
        }
        public Wgs84 GetWgs84()
        {
            return new Wgs84 { Latitude = Latitude, Longitude = Longitude, Altitude = Altitude };
        }

        /// <summary>
        /// Floating-point fields match within 1e-6 and integer fields must match exactly; the hash
        /// uses the exact values.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is Gpgga other))
                return false;

            return Math.Abs(Latitude - other.Latitude) < Tolerance &&
                   Math.Abs(Longitude - other.Longitude) < Tolerance &&
                   FixQuality == other.FixQuality &&
                   NumberOfSatellites == other.NumberOfSatellites &&
                   Math.Abs(Hdop - other.Hdop) < Tolerance && 
                   Math.Abs(Altitude - other.Altitude) < Tolerance && 
                   Math.Abs(GeoidalSeparation - other.GeoidalSeparation) < Tolerance && 
                   Math.Abs(AgeOfDgpsData - other.AgeOfDgpsData) < Tolerance;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hash = 17;
                hash = hash * 23 + Latitude.GetHashCode();
                hash = hash * 23 + Longitude.GetHashCode();
                hash = hash * 23 + FixQuality.GetHashCode();
                hash = hash * 23 + NumberOfSatellites.GetHashCode();
                hash = hash * 23 + Hdop.GetHashCode();
                hash = hash * 23 + Altitude.GetHashCode();
                hash = hash * 23 + GeoidalSeparation.GetHashCode();
                hash = hash * 23 + AgeOfDgpsData.GetHashCode();
                return hash;
            }
        }
    }

}
