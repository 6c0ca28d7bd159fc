/*
 * Checks and computes a checksum of CrcLength bytes over a byte array.
 */
namespace Norvilin.Robobase.Component.Communication.ByteStream.Tools
{
    public interface ICrcValidator
    {
        int CrcLength { get; }
        bool Validate(byte[] data, byte[] crc);

        byte[] ComputeCrc(byte[] data);
    }
}
