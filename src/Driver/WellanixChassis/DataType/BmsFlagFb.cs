/*
 * Encodes and decodes an eight-byte battery flag frame. SOC is in byte 0, eight flags are packed
 * into byte 1 and five into byte 2, the heartbeat sits in the high nibble of byte 6 and an XOR
 * checksum fills byte 7. Bytes 3 to 5 stay zero, and equality compares every field exactly.
 */
using Norvilin.Robobase.Component.Driver.WellanixChassis.Utils;

namespace Norvilin.Robobase.Component.Driver.WellanixChassis.DataType;

public struct BmsFlagFb
{
    public const uint CAN_ID = 0x18C4E2EF;

    /// <summary>
    /// SOC is copied as a raw byte, with no scaling in either direction.
    /// </summary>
    public byte SOC;
    public bool SingleOV;
    public bool SingleUV;
    public bool OV;
    public bool UV;
    public bool ChargeOT;
    public bool DischargeOT;
    public bool ChargeUT;
    public bool DischargeUT;
    public bool ChargeOC;
    public bool DischargeOC;
    public bool ShortCircuit;
    public bool ICError;
    public bool MosfetError;
    public byte Heartbeat;

    public byte[] ToBytes()
    {
        var bytes = new byte[8];
        bytes[0] = SOC;
        // Flags take bits in field order starting at bit 0, so OV together with ChargeOT gives 4 |
        // 16 = 0x14.
        bytes[1] = (byte)((SingleOV ? 1 : 0) | (SingleUV ? 2 : 0) | (OV ? 4 : 0) | (UV ? 8 : 0) | (ChargeOT ? 16 : 0) | (DischargeOT ? 32 : 0) | (ChargeUT ? 64 : 0) | (DischargeUT ? 128 : 0));
        // Only bits 0 to 4 of byte 2 are used, with MosfetError in the highest of them (0x10).
        bytes[2] = (byte)((ChargeOC ? 1 : 0) | (DischargeOC ? 2 : 0) | (ShortCircuit ? 4 : 0) | (ICError ? 8 : 0) | (MosfetError ? 16 : 0));
        // The heartbeat keeps only its low four bits, so values above 15 wrap; for example, 17 is
        // sent as 1.
        bytes[6] = (byte)((Heartbeat & 0x0F) << 4);
        bytes[7] = WellanixUtils.CalculateXorChecksum(bytes);
        return bytes;
    }

    public static BmsFlagFb FromBytes(byte[] bytes)
    {
        // The upper three bits of byte 2 and bytes 3 to 5 are ignored, and byte 7 is not verified.
        return new BmsFlagFb
        {
            SOC = bytes[0],
            SingleOV = (bytes[1] & 1) != 0,
            SingleUV = (bytes[1] & 2) != 0,
            OV = (bytes[1] & 4) != 0,
            UV = (bytes[1] & 8) != 0,
            ChargeOT = (bytes[1] & 16) != 0,
            DischargeOT = (bytes[1] & 32) != 0,
            ChargeUT = (bytes[1] & 64) != 0,
            DischargeUT = (bytes[1] & 128) != 0,
            ChargeOC = (bytes[2] & 1) != 0,
            DischargeOC = (bytes[2] & 2) != 0,
            ShortCircuit = (bytes[2] & 4) != 0,
            ICError = (bytes[2] & 8) != 0,
            MosfetError = (bytes[2] & 16) != 0,
            Heartbeat = (byte)((bytes[6] & 0xF0) >> 4),
        };
    }

    /// <summary>
    /// This only sets the field; the nibble masking happens in ToBytes.
    /// </summary>
    public void SetHeartbeat(byte heartbeat)
    {
        Heartbeat = heartbeat;
    }

    public override bool Equals(object? obj)
    {
        if (obj is BmsFlagFb other)
        {
            return SOC == other.SOC && SingleOV == other.SingleOV && SingleUV == other.SingleUV && OV == other.OV && UV == other.UV && ChargeOT == other.ChargeOT && DischargeOT == other.DischargeOT && ChargeUT == other.ChargeUT && DischargeUT == other.DischargeUT && ChargeOC == other.ChargeOC && DischargeOC == other.DischargeOC && ShortCircuit == other.ShortCircuit && ICError == other.ICError && MosfetError == other.MosfetError && Heartbeat == other.Heartbeat;
        }
        return false;
    }

    public override int GetHashCode()
    {
        return SOC.GetHashCode() ^ SingleOV.GetHashCode() ^ SingleUV.GetHashCode() ^ OV.GetHashCode() ^ UV.GetHashCode() ^ ChargeOT.GetHashCode() ^ DischargeOT.GetHashCode() ^ ChargeUT.GetHashCode() ^ DischargeUT.GetHashCode() ^ ChargeOC.GetHashCode() ^ DischargeOC.GetHashCode() ^ ShortCircuit.GetHashCode() ^ ICError.GetHashCode() ^ MosfetError.GetHashCode() ^ Heartbeat.GetHashCode();
    }

    public override string ToString()
    {
        return $"SOC: {SOC}, SingleOV: {SingleOV}, SingleUV: {SingleUV}, OV: {OV}, UV: {UV}, ChargeOT: {ChargeOT}, DischargeOT: {DischargeOT}, ChargeUT: {ChargeUT}, DischargeUT: {DischargeUT}, ChargeOC: {ChargeOC}, DischargeOC: {DischargeOC}, ShortCircuit: {ShortCircuit}, ICError: {ICError}, MosfetError: {MosfetError}, Heartbeat: {Heartbeat}";
    }
}
