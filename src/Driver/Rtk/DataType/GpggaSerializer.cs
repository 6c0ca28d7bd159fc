using System;

namespace Norvilin.Robobase.Component.Driver.Rtk.DataType
{
    public static class GpggaSerializer
    {
        public static string Serialize(Gpgga gpgga)
        {
            if (gpgga == null)
            {
                throw new ArgumentNullException(nameof(gpgga));
            }

            // Prepare the GPGGA string components
            string latitude = FormatLatitude(gpgga.Latitude);
            string longitude = FormatLongitude(gpgga.Longitude);
            string fixQuality = $"{gpgga.FixQuality},{gpgga.NumberOfSatellites},{gpgga.Hdop:F1},{gpgga.Altitude:F1},";
            string additionalInfo = $"M,{gpgga.GeoidalSeparation:F1},M,{gpgga.AgeOfDgpsData:F1},";

            // Concatenate the components
            string gpggaString = "$GPGGA,"+ FormatTime(DateTime.Now)+ $",{latitude},{longitude},{fixQuality}{additionalInfo}";

            // Calculate checksum
            byte checksum = Gpgga.CalculateChecksum(gpggaString.Substring(1));

            // Format the final string
            return $"{gpggaString}*{checksum:X2}"+"\r\n";
        }

        private static string FormatTime(DateTime time)
        {
            return time.ToString("HHmmss");
        }

        /// <summary>
        /// Minutes are written as two digits with eight decimals. For example, 39.5 becomes "0230.00000000,N" with the
        /// minutes part "30.00000000"; a value such as 39.25 becomes "0215.00000000,N".
        /// </summary>
        private static string FormatLatitude(double latitude)
        {
            // The cast cuts toward zero, so for southern latitudes degrees and minutes are both
            // negative and are turned positive by Abs.
            int degrees = (int)latitude;
            double minutes = (latitude - degrees) * 60;
            string direction = latitude >= 0 ? "N" : "S";
            return $"{Math.Abs(degrees):D2}{Math.Abs(minutes):00.00000000},{direction}";
        }

        private static string FormatLongitude(double longitude)
        {
            // Three-digit degrees. For example, -116.5 becomes "11630.00000000,W".
            int degrees = (int)longitude;
            double minutes = (longitude - degrees) * 60;
            string direction = longitude >= 0 ? "E" : "W";
            return $"{Math.Abs(degrees):D3}{Math.Abs(minutes):00.00000000},{direction}";
        }
    }
}
