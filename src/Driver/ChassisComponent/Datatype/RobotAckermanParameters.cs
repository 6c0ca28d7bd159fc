using System;
using System.Linq;

namespace Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype {
    /// <summary>
    /// Class representing the parameters of an Ackerman robot.
    /// All parameters are denoted in meters to maintain consistency.
    /// </summary>
    [Serializable]
    public class RobotAckermanParameters {
        // Tolerance constant for floating-point comparisons
        private const float Epsilon = 0.0001f;

        /// <summary>
        /// Maximum speed of the robot in meters.
        /// </summary>
        public float MaxSpeed = float.NaN;

        /// <summary>
        /// Maximum steering angle of the robot in radians.
        /// </summary>
        public float MaxSteer = float.NaN;

        /// <summary>
        /// Radius of the robot's wheel in meters.
        /// </summary>
        public float WheelRadius = float.NaN;

        /// <summary>
        /// Width of the robot in meters.
        /// </summary>
        public float RobotWidth = float.NaN;

        /// <summary>
        /// Length of the robot in meters.
        /// </summary>
        public float RobotLength = float.NaN;

        /// <summary>
        /// Control cycle of the robot in seconds.
        /// </summary>
        public float ControlPeriod = float.NaN;

        /// <summary>
        /// Property to determine if the instance is complete (i.e., all fields are not NaN).
        /// </summary>
        public bool IsComplete => CheckCompletion();

        /// <summary>
        /// Methods for invoking properties.
        /// Constructor to create a new instance of the RobotAckermanParameters class.
        /// </summary>
        public RobotAckermanParameters() { }

        // Constructor for direct float values
        public RobotAckermanParameters(float maxSpeed, float maxSteer, float wheelRadius, float robotWidth, float robotLength, float controlPeriod) {
            MaxSpeed = maxSpeed;
            MaxSteer = maxSteer;
            WheelRadius = wheelRadius;
            RobotWidth = robotWidth;
            RobotLength = robotLength;
            ControlPeriod = controlPeriod;
        }

        // Constructor for double values 
        public RobotAckermanParameters(double maxSpeed, double maxSteer, double wheelRadius, double robotWidth, double robotLength, double controlPeriod) {
            MaxSpeed = Convert.ToSingle(maxSpeed);
            MaxSteer = Convert.ToSingle(maxSteer);
            WheelRadius = Convert.ToSingle(wheelRadius);
            RobotWidth = Convert.ToSingle(robotWidth);
            RobotLength = Convert.ToSingle(robotLength);
            ControlPeriod = Convert.ToSingle(controlPeriod);
        }

        /// <summary>
        /// Reflection checks every public float field, so any new float field automatically becomes
        /// required for completion.
        /// </summary>
        private bool CheckCompletion() {
            return GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)
                            .Where(f => f.FieldType == typeof(float))
                            .Select(field => (float)field.GetValue(this))
                            .All(value => !float.IsNaN(value));
        }

        // Override the Equals method to compare objects of this class
        public override bool Equals(object obj) {
            if (obj == null || GetType() != obj.GetType()) {
                return false;
            }

            var other = (RobotAckermanParameters)obj;
            // NaN fields never compare within tolerance, so incomplete parameter sets are never
            // equal, not even to themselves.
            return Math.Abs(MaxSpeed - other.MaxSpeed) < Epsilon &&
                   Math.Abs(MaxSteer - other.MaxSteer) < Epsilon &&
                   Math.Abs(WheelRadius - other.WheelRadius) < Epsilon &&
                   Math.Abs(RobotWidth - other.RobotWidth) < Epsilon &&
                   Math.Abs(RobotLength - other.RobotLength) < Epsilon &&
                   Math.Abs(ControlPeriod - other.ControlPeriod) < Epsilon;
        }

        // Override the GetHashCode method
        public override int GetHashCode() {
            // The hash uses exact float bits while Equals allows a 0.0001 tolerance, so values
            // equal under Equals can hash differently.
            unchecked {
                int hash = 17;
                hash = hash * 23 + MaxSpeed.GetHashCode();
                hash = hash * 23 + MaxSteer.GetHashCode();
                hash = hash * 23 + WheelRadius.GetHashCode();
                hash = hash * 23 + RobotWidth.GetHashCode();
                hash = hash * 23 + RobotLength.GetHashCode();
                hash = hash * 23 + ControlPeriod.GetHashCode();
                return hash;
            }
        }

        // Override the ToString method for easy viewing
        public override string ToString() {
            return $"maxSpeed: {MaxSpeed}, maxSteer: {MaxSteer}, " +
                $"wheelRadius: {WheelRadius}, robotWidth: {RobotWidth}, " +
                $"robotLength: {RobotLength}, controlPeriod: {ControlPeriod}";
        }
    }
}
