/*
 * Carries one chassis command from a joystick: a forward-back amount, a left-right amount and a
 * speed level, all doubles. Equality is judged field by field within a small tolerance rather than
 * by exact match.
 */
using System;

namespace Norvilin.Robobase.Component.Driver.Joystick
{
    /// <summary>
    /// 轮控控制模块的控制量定义。
    /// 控制量规格范围为-1到1。
    /// </summary>
    [Serializable]
    public class JoystickChassisControl : IEquatable<JoystickChassisControl>
    {
        /// <summary>
        /// Tolerance handed to MathExtend.NearlyEqual for each of the three fields in Equals.
        /// </summary>
        private const double Epsilon = 1E-6;

        public double Vertical;
        public double Horizontal;
        public double SpeedLevel; // 0到1之间，0为最慢，1为最快

        public JoystickChassisControl()
        {
        }

        public JoystickChassisControl(double vertical, double horizontal, double speedLevel)
        {
            Vertical = vertical;
            Horizontal = horizontal;
            SpeedLevel = speedLevel;
        }

        public override string ToString()
        {
            return $"JoystickChassisControl(Vertical={Vertical:F6}, Horizontal={Horizontal:F6}, SpeedLevel={SpeedLevel:F6})";
        }

        public bool Equals(JoystickChassisControl other)
        {
            // A null argument is never equal, and the same instance is equal without comparing any
            // fields.
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            return MathExtend.NearlyEqual(Vertical, other.Vertical, Epsilon)
                   && MathExtend.NearlyEqual(Horizontal, other.Horizontal, Epsilon)
                   && MathExtend.NearlyEqual(SpeedLevel, other.SpeedLevel, Epsilon);
        }
    }
}
