/*
 * Holds the state of six relay inputs and packs it into a 3-byte frame: command 0x02, length 0x01,
 * then a mask where bit i mirrors IsOn[i]. Equality and hashing follow the six flags, so two
 * decoded frames with the same mask compare equal.
 */
using System;

namespace Norvilin.Robobase.Component.Driver.SerialRelay.DataType
{
    [Serializable]
    public class RelayInputFeedback
    {
        public const byte Command = 0x02;

        public const byte Length = 0x01;

        /// <summary>
        /// The constructor stores the caller's array itself, and ToBytes and Equals index six
        /// entries, so the array must keep length 6.
        /// </summary>
        public bool[] IsOn;   // 6个布尔值

        public RelayInputFeedback()
        {
            this.IsOn = new bool[6];
        }

        public RelayInputFeedback(bool[] isOn)
        {
            if (isOn.Length != 6)
                throw new ArgumentException("Array length must be 6", nameof(isOn));
            this.IsOn = isOn;
        }

        public byte[] ToBytes()
        {
            // Only IsOn[0] and IsOn[2] true gives mask 0x01 | 0x04 = 0x05, so the frame is 02 01
            // 05.
            return new byte[]
            {
                0x02, 0x01,
                (byte)(
                (IsOn[0] ? 0x01 : 0x00) |
                (IsOn[1] ? 0x02 : 0x00) |
                (IsOn[2] ? 0x04 : 0x00) |
                (IsOn[3] ? 0x08 : 0x00) |
                (IsOn[4] ? 0x10 : 0x00) |
                (IsOn[5] ? 0x20 : 0x00) )
            };
        }

        public static RelayInputFeedback FromBytes(byte[] bytes)
        {
            // Only the mask byte is decoded; bytes 0 and 1 are not checked, and bits 6 and 7 are
            // ignored.
            if (bytes.Length < 3)
                throw new ArgumentException("Byte array is too short", nameof(bytes));
            RelayInputFeedback res = new RelayInputFeedback();
            res.IsOn[0] = (bytes[2] & 0x01) != 0;
            res.IsOn[1] = (bytes[2] & 0x02) != 0;
            res.IsOn[2] = (bytes[2] & 0x04) != 0;
            res.IsOn[3] = (bytes[2] & 0x08) != 0;
            res.IsOn[4] = (bytes[2] & 0x10) != 0;
            res.IsOn[5] = (bytes[2] & 0x20) != 0;
            return res;
        }

        public override string ToString()
        {
            return $"IsOn: [{String.Join(", ", IsOn)}]";
        }

        public override bool Equals(object obj)
        {
            if (!(obj is RelayInputFeedback other))
                return false;

            return this.IsOn[0] == other.IsOn[0] &&
                   this.IsOn[1] == other.IsOn[1] &&
                   this.IsOn[2] == other.IsOn[2] &&
                   this.IsOn[3] == other.IsOn[3] &&
                   this.IsOn[4] == other.IsOn[4] &&
                   this.IsOn[5] == other.IsOn[5];
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Hashes every element, which matches Equals as long as the array has exactly six
                // entries.
                int hash = 17;
                foreach (var e in IsOn)
                    hash = hash * 31 + e.GetHashCode();
                return hash;
            }
        }
    }
}
