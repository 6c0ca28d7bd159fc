/*
 * Snapshot of the MCU run state and its three emergency-stop sources, with a readable error
 * summary, cloning and value equality. The flag constructor derives IsMcuRunning from the
 * emergencies. All four fields are public and can be changed independently afterwards, so Equals,
 * GetHashCode and Clone treat IsMcuRunning as a field of its own.
 */
using System;
using System.Collections.Generic;

namespace Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype
{
    public class McuStateReport : ICloneable
    {
        /// <summary>
        /// Hardware emergency button state, filled from the second argument of the flag
        /// constructor.
        /// </summary>
        public bool IsEmergencyButtonPressed;
        public bool IsGamepadEmergencyPressed;
        public bool IsSoftEmergencyPressed;
        public bool IsMcuRunning;

        /// <summary>
        /// A default report means the MCU is running with no emergency active.
        /// </summary>
        public McuStateReport()
        {
            IsMcuRunning = true;
            IsEmergencyButtonPressed = false;
            IsSoftEmergencyPressed = false;
            IsGamepadEmergencyPressed = false;
        }

        /// <summary>
        /// Parameter order is soft, hard, gamepad, which differs from the field order. The MCU
        /// counts as running only when none of the three is pressed.
        /// </summary>
        public McuStateReport(bool softEmg, bool hardEmg, bool gamepadEmg)
        {
            IsSoftEmergencyPressed = softEmg;
            IsEmergencyButtonPressed = hardEmg;
            IsGamepadEmergencyPressed = gamepadEmg;
            IsMcuRunning = !(softEmg || hardEmg || gamepadEmg);
        }

        public string ErrorMessage
        {
            get
            {
                List<string> errors = new List<string>();
                // A report built with only the hardware button pressed yields "AckermanVcu is not
                // running, Emergency button is pressed". A default report yields an empty string.
                if (!IsMcuRunning)
                {
                    errors.Add("AckermanVcu is not running");
                }

                if (IsEmergencyButtonPressed)
                {
                    errors.Add("Emergency button is pressed");
                }

                if (IsSoftEmergencyPressed)
                {
                    errors.Add("Soft emergency is pressed");
                }

                if (IsGamepadEmergencyPressed)
                {
                    errors.Add("Gamepad emergency is pressed");
                }

                return string.Join(", ", errors);
            }
        }

        /// <summary>
        /// The copy is rebuilt through the three-flag constructor, and its IsMcuRunning is copied
        /// from this report.
        /// </summary>
        public object Clone()
        {
            return new McuStateReport(IsSoftEmergencyPressed, IsEmergencyButtonPressed, IsGamepadEmergencyPressed) { IsMcuRunning = IsMcuRunning };
        }
        
        public override string ToString()
        {
            return $"McuStateReport: [isVcuRunning: {IsMcuRunning}, isEmergencyButtonPressed: {IsEmergencyButtonPressed}, isSoftEmergencyPressed: {IsSoftEmergencyPressed}, isGamepadEmergencyPressed: {IsGamepadEmergencyPressed}]";
        }

        /// <summary>
        /// All four fields take part in the comparison, and instances of derived types never
        /// compare equal.
        /// </summary>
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

            var other = (McuStateReport) obj;
            return IsMcuRunning == other.IsMcuRunning
                   && IsEmergencyButtonPressed == other.IsEmergencyButtonPressed
                   && IsSoftEmergencyPressed == other.IsSoftEmergencyPressed
                   && IsGamepadEmergencyPressed == other.IsGamepadEmergencyPressed;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = 17;
                // Fields are mixed in order with seed 17 and multiplier 23, covering the same
                // fields compared in Equals.
                hashCode = hashCode * 23 + IsMcuRunning.GetHashCode();
                hashCode = hashCode * 23 + IsEmergencyButtonPressed.GetHashCode();
                hashCode = hashCode * 23 + IsSoftEmergencyPressed.GetHashCode();
                hashCode = hashCode * 23 + IsGamepadEmergencyPressed.GetHashCode();
                return hashCode;
            }
        }
    }
}
