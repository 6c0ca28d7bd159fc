/*
 * Turns $GPRMC sentences into a UTC timestamp, status, signed latitude and longitude, speed,
 * course and magnetic variation. IsValidate matches the pattern and then compares the XOR of the
 * characters between "$" and "*" with the two hex digits after "*". Parse matches the same pattern
 * but does not check the checksum. After the pattern passes, Parse converts the fields directly,
 * so an empty or malformed field makes it throw.
 */
using System;
using System.Text.RegularExpressions;

namespace Norvilin.Robobase.Component.Driver.Rtk.DataType
{
    /// <summary>
    /// GPRMC 语句
    ///https://aprs.gids.nl/nmea/
    ///  Example:
    ///  $GPRMC,225446.00,A,4916.6189216,N,12311.1337387,W,000.5,054.7,191194,020.3,E*68
    ///
    ///       225446.00    hhmmss.ss = UTC of rtk
    ///       A            A = active, V = Void
    ///       4916.6189216 49° 16.6189216' N
    ///       N            Latitude N = North, S = South
    ///       12311.1337387123° 11.1337387' W
    ///       W            Longitude E = East, W = West
    ///       000.5        Speed over ground, Knots
    ///       054.7        Course Made Good, True
    ///       191194       ddmmyy
    ///       020.3        Magnetic Variation
    ///       E            E = East or W = West
    ///       *68          mandatory rtk integrity status            
    /// https://receiverhelp.trimble.com/oem-gnss/index.html?GPRMC.htm
    /// </summary>
    [Serializable]
    public class Gprmc
    {
        /// <summary>
        /// Matches only sentences with a six-digit time (optionally with fractional seconds) and status 'A';
        /// sentences marked void fail here, so Status is always "A" after parsing.
        /// </summary>
        private static readonly Regex GprmcPattern = new Regex(@"^(\$GPRMC,)(\d{6}(?:\.\d+)?,)(A,).*?(\*[0-9A-Fa-f]{2})$",RegexOptions.Compiled);


        /// <summary>
        /// Built from the time field and the date field as UTC. Any fractional seconds are dropped.
        /// </summary>
        public DateTime Datetimestamp { get; set; }

        public string Status { get; set; }

        public double Latitude { get; set; }

        public double Longitude { get; set; }

        public double SpeedOverGround { get; set; }

        public double CourseOverGround { get; set; }

        public double MagneticVariation { get; set; }

        public static Gprmc Parse(string data)
        {
            
            if (!GprmcPattern.IsMatch(data))
            {
                
                throw new ArgumentException("Invalid GPRMC data format.", nameof(data));
            }

            string[] parts = data.Split(',');
            var gprmc = new Gprmc();

            // Parse individual fields
            int hours = int.Parse(parts[1].Substring(0, 2));
            // The split fields are: 1 time, 2 status, 3 and 4 latitude and hemisphere, 5 and 6
            // longitude and hemisphere, 7 speed, 8 course, 9 date and 10 variation. Field 11 still
            // has "*hh" attached.
            int minutes = int.Parse(parts[1].Substring(2, 2));
            int seconds = int.Parse(parts[1].Substring(4, 2));
            int day = int.Parse(parts[9].Substring(0, 2));
            int month = int.Parse(parts[9].Substring(2, 2));
            // The two-digit year always maps into 2000–2099. Example: date "191194" gives day 19,
            // month 11 and year 2000 + 94 = 2094, and time "225446.00" gives 22:54:46.
            int year = 2000 + int.Parse(parts[9].Substring(4, 2));
            gprmc.Datetimestamp = new DateTime(year, month, day, hours, minutes, seconds, DateTimeKind.Utc);
            // This is always "A", since the pattern only accepts that status.
            gprmc.Status = parts[2];
            // Example: "4916.6189216","N" gives 49 + 16.6189216/60 ≈ 49.276982. Any hemisphere
            // other than "N" makes the value negative.
            gprmc.Latitude = ParseLatitude(parts[3], parts[4]);
            // Example: "12311.1337387","W" gives -(123 + 11.1337387/60) ≈ -123.185562. Only "E"
            // keeps the value positive.
            gprmc.Longitude = ParseLongitude(parts[5], parts[6]);
            // These parses use the current culture's number format, unlike Gnhdt, which passes the
            // invariant culture.
            gprmc.SpeedOverGround = double.Parse(parts[7]);
            gprmc.CourseOverGround = double.Parse(parts[8]);
            // An empty variation field gives 0. Its E/W letter in field 11 is not read, so the
            // sign comes only from the number itself.
            gprmc.MagneticVariation = parts[10] != "" ? double.Parse(parts[10]) : 0;

            return gprmc;
        }

        private static double ParseLatitude(string lat, string ns)
        {
            // The latitude field must carry two degree digits. A field shorter than two characters
            // makes Substring throw.
            double latitude = double.Parse(lat.Substring(0, 2));
            double minutes = double.Parse(lat.Substring(2));

            return (ns == "N" ? 1 : -1) * (latitude + minutes / 60);
        }

        private static double ParseLongitude(string lon, string ew)
        {
            // Three degree digits are taken here, so a longitude field has to be zero-padded, as
            // in "00530.0".
            double longitude = double.Parse(lon.Substring(0, 3));
            double minutes = double.Parse(lon.Substring(3));

            return (ew == "E" ? 1 : -1) * (longitude + minutes / 60);
        }
        public static bool IsValidate(string data)
        {
            if (!GprmcPattern.IsMatch(data))
            {
                return false;

            }
            int checksumIndex = data.IndexOf('*');
            // The start index 1 and length checksumIndex - 1 exclude the "$" and the "*" from the
            // XOR.
            byte calculatedChecksum = CalculateChecksum(data.Substring(1, checksumIndex - 1));
            byte providedChecksum = Convert.ToByte(data.Substring(checksumIndex + 1, 2), 16);

            return calculatedChecksum == providedChecksum;
        }

        private static byte CalculateChecksum(string data)
        {
            byte checksum = 0;
            foreach (char c in data)
            {
                // A character above U+00FF makes Convert.ToByte throw OverflowException. The lazy
                // middle of the pattern does not exclude such characters.
                checksum ^= Convert.ToByte(c);
            }

            return checksum;
        }

        public override string ToString()
        {
            return $"Datetimestamp: {Datetimestamp}, Status: {Status}, Latitude: {Latitude}, Longitude: {Longitude}, " +
                   $"SpeedOverGround: {SpeedOverGround}, CourseOverGround: {CourseOverGround}, " +
                   $"MagneticVariation: {MagneticVariation}";
        }
    }

}
