/*
 * Encodes and decodes an eight-byte battery status frame. Voltage, current and remaining capacity
 * are 16-bit little-endian values in hundredths, a 4-bit heartbeat sits in the high nibble of byte
 * 6, and an XOR checksum fills byte 7. Equality allows a difference of up to 0.01 on the float
 * fields.
 */
using System;
using Norvilin.Robobase.Component.Driver.WellanixChassis.Utils;

namespace Norvilin.Robobase.Component.Driver.WellanixChassis.DataType;

public struct BmsFb
{
    public const uint CAN_ID = 0x18C4E1EF;

    public float Voltage;
    public float Current;
    public float RemainingCapacity;
    public byte Heartbeat;

    public byte[] ToBytes()
    {
        var bytes = new byte[8];
        // Scaling truncates toward zero, so 48.5 becomes 4850 (0x12F2), stored as F2 12, and a
        // current of -1.5 becomes -150, stored as 6A FF.
        var voltage = (ushort)(Voltage * 100);
        var current = (short)(Current * 100);
        var remainingCapacity = (ushort)(RemainingCapacity * 100);
        bytes[0] = (byte)(voltage & 0xFF);
        bytes[1] = (byte)((voltage >> 8) & 0xFF);
        bytes[2] = (byte)(current & 0xFF);
        bytes[3] = (byte)((current >> 8) & 0xFF);
        bytes[4] = (byte)(remainingCapacity & 0xFF);
        bytes[5] = (byte)((remainingCapacity >> 8) & 0xFF);
        // Only the low four bits of Heartbeat are kept, so 0x13 is sent as 0x30. Byte 7 is still
        // zero when the checksum is computed over the whole array.
        bytes[6] = (byte)((Heartbeat & 0x0F) << 4);
        bytes[7] = WellanixUtils.CalculateXorChecksum(bytes);
        return bytes;
    }

    /// <summary>
    /// The checksum byte is not checked; current is read as signed, while voltage and capacity are
    /// read as unsigned.
    /// </summary>
    public static BmsFb FromBytes(byte[] bytes)
    {
        return new BmsFb
        {
            Voltage = (ushort)((bytes[1] << 8) | bytes[0]) / 100f,
            Current = (short)((bytes[3] << 8) | bytes[2]) / 100f,
            RemainingCapacity = (ushort)((bytes[5] << 8) | bytes[4]) / 100f,
            Heartbeat = (byte)((bytes[6] & 0xF0) >> 4),
        };
    }

    public void SetHeartbeat(byte heartbeat)
    {
        Heartbeat = heartbeat;
    }

    public override bool Equals(object? obj)
    {
        if (obj is BmsFb other)
        {
            return Math.Abs(Voltage - other.Voltage) < 0.01f && Math.Abs(Current - other.Current) < 0.01f && Math.Abs(RemainingCapacity - other.RemainingCapacity) < 0.01f && Heartbeat == other.Heartbeat;
        }
        return false;
    }

    public override int GetHashCode()
    {
        return Voltage.GetHashCode() ^ Current.GetHashCode() ^ RemainingCapacity.GetHashCode() ^ Heartbeat.GetHashCode();
    }

    public override string ToString()
    {
        return $"Voltage: {Voltage}, Current: {Current}, RemainingCapacity: {RemainingCapacity}, Heartbeat: {Heartbeat}";
    }
}
