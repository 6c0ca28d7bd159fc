/*
 * Describes differential-drive motion as a linear value V and an angular value W. It can be built
 * from raw values, from values normalized against speed limits, or from two four-byte buffers. It
 * serializes to an eight-byte buffer, compares with a small tolerance, and converts to and from
 * Ackerman motion through the turning radius for a given wheelbase length.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype
{
    /// <summary>
    /// 差速运动
    /// </summary>
    [Serializable]
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    public class RobotDifferenceMotion
    {
        public RobotDifferenceMotion()
        {
        }

        /// <summary>
        /// Newtonsoft.Json uses this constructor when deserializing, matching JSON properties to
        /// the v and w parameters by name.
        /// </summary>
        [Newtonsoft.Json.JsonConstructor]
        public RobotDifferenceMotion(float v, float w)
        {
            V = v;
            W = w;
        }
        
        /// <summary>
        /// 运动描述
        /// </summary>
        /// <param name="v">v∈[-1, 1]</param>
        /// <param name="w">w∈[-1, 1]</param>
        public RobotDifferenceMotion(double v, double w)
        {
            V = Convert.ToSingle(v);
            W = Convert.ToSingle(w);
        }

        /// <summary>
        /// 运动描述（非归一化）
        /// </summary>
        /// <param name="v">v∈[-max_V, max_V]</param>
        /// <param name="w">w∈[-max_W, max_W]</param>
        /// <param name="maxSpeed">max_V.</param>
        /// <param name="maxAngularSpeed">max_W.</param>
        public RobotDifferenceMotion(float v, float w, float maxSpeed, float maxAngularSpeed)
        {
            if (maxSpeed == 0.0f)
            {
                throw new ArgumentException("maxSpeed cannot be zero.");
            }

            if (maxAngularSpeed == 0.0f)
            {
                throw new ArgumentException("maxAngularSpeed cannot be zero.");
            }
            
            // Dividing by the limit and clamping yields a value in [-1, 1]. For example, v 3 with
            // maxSpeed 2 becomes 1, and w -0.5 with maxAngularSpeed 1 stays -0.5.
            V = Clamp(v / maxSpeed, -1, 1);
            W = Clamp(w / maxAngularSpeed, -1, 1);
        }
        
        /// <summary>
        /// 运动描述
        /// </summary>
        /// <param name="v">v∈[-max_V, max_V]</param>
        /// <param name="w">w∈[-max_W, max_W]</param>
        public RobotDifferenceMotion(byte[] v, byte[] w)
        {
            // Only the first four bytes of each array are read. The eight bytes from ToByteArray
            // must therefore be split into two arrays before being passed back.
            V = BitConverter.ToSingle(v, 0);
            W = BitConverter.ToSingle(w, 0);
        }

        public byte[] ToByteArray()
        {
            return BitConverter.GetBytes(V).Concat(BitConverter.GetBytes(W)).ToArray();
        }


        public float V { get; set; }
        
        /// <summary>
        /// 角速度
        /// </summary>
        public float W { get; set; }


        public override string ToString()
        {
            return $"V: {V} m/s, W: {W} rad/s";
        }

        public override bool Equals(object obj)
        {
            if (!(obj is RobotDifferenceMotion other))
            {
                return false;
            }

            return NearlyEqual(V, other.V) && NearlyEqual(W, other.W);
        }


        public override int GetHashCode()
        {
            return V.GetHashCode() ^ W.GetHashCode();
        }

        #region Helper
        private static bool NearlyEqual(float a, float b, float epsilon = 1e-6f)
        {
            return Math.Abs(a - b) < epsilon;
        }
        
        private static float Clamp(float value, float min, float max)
        {
            return value < min ? min : (value > max ? max : value);
        }
        #endregion


        public static RobotDifferenceMotion FromAckerman(RobotAckermanMotion motion, double carLength)
        {
            // 阿克曼运动的角速度w转换为差速运动的角速度w
            // |w|应该小于 |v / (carLength / tan(theta))|
            // theta 越大，转的越急，w越大
            // carLength 越长，转的越慢，w越小。其极限值为0。
            // 当theta非常接近于0时，3/tan(0.000001) = 3000000
            if (Math.Abs(motion.Theta) < 0.0001)
            {
                // Steer angles under 0.0001 rad count as straight driving, which avoids dividing
                // by a tangent near zero.
                return new RobotDifferenceMotion(motion.V, 0);
            }

            // The turning radius is r = carLength / tan(Theta), with Theta in radians, and w = V /
            // r. With V 1, Theta 0.5 and carLength 2, r is about 3.66 and w about 0.273.
            double r = carLength / Math.Tan(motion.Theta);
            double w = motion.V / r;
            return new RobotDifferenceMotion(motion.V, (float) w);
        }

        public RobotAckermanMotion ToAckerman(double carLength)
        {
            if (Math.Abs(W) < 0.0001)
            {
                return new RobotAckermanMotion(V, 0);
            }

            // This inverts FromAckerman: r = V / W and Theta = atan(carLength / r). With V 1, W
            // 0.273 and carLength 2, Theta comes out about 0.5. With V 0, the radius is 0 and
            // Theta becomes plus or minus π/2 depending on the sign of W.
            var r = V / W;
            var theta = Math.Atan(carLength / r);
            return new RobotAckermanMotion(V, theta);
        }
    }
}
