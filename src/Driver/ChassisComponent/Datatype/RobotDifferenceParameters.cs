/*
 * Holds differential-drive chassis limits and geometry, with NaN marking a value not yet known.
 * IsComplete uses reflection to check that no public float field is NaN. Equals compares the five
 * values with a 1e-4 tolerance.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype
{
    [Serializable]
    public class RobotDifferenceParameters
    {
        private const float Epsilon = 1e-4f;
        
        /// <summary>
        /// Evaluated on every access, so each read repeats the reflection scan.
        /// </summary>
        public bool IsComplete => CheckCompletion();

        /// <summary>
        /// Starts as NaN. A field counts as set once it holds any non-NaN value, including zero or
        /// infinity.
        /// </summary>
        public float MaxLinearVelocity = float.NaN;

        public float MaxAngularVelocity = float.NaN;

        public float WheelRadius = float.NaN;

        public float RobotWidth = float.NaN;

        public float ControlPeriod = float.NaN;

        public RobotDifferenceParameters()
        {
        }

        public RobotDifferenceParameters(float maxLinearVelocity, float maxAngularVelocity, float wheelRadius,
            float robotWidth, float controlPeriod)
        {
            MaxLinearVelocity = maxLinearVelocity;
            MaxAngularVelocity = maxAngularVelocity;
            WheelRadius = wheelRadius;
            RobotWidth = robotWidth;
            ControlPeriod = controlPeriod;
        }

        /// <summary>
        /// Each double is narrowed to float. A NaN argument stays NaN and leaves that field unset.
        /// </summary>
        public RobotDifferenceParameters(double maxLinearVelocity, double maxAngularVelocity, double wheelRadius,
            double robotWidth, double controlPeriod)
        {
            MaxLinearVelocity = Convert.ToSingle(maxLinearVelocity);
            MaxAngularVelocity = Convert.ToSingle(maxAngularVelocity);
            WheelRadius = Convert.ToSingle(wheelRadius);
            RobotWidth = Convert.ToSingle(robotWidth);
            ControlPeriod = Convert.ToSingle(controlPeriod);
        }

        private bool CheckCompletion()
        {
            // Every public instance float field is included, so a new public float field joins the
            // completeness check without any change to this method. Fields of other types and
            // properties are skipped.
            var fields = GetType().GetFields(BindingFlags.Public | BindingFlags.Instance)
                .Where(f => f.FieldType == typeof(float));
            var fieldValues = fields.Select(field => (float) field.GetValue(this));
            return fieldValues.All(value => !float.IsNaN(value));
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
        
            var other = (RobotDifferenceParameters) obj;
            // A NaN field fails its comparison. Equals therefore returns true only when all five
            // fields are set on both sides and each pair differs by less than 1e-4.
            return Math.Abs(MaxLinearVelocity - other.MaxLinearVelocity) < Epsilon
                   && Math.Abs(MaxAngularVelocity - other.MaxAngularVelocity) < Epsilon
                   && Math.Abs(WheelRadius - other.WheelRadius) < Epsilon
                   && Math.Abs(RobotWidth - other.RobotWidth) < Epsilon
                   && Math.Abs(ControlPeriod - other.ControlPeriod) < Epsilon;
        }
        
        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = 17;
                hashCode = hashCode * 31 + MaxLinearVelocity.GetHashCode();
                hashCode = hashCode * 31 + MaxAngularVelocity.GetHashCode();
                hashCode = hashCode * 31 + WheelRadius.GetHashCode();
                hashCode = hashCode * 31 + RobotWidth.GetHashCode();
                hashCode = hashCode * 31 + ControlPeriod.GetHashCode();
                return hashCode;
            }
        }
        
        public override string ToString()
        {
            return
                $"MaxLinearVelocity: {MaxLinearVelocity}, MaxAngularVelocity: {MaxAngularVelocity}, WheelRadius: {WheelRadius}, RobotWidth: {RobotWidth}, ControlPeriod: {ControlPeriod}";
        }
    }
}
