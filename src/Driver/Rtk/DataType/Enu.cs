/*
 * Holds an east, north and up offset as three mutable doubles. Equality compares each axis within
 * 0.000001. toPose3D places the offsets into a pose with all three angle arguments set to zero.
 */
using System;

using Norvilin.Robobase.Geometry;

namespace Norvilin.Robobase.Component.Driver.Rtk.DataType
{
    [Serializable]
    public  class Enu
    {
        public Enu()
        {

        }
        public Enu(double e, double n, double u)
        {
            E = e;
            N = n;
            U = u;

        }
        public double E { get; set; }
        public double N { get; set; }
        public double U { get; set; }

        public override string ToString()
        {
            return $"E:{E},N:{N},U:{U}";
        }

        public Pose3D toPose3D()
        {
            // E, N and U are passed as the first three arguments, in that order, followed by three
            // zeros.
            return new Pose3D(E, N, U, 0, 0, 0);
        }


        public override bool Equals(object obj)
        {

            // GetType is compared exactly, so an instance of a derived class never equals a plain
            // Enu.
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            Enu other = (Enu)obj;
            return AreEqualWithTolerance(E, other.E) && AreEqualWithTolerance(N, other.N) && AreEqualWithTolerance(U, other.U);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hash = 17;
                hash = hash * 23 + GetNormalizedHashCode(E);
                hash = hash * 23 + GetNormalizedHashCode(N);
                hash = hash * 23 + GetNormalizedHashCode(U);
                return hash;
            }
        }

        /// <summary>
        /// With the default tolerance, 1.0 and 1.0000005 are equal, while 1.0 and 1.000002 are not.
        /// </summary>
        private bool AreEqualWithTolerance(double a, double b, double tolerance = 0.000001)
        {
            return Math.Abs(a - b) < tolerance;
        }
        
        private int GetNormalizedHashCode(double value)
        {
            // 简单地使用浮点数的哈希值
            return value.GetHashCode();
        }
    }
}
