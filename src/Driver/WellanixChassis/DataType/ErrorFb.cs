/*
 * Encodes and decodes an eight-byte error frame. Level, type and id are raw bytes 0 to 2, a 4-bit
 * heartbeat sits in the high nibble of byte 6, and an XOR checksum fills byte 7; bytes 3 to 5 stay
 * zero.
 */
using Norvilin.Robobase.Component.Driver.WellanixChassis.Utils;

namespace Norvilin.Robobase.Component.Driver.WellanixChassis.DataType;

public struct ErrorFb
{
    public const uint CAN_ID = 0x18C4EAEF;

    public byte ErrorLevel;
    public byte ErrorType;
    public byte ErrorId;
    public byte Heartbeat;

    public byte[] ToBytes()
    {
        var bytes = new byte[8];
        bytes[0] = ErrorLevel;
        bytes[1] = ErrorType;
        bytes[2] = ErrorId;
        // A heartbeat of 5 becomes 0x50, and any value above 15 loses its high bits.
        bytes[6] = (byte)((Heartbeat & 0x0F) << 4);
        bytes[7] = WellanixUtils.CalculateXorChecksum(bytes);
        return bytes;
    }

    /// <summary>
    /// The same positions are read back without checking byte 7.
    /// </summary>
    public static ErrorFb FromBytes(byte[] bytes)
    {
        return new ErrorFb
        {
            ErrorLevel = bytes[0],
            ErrorType = bytes[1],
            ErrorId = bytes[2],
            Heartbeat = (byte)((bytes[6] & 0xF0) >> 4),
        };
    }

    public void SetHeartbeat(byte heartbeat)
    {
        Heartbeat = heartbeat;
    }

    public override bool Equals(object? obj)
    {
        if (obj is ErrorFb other)
        {
            return ErrorLevel == other.ErrorLevel && ErrorType == other.ErrorType && ErrorId == other.ErrorId && Heartbeat == other.Heartbeat;
        }
        return false;
    }

    public override int GetHashCode()
    {
        return ErrorLevel.GetHashCode() ^ ErrorType.GetHashCode() ^ ErrorId.GetHashCode() ^ Heartbeat.GetHashCode();
    }

    public override string ToString()
    {
        return $"ErrorLevel: {ErrorLevel}, ErrorType: {ErrorType}, ErrorId: {ErrorId}, Heartbeat: {Heartbeat}";
    }
}
