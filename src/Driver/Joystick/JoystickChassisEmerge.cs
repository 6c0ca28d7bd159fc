/*
 * Message asking the chassis to enter (true) or leave (false) an emergency stop.
 */
using System;

namespace Norvilin.Robobase.Component.Driver.Joystick
{
    [Serializable]
    public class JoystickChassisEmerge
    {
        public bool IsEmerge;
        
        public JoystickChassisEmerge(bool isEmerge)
        {
            IsEmerge = isEmerge;
        }

        public override string ToString()
        {
            return $"JoystickChassisEmerge(IsEmerge={IsEmerge})";
        }
    }
}
