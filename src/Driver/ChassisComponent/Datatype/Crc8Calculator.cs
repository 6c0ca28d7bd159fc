using System.Linq;
using Norvilin.Robobase.Component.Communication.ByteStream.Tools;

namespace Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype
{
    /// <summary>
    /// CRC-8 (polynomial 0x07) of the bytes from start up to, not including, end.
    /// </summary>
    public static class Crc8Calculator
    {
        private static readonly Crc8Validator Validator = new Crc8Validator(0x00, 0x07, 0x00);

        public static byte CalculateCRC8(byte[] data, int start, int end)
        {
            return Validator.ComputeCrc(data.Skip(start).Take(end - start).ToArray())[0];
        }
    }
}
