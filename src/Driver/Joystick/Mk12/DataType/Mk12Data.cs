/*
 * Holds one Mk12 joystick frame: four analog axes (RightX, RightY, LeftY, LeftX) and four more
 * analog channels (LD1, RD1, LD2, RD2) as doubles, eight switch channels as ints, and a State
 * byte. The Get methods give chassis and camera meanings to single channels, and they read the
 * same channels that Mk12Factory writes for chassis and target-tracking data. Equality compares
 * the analog channels within a small tolerance and compares the switches and State exactly. A
 * frame that goes through the 16-bit encoding in Mk12Utils therefore still equals the frame it
 * came from.
 */
using System;

namespace Norvilin.Robobase.Component.Driver.Joystick.Mk12.DataType {
    public class Mk12Data {
        /// <summary>
        /// Analog channels count as equal when they differ by less than this; one step of the
        /// 16-bit wire code is 2/1440, about 0.0014, well inside it.
        /// </summary>
        private const double Tolerance = 0.01f;

        public double RightX;
        public double RightY;
        public double LeftY;
        public double LeftX;

        public double LD1;
        public double RD1;
        public double LD2;
        public double RD2;

        /// <summary>
        /// Switch channels default to -1, one of the three states Mk12Utils can encode (-1, 0, 1),
        /// so a frame built without setting a switch still encodes to a valid code.
        /// </summary>
        public int SA = -1;
        public int SB = -1;
        public int SC = -1;
        public int SD = -1;
        public int SE = -1;
        public int SF = -1;

        public int S1 = -1;
        public int S2 = -1;

        public byte State;

        public double GetVertical() {
            return LeftY;
        }

        public double GetHorizon() {
            return RightX;
        }

        /// <summary>
        /// Returns the SB switch state (-1, 0 or 1) widened to double.
        /// </summary>
        public double GetSpeedLevel() {
            return SB;
        }

        /// <summary>
        /// Mk12Factory.MakeChassis sets S1 to 1 when the emergency stop is pressed and leaves it at
        /// -1 otherwise; GetRelease reads the opposite channel, S2.
        /// </summary>
        public int GetEmerge() {
            return S1;
        }

        public int GetRelease() {
            return S2;
        }

        public int GetRight() {
            return SA;
        }

        public double GetCameraHeading() {
            return LD1;
        }

        public double GetCameraPitch() {
            return RD1;
        }

        public int GetCameraBackCenter() {
            return SD;
        }

        public override bool Equals(object obj) {
            if (obj == null || GetType() != obj.GetType()) {
                return false;
            }

            var that = (Mk12Data) obj;

            return Math.Abs(LeftX - that.LeftX) < Tolerance &&
                   Math.Abs(LeftY - that.LeftY) < Tolerance &&
                   Math.Abs(RightX - that.RightX) < Tolerance &&
                   Math.Abs(RightY - that.RightY) < Tolerance &&
                   Math.Abs(LD1 - that.LD1) < Tolerance &&
                   Math.Abs(RD1 - that.RD1) < Tolerance &&
                   Math.Abs(LD2 - that.LD2) < Tolerance &&
                   Math.Abs(RD2 - that.RD2) < Tolerance &&
                   SA == that.SA &&
                   SB == that.SB &&
                   SC == that.SC &&
                   SD == that.SD &&
                   SE == that.SE &&
                   SF == that.SF &&
                   S1 == that.S1 &&
                   S2 == that.S2 &&
                   State == that.State;
        }

        public override int GetHashCode() {
            var h0 = unchecked( 17 * 23 + LeftX.GetHashCode() );
            var h1 = unchecked( h0 * 23 + LeftY.GetHashCode() );
            var h2 = unchecked( h1 * 23 + RightX.GetHashCode() );
            var h3 = unchecked( h2 * 23 + RightY.GetHashCode() );
            var h4 = unchecked( h3 * 23 + SA.GetHashCode() );
            var h5 = unchecked( h4 * 23 + SB.GetHashCode() );
            var h6 = unchecked( h5 * 23 + SC.GetHashCode() );
            var h7 = unchecked( h6 * 23 + SD.GetHashCode() );
            var h8 = unchecked( h7 * 23 + LD1.GetHashCode() );
            var h9 = unchecked( h8 * 23 + RD1.GetHashCode() );
            var h10 = unchecked( h9 * 23 + SE.GetHashCode() );
            var h11 = unchecked( h10 * 23 + SF.GetHashCode() );
            var h12 = unchecked( h11 * 23 + S1.GetHashCode() );
            var h13 = unchecked( h12 * 23 + S2.GetHashCode() );
            var h14 = unchecked( h13 * 23 + LD2.GetHashCode() );
            var h15 = unchecked( h14 * 23 + RD2.GetHashCode() );
            var h16 = unchecked( h15 * 23 + State.GetHashCode() );
            return h16;
        }

        public override string ToString() {
            return "Mk12Data: " +
                   $"LeftX={LeftX}, LeftY={LeftY}, RightX={RightX}, RightY={RightY}, " +
                   $"SA={SA}, SB={SB}, SC={SC}, SD={SD}, SE={SE}, SF={SF}, " +
                   $"S1={S1}, S2={S2}, LD1={LD1}, RD1={RD1}, LD2={LD2}, RD2={RD2}, State={State}";
        }
    }
}
