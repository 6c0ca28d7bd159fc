/*
 * Reads, checks and builds $GNHDT sentences that carry one heading value. Parse checks only the
 * pattern, not the checksum. IsValidate adds the XOR checksum test. Pack writes the heading with
 * two decimals and the invariant culture, then appends "*", two hex digits and "\r\n".
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Norvilin.Robobase.Component.Driver.Rtk.DataType
{
    [Serializable]
    public class Gnhdt
    {
        /// <summary>
        /// Anchored at both ends. A string that still ends in "\r\n", as Pack's output does, fails
        /// the match, so that line ending must be removed before Parse or IsValidate will accept
        /// it.
        /// </summary>
        private static readonly Regex GnhdtPattern = new Regex(@"^\$GNHDT,(\d+(\.\d+)?)?,[T]\*[0-9A-Fa-f]{2}$", RegexOptions.Compiled);
        const double Tolerance = 0.000001;

        public double Direction { get; set; }

        public static Gnhdt Parse(string data)
        {
            if (!GnhdtPattern.IsMatch(data))
            {
                throw new ArgumentException("Invalid GNHDT data format.", nameof(data));
            }

            // Only parts[1] is used. The heading field may be empty under the pattern, and then
            // double.Parse throws FormatException.
            string[] parts = data.Split(',');
            return new Gnhdt
            {
                Direction = double.Parse(parts[1], CultureInfo.InvariantCulture),
            };
        }

        public static string Pack(Gnhdt gnhdt)
        {
            if (gnhdt == null)
            {
                throw new ArgumentNullException(nameof(gnhdt));
            }

            // Formats with the invariant culture, so the decimal separator is always a point.
            string data = $"$GNHDT,{gnhdt.Direction.ToString("F2", CultureInfo.InvariantCulture)},T";
            // The checksum covers everything after "$". Example: for "$GNHDT,90.00,T" it is the
            // XOR of the characters in "GNHDT,90.00,T".
            byte checksum = CalculateChecksum(data.Substring(1));
            return $"{data}*{checksum:X2}"+"\r\n";
        }

        public static bool IsValidate(string data)
        {
            if (!GnhdtPattern.IsMatch(data))
            {
                return false;

            }
            int checksumIndex = data.IndexOf('*');
            // The start index 1 and length checksumIndex - 1 skip the leading "$" and stop before
            // "*". For "$GNHDT,1.5,T*hh" that covers "GNHDT,1.5,T".
            byte calculatedChecksum = CalculateChecksum(data.Substring(1, checksumIndex - 1));
            byte providedChecksum = Convert.ToByte(data.Substring(checksumIndex + 1, 2), 16);

            return calculatedChecksum == providedChecksum;
        }

        private static byte CalculateChecksum(string data)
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
            return $"Direction: {Direction}";
        }

        public override bool Equals(object obj)
        {
            if (!(obj is Gnhdt other))
                return false;

            // Headings closer than 0.000001 count as equal.
            return Math.Abs(Direction - other.Direction) < Tolerance;
        }

        public override int GetHashCode()
        {
            return Direction.GetHashCode();
        }
    }
}
