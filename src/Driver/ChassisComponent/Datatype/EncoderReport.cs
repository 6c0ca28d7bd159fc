/*
 * Tracks timeout flags for the left, right and Tcu encoders, and derives an overall health state
 * and a readable error text from them.
 */
using System.Collections.Generic;

namespace Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype
{
    public class EncoderReport
    {
        public bool IsLeftEcuTimeout { get; set; }
        public bool IsRightEcuTimeout { get; set; }
        public bool IsTcuTimeout { get; set; }

        public string ErrorMessage
        {
            get
            {
                List<string> errors = new List<string>();
                // When any flag is set, the generic entry comes first. A left timeout alone yields
                // "Encoder Error, Left Ecu Encoder Error", and a normal report yields an empty
                // string.
                if (!IsNormal)
                {
                    errors.Add($"Encoder Error");
                }

                if (IsLeftEcuTimeout)
                {
                    errors.Add($"Left Ecu Encoder Error");
                }

                if (IsRightEcuTimeout)
                {
                    errors.Add($"Right Ecu Encoder Error");
                }

                if (IsTcuTimeout)
                {
                    errors.Add($"Tcu Encoder Error");
                }

                return string.Join(", ", errors);
            }
        }

        public bool IsNormal
        {
            get => !(IsLeftEcuTimeout || IsRightEcuTimeout || IsTcuTimeout);
            // The assigned value is ignored: setting IsNormal to either true or false clears all
            // three timeout flags.
            set
            {
                IsLeftEcuTimeout = false;
                IsRightEcuTimeout = false;
                IsTcuTimeout = false;
            }
        }
        
        /// <summary>
        /// Equality compares only the three flags, since IsNormal and ErrorMessage are computed
        /// from them. Instances of derived types never compare equal.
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

            var other = (EncoderReport) obj;
            return IsLeftEcuTimeout == other.IsLeftEcuTimeout
                   && IsRightEcuTimeout == other.IsRightEcuTimeout
                   && IsTcuTimeout == other.IsTcuTimeout;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Seed 17 and multiplier 23 mix the flags in order, so the same flag set on
                // different encoders gives different hashes.
                var hashCode = 17;
                hashCode = hashCode * 23 + IsLeftEcuTimeout.GetHashCode();
                hashCode = hashCode * 23 + IsRightEcuTimeout.GetHashCode();
                hashCode = hashCode * 23 + IsTcuTimeout.GetHashCode();
                return hashCode;
            }
        }
    }
}
