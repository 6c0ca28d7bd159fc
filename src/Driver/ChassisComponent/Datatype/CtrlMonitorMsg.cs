/*
 * Holds the status of three chassis control units and converts it to and from a three-byte frame
 * ordered Tcu, LeftEcu, RightEcu. Each byte is read as an Autocan.RtResult code and mapped to
 * ChassisRet, and ToByteArray maps the values back the same way.
 */
using System;
using System.Collections.Generic;

namespace Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype
{
    public class CtrlMonitorMsg
    {
        public ChassisRet LeftEcu;
        public ChassisRet RightEcu;
        public ChassisRet Tcu;

        public CtrlMonitorMsg(IReadOnlyList<byte> data)
        {
            if (data.Count < 3)
            {
                // With fewer than three bytes, all three fields keep the default ChassisRet value.
                // Bytes after the third are ignored.
                return;
            }

            Tcu = FromByte(data[0]);
            LeftEcu = FromByte(data[1]);
            RightEcu = FromByte(data[2]);
        } 
        
        public CtrlMonitorMsg(ChassisRet tcu, ChassisRet leftEcu, ChassisRet rightEcu)
        {
            Tcu = tcu;
            LeftEcu = leftEcu;
            RightEcu = rightEcu;
        } 

        private static ChassisRet FromByte(byte data)
        {
            switch ((Autocan.RtResult) data)
            {
                case Autocan.RtResult.RtOk:
                    return ChassisRet.OK;
                case Autocan.RtResult.RtError:
                    return ChassisRet.Error;
                case Autocan.RtResult.RtTimeout:
                    return ChassisRet.Timeout;
                // Any code other than the three known ones becomes Error. A round trip therefore
                // writes such a byte back as the RtError code.
                default:
                    return ChassisRet.Error;
            }
        }

        public override string ToString()
        {
            return $"Tcu: {Tcu}, LeftEcu: {LeftEcu}, RightEcu: {RightEcu}";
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

            var other = (CtrlMonitorMsg) obj;
            return Tcu == other.Tcu
                   && LeftEcu == other.LeftEcu
                   && RightEcu == other.RightEcu;
        }
        
        /// <summary>
        /// XOR of the three hashes ignores position, so swapping statuses between units leaves the
        /// hash unchanged while Equals still tells them apart.
        /// </summary>
        public override int GetHashCode()
        {
            var hash1 = Tcu.GetHashCode();
            var hash2 = LeftEcu.GetHashCode();
            var hash3 = RightEcu.GetHashCode();

            return hash1 ^ hash2 ^ hash3;
        }

        public byte[] ToByteArray()
        {
            return new byte[]
            {
                ToByte(Tcu),
                ToByte(LeftEcu),
                ToByte(RightEcu)
            };
        }

        private static byte ToByte(ChassisRet ret)
        {
            switch (ret)
            {
                case ChassisRet.OK:
                    // unchecked lets the enum-to-byte cast truncate instead of throwing when the
                    // code is compiled in a checked context.
                    return unchecked((byte) Autocan.RtResult.RtOk);
                case ChassisRet.Timeout:
                    return unchecked((byte) Autocan.RtResult.RtTimeout);
                default:
                    return unchecked((byte) Autocan.RtResult.RtError);
            }
        }
    }
}
