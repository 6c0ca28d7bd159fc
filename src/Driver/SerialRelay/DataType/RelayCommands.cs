/*
 * Defines the fixed-layout payloads for the serial relay board. Each payload starts with a command
 * byte and is followed by big-endian fields. ToBytes produces the payload that SerialRelayEncoder
 * wraps into a frame, and FromBytes reads the payloads that SerialRelayDecoder picks out by their
 * first byte.
 */
namespace Norvilin.Robobase.Component.Driver.SerialRelay.DataType;
 
[Serializable]
public struct RelayOutputControl
{
    public const byte Command = 0x05;

    public ushort Address;

    public bool IsOn;

    public RelayOutputControl(ushort address, bool isOn)
    {
        Address = address;
        IsOn = isOn;
    }

    public byte[] ToBytes()
    {
        // The address is split high byte first, the state is 0xFF or 0x00, and a zero byte
        // follows; for example, address 0x0102 switched on gives 05 01 02 FF 00.
        return [Command, (byte)(Address >> 8), (byte)Address, (byte)(IsOn ? 0xFF : 0x00), 0];
    }

    public static RelayOutputControl FromBytes(byte[] bytes)
    {
        // Only bytes 1 to 3 are read, so the array needs at least four bytes; any state byte other
        // than 0xFF decodes as off.
        return new RelayOutputControl
        {
            Address = (ushort)((bytes[1] << 8) | bytes[2]),
            IsOn = bytes[3] == 0xFF,
        };
    }
    
    public override string ToString()
    {
        return $"Address: {Address}, IsOn: {IsOn}";
    }
}

[Serializable]
public struct RelayOutputQuery
{
    public const byte Command = 0x01;

    public ushort StartAddress;

    public ushort Number;

    public RelayOutputQuery(ushort startAddress, ushort number)
    {
        StartAddress = startAddress;
        Number = number;
    }

    public byte[] ToBytes()
    {
        return [Command, (byte)(StartAddress >> 8), (byte)StartAddress, (byte)(Number >> 8), (byte)Number];
    }
}

[Serializable]
public struct RelayInputQuery
{
    public const byte Command = 0x02;

    public ushort StartAddress;

    public ushort Number;

    public RelayInputQuery(ushort startAddress, ushort number)
    {
        StartAddress = startAddress;
        Number = number;
    }

    public byte[] ToBytes()
    {
        // The controller's poll RelayInputQuery(0, 6) serializes to 02 00 00 00 06.
        return [Command, (byte)(StartAddress >> 8), (byte)StartAddress, (byte)(Number >> 8), (byte)Number];
    }
}

[Serializable]
public struct RelayOutputStatus
{
    public const byte Command = 0x01;

    public const byte Length = 0x01;

    public bool IsOn1;
    public bool IsOn2;
    public bool IsOn3;
    public bool IsOn4;
    public bool IsOn5;
    public bool IsOn6;

    public RelayOutputStatus(bool isOn1, bool isOn2, bool isOn3, bool isOn4, bool isOn5, bool isOn6)
    {
        IsOn1 = isOn1;
        IsOn2 = isOn2;
        IsOn3 = isOn3;
        IsOn4 = isOn4;
        IsOn5 = isOn5;
        IsOn6 = isOn6;
    }

    public byte[] ToBytes()
    {
        // Each relay takes one bit of the third byte, with relay 1 in the lowest bit; relays 1 and
        // 3 on gives 01 01 05.
        return [Command, Length, (byte)((IsOn1 ? 0x01 : 0x00) | (IsOn2 ? 0x02 : 0x00) | (IsOn3 ? 0x04 : 0x00) | (IsOn4 ? 0x08 : 0x00) | (IsOn5 ? 0x10 : 0x00) | (IsOn6 ? 0x20 : 0x00))];
    }

    public static RelayOutputStatus FromBytes(byte[] bytes)
    {
        // Only bits 0 to 5 of byte 2 are read; any higher bits are ignored.
        return new RelayOutputStatus
        {
            IsOn1 = (bytes[2] & 0x01) != 0,
            IsOn2 = (bytes[2] & 0x02) != 0,
            IsOn3 = (bytes[2] & 0x04) != 0,
            IsOn4 = (bytes[2] & 0x08) != 0,
            IsOn5 = (bytes[2] & 0x10) != 0,
            IsOn6 = (bytes[2] & 0x20) != 0,
        };
    }

    public override string ToString()
    {
        return $"IsOn1: {IsOn1}, IsOn2: {IsOn2}, IsOn3: {IsOn3}, IsOn4: {IsOn4}, IsOn5: {IsOn5}, IsOn6: {IsOn6}";
    }
}
