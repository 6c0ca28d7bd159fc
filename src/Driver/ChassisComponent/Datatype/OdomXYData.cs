/*
 * Carries a planar odometry position as two floats and converts it to and from an eight-byte
 * buffer. X occupies bytes 0 to 3 and Y bytes 4 to 7, in the platform byte order that BitConverter
 * uses.
 */
using System;
using System.Linq;

namespace Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype
{
    public class OdomXYData
    {
        private const float epsilon = 1e-6f;
        
        public float X;
        public float Y;

        public OdomXYData(byte[] data)
        {
            if (data.Length < 8)
            {
                // A buffer shorter than eight bytes leaves X and Y at zero. Bytes after the eighth
                // are ignored.
                return;
            }

            X = BitConverter.ToSingle(data, 0);
            Y = BitConverter.ToSingle(data, 4);
        }

        public OdomXYData(double x, double y)
        {
            X = Convert.ToSingle(x);
            Y = Convert.ToSingle(y);
        }

        public byte[] ToByteArray()
        {
            byte[] xBytes = BitConverter.GetBytes(X);
            byte[] yBytes = BitConverter.GetBytes(Y);

            return xBytes.Concat(yBytes).ToArray();
        }
        
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }

            if (GetType() != obj.GetType())
            {
                return false;
            }

            var other = (OdomXYData) obj;
            // Coordinates match when each pair differs by less than 1e-6, an absolute tolerance.
            return Math.Abs(X - other.X) < epsilon
                   && Math.Abs(Y - other.Y) < epsilon;
        }
        
        public override int GetHashCode()
        {
            return X.GetHashCode() ^ Y.GetHashCode();
        }
        
        public override string ToString()
        {
            return $"OdomXYData [X: {X}, Y: {Y}]";
        }
    }
}
