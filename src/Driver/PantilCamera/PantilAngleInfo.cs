/*
 * Holds six angles in degrees-agnostic doubles, three for the camera and three for its base, as
 * one value passed around as an ICameraInfo. Equality compares each of the six pairs separately
 * against a fixed absolute tolerance. The hash XORs the six raw double hashes.
 */
using System;

namespace Norvilin.Robobase.Component.Driver.PantilCamera
{
    public struct PantilAngleInfo : ICameraInfo
    {
        public double Heading;
        public double Pitch;
        public double Roll;
        public double BaseHeading;
        public double BasePitch;
        public double BaseRoll;
        /// <summary>
        /// Absolute tolerance used for every field in Equals: 1.00000 and 1.00005 differ by
        /// 0.00005, which is below 0.0001, so they count as equal.
        /// </summary>
        private const double Tolerance = 0.0001;

        public PantilAngleInfo(double heading, double pitch, double roll, double baseHeading, double basePitch, double baseRoll)
        {
            this.Heading = heading;
            this.Pitch = pitch;
            this.Roll = roll;
            this.BaseHeading = baseHeading;
            this.BasePitch = basePitch;
            this.BaseRoll = baseRoll;
        }

        public override bool Equals(object obj)
        {
            // Null, any other type and any other ICameraInfo struct all give false here.
            if (!(obj is PantilAngleInfo))
                return false;

            var other = (PantilAngleInfo)obj;
            return Math.Abs(Heading - other.Heading) < Tolerance &&
                   Math.Abs(Pitch - other.Pitch) < Tolerance &&
                   Math.Abs(Roll - other.Roll) < Tolerance &&
                   Math.Abs(BaseHeading - other.BaseHeading) < Tolerance &&
                   Math.Abs(BasePitch - other.BasePitch) < Tolerance &&
                   Math.Abs(BaseRoll - other.BaseRoll) < Tolerance;
        }

        public override int GetHashCode()
        {
            // Simple XOR-based hash combination
            return Heading.GetHashCode() ^
                   Pitch.GetHashCode() ^
                   Roll.GetHashCode() ^
                   BaseHeading.GetHashCode() ^
                   BasePitch.GetHashCode() ^
                   BaseRoll.GetHashCode();
        }

        public override string ToString()
        {
            // The text lists roll before pitch, which is not the order of the fields or the
            // constructor arguments.
            return $"Heading: {Heading}, Roll: {Roll}, Pitch: {Pitch}, " +
                   $"BaseHeading: {BaseHeading}, BaseRoll: {BaseRoll}, BasePitch: {BasePitch}";
        }
    }
}
