using System;

namespace Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype {
    /// <summary>
    /// Class representing the information about the robot's battery.
    /// <para> Property:</para>
    /// <para> BatteryPercent: [int] the battery power percentage (reminder: set display when below 20%, prompt while below 5%)</para>
    /// <para> RemainSec :     [int] the remain battery time (unit: seconds)</para>
    /// <para> RemainMAh :     [int] the remain exhale power (unit: mAh)</para>
    /// <para> BatteryVoltage: [float] the battery voltage（24~28V；rated 25.9V；lowest 24V）</para>
    /// <para> BatteryCurrent: [float] the electricity current（Normal 5~15A；Max 20A）</para>
    /// </summary>
    [Serializable]
    public class RobotBatteryInfo {
        // Tolerance constant for floating-point comparisons
        private const float Epsilon = 0.001f;

        public int BatteryPercent;
        public int RemainSec;
        public int RemainMAh;
        public float BatteryVoltage;
        public float BatteryCurrent;

        // Override the ToString method for easy viewing
        public override string ToString() {
            return $"RobotBatteryInfo: \n" +
                   $"- BatteryPercent: {BatteryPercent}%\n" +
                   $"- RemainSec: {RemainSec} seconds\n" +
                   $"- RemainMAh: {RemainMAh} mAh\n" +
                   $"- BatteryVoltage: {BatteryVoltage} V\n" +
                   $"- BatteryCurrent: {BatteryCurrent} A\n";
        }

        /// <summary>
        /// Overrides the Equals method to compare two RobotBatteryInfo instances.
        /// For floating point values, we use a small epsilon value to compare.
        /// </summary>
        public override bool Equals(object obj) {
            // Integer fields must match exactly; voltage and current allow a 0.001 difference.
            if (obj == null) {
                return false;
            }

            // Any subclass instance passes this check, unlike the exact-type checks in the other
            // types.
            if (!(obj is RobotBatteryInfo)) {
                return false;
            }

            RobotBatteryInfo other = (RobotBatteryInfo)obj;

            return this.BatteryPercent == other.BatteryPercent &&
                   this.RemainSec == other.RemainSec &&
                   this.RemainMAh == other.RemainMAh &&
                   Math.Abs(this.BatteryVoltage - other.BatteryVoltage) < Epsilon &&
                   Math.Abs(this.BatteryCurrent - other.BatteryCurrent) < Epsilon;
        }

        /// <summary>
        /// Overrides the GetHashCode method to produce a hash code for the RobotBatteryInfo instance.
        /// </summary>
        public override int GetHashCode() {
            unchecked  // prevents overflow exceptions
            {
                // Hashing from the exact float values means readings equal within tolerance may
                // still give different hashes.
                int hash = 17;
                hash = hash * 23 + BatteryPercent.GetHashCode();
                hash = hash * 23 + RemainSec.GetHashCode();
                hash = hash * 23 + RemainMAh.GetHashCode();
                hash = hash * 23 + BatteryVoltage.GetHashCode();
                hash = hash * 23 + BatteryCurrent.GetHashCode();
                return hash;
            }
        }
    }
}
