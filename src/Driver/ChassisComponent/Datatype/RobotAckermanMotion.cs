using System;
using System.Linq;

namespace Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype {
    [Serializable]
    public class RobotAckermanMotion {
        // 默认构造函数
        public RobotAckermanMotion() { }

        // 显式指定构造函数
        [Newtonsoft.Json.JsonConstructor]
        public RobotAckermanMotion(float v, float theta) {
            V = v;
            Theta = theta;
        }

        /// <summary>
        /// Construct a RobotDifferenceMotion by values.
        /// </summary>
        /// <param name="v">Linear velocity in range[-1, 1]</param>
        /// <param name="theta">Steering angle in range[-500, 500]</param>
        public RobotAckermanMotion(double v, double theta) {
            V = Convert.ToSingle(v);
            Theta = Convert.ToSingle(theta);
        }

        /// <summary>
        /// Constructor using threshold to ckamp by values.
        /// </summary>
        /// <param name="v">Linear velocity</param>
        /// <param name="theta">Angular velocity</param>
        /// <param name="maxSpeed">Max linear velocity</param>
        /// <param name="maxAngle">Max steering angle</param>
        public RobotAckermanMotion(float v, float theta, float maxSpeed, float maxAngle) {
            // Zero limits are rejected because speed is divided by maxSpeed and the angle bound
            // would collapse to zero.
            if (maxSpeed == 0) {
                throw new ArgumentException("maxSpeed cannot be zero.");
            }
            if (maxAngle == 0) {
                throw new ArgumentException("maxAngle cannot be zero.");
            }
            // Speed is normalised to [-1, 1], e.g. 0.5 with max 2 gives 0.25; the angle stays in
            // its own units and is only clamped.
            V = Clamp(v / maxSpeed, -1, 1);
            Theta = Clamp(theta, -maxAngle, maxAngle);
        }

        /// <summary>
        /// Construct a RobotDifferenceMotion from bytes.
        /// </summary>
        /// <param name="v">Linear velocity in meters</param>
        /// <param name="theta">Angular velocity in radians</param>
        public RobotAckermanMotion(byte[] v, byte[] theta) {
            // Each array is read from offset 0 in machine byte order and needs at least 4 bytes.
            V = BitConverter.ToSingle(v, 0);
            Theta = BitConverter.ToSingle(theta, 0);
        }

        /// <summary>
        /// Convert to bytes
        /// </summary>
        /// <returns>Byte[]</returns>
        public byte[] ToByteArray() {
            // Eight bytes: V first, then Theta, in machine byte order.
            return BitConverter.GetBytes(V).Concat(BitConverter.GetBytes(Theta)).ToArray();
        }
        public float V { get; set; }
        public float Theta { get; set; }

        public override string ToString() {
            return $"V: {V} m/s, Theta: {Theta / Math.PI * 180} Deg";
        }

        public override bool Equals(object obj) {
            // Equality uses a 1e-6 tolerance, but the hash uses exact values, so nearly equal
            // motions can hash differently.
            return obj is RobotAckermanMotion other && NearlyEqual(V, other.V, 1e-6f) && NearlyEqual(Theta, other.Theta, 1e-6f);
        }

        public override int GetHashCode() {
            return V.GetHashCode() ^ Theta.GetHashCode();
        }

        private static bool NearlyEqual(float a, float b, float epsilon = 1e-6f) {
            return Math.Abs(a - b) < epsilon;
        }

        private static float Clamp(float value, float min, float max) {
            if (value < min) {
                return min;
            } else if (value > max) {
                return max;
            }
            return value;
        }
    }
}
