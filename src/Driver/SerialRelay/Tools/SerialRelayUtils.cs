/*
 * Supplies the byte-stream rule shared by the encoder and extracter. The frame length is taken
 * from the command byte rather than from a length field.
 */
using Norvilin.Robobase.Component.Communication.ByteStream;

namespace Norvilin.Robobase.Component.Driver.SerialRelay.Tools;

public static class SerialRelayUtils
{
    public static ByteStreamRule GetStreamRule()
    {
        ByteStreamRule rule = new()
        {
            Head = 0xFE,
            LengthFieldSize = 0,
            GetFixLength = GetFixLength,
            MinLength = 3,
            IsTotalLength = true,
            CrcStartIndex = 0,
            CrcFieldSize = 2,
        };
        return rule;
    }

    private static int GetFixLength(byte[] data, int index)
    {
        // The byte after index selects the length. Commands 1 and 2 add 5 to the byte after that,
        // so a count of 1 gives a 6-byte frame; every other command is 8 bytes.
        var command = data[index + 1];
        var len = 8;
        switch (command)
        {
            case 1:
            case 2:
                len = data[index + 2] + 5;
                break;
            case 5:
                len = 8;
                break;
            case 15:
                len = 8;
                break;
        }

        return len;
    }
}
