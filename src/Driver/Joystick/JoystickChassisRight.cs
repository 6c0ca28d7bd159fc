/*
 * Message saying whether the joystick has taken (true) or given up (false) control of the chassis.
 * It compares by value, so two messages with the same flag are equal and share a hash.
 */
using System;

namespace Norvilin.Robobase.Component.Driver.Joystick
{
    [Serializable]
    public class JoystickChassisRight
    {
        public bool HasRight;
        
        public JoystickChassisRight(bool hasRight)
        {
            HasRight = hasRight;
        }

        public override string ToString()
        {
            return $"JoystickChassisRight(HasRight={HasRight})";
        }

        public override bool Equals(object obj)
        {
            return obj is JoystickChassisRight other && HasRight == other.HasRight;
        }

        public override int GetHashCode()
        {
            return HasRight.GetHashCode();
        }
    }
}
