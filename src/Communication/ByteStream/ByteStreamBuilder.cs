/*
 * Wraps a payload into one frame laid out as head byte, optional length field, payload and CRC,
 * following a ByteStreamRule; ByteStreamParser reads the same layout back. The constructor rejects
 * a CRC validator whose output width differs from the rule's CRC field. Build computes the CRC
 * over the bytes from CrcStartIndex up to the CRC field and writes it at the end of the frame.
 */
using System;
using System.Linq;
using Norvilin.Robobase.Component.Communication.ByteStream.Tools;
using ArgumentException = System.ArgumentException;

namespace Norvilin.Robobase.Component.Communication.ByteStream
{
    [Serializable]
    public class ByteStreamBuilder : BaseComponent
    {
        private readonly ByteStreamRule _rule;

        private readonly ICrcValidator _crcValidator;

        public ByteStreamBuilder(ByteStreamRule rule, ICrcValidator crcValidator)
        {
            _rule = rule;

            _crcValidator = crcValidator;

            if (_rule.CrcFieldSize != _crcValidator.CrcLength) {
                throw new ArgumentException("CRC field size not match");
            }
        }

        public byte[] Build(byte[] data)
        {
            // Example with the default rule (length field 2, CRC 2) and a 3-byte payload: 1 + 2 +
            // 3 + 2 = 8 bytes in total.
            var totalLength = 1 + _rule.LengthFieldSize + data.Length + _rule.CrcFieldSize;
            // 在帧头之后留一个数据长度字段
            var bufferWithHeader = new byte[totalLength];
            bufferWithHeader[0] = _rule.Head;
            Array.Copy(BitConverter.GetBytes(data.Length), 0, bufferWithHeader, 1, _rule.LengthFieldSize);

            // 修正length字段
            if (_rule.IsTotalLength) {
                if (_rule.LengthFieldSize == 0) {
                    // skip
                } else if (_rule.LengthFieldSize == 1) {
                    // A one-byte field stores only the low 8 bits of the length, so lengths above
                    // 255 do not fit it.
                    bufferWithHeader[1] = (byte) totalLength;
                } else if (_rule.LengthFieldSize == 2) {
                    // Two-byte lengths are written in the host's BitConverter byte order, and the
                    // parser reads them back with ToInt16 in the same order.
                    Array.Copy(BitConverter.GetBytes(totalLength), 0, bufferWithHeader, 1, _rule.LengthFieldSize);
                } else {
                    throw new ArgumentException("Invalid length field size");
                }
            } else {
                if (_rule.LengthFieldSize == 0) {
                    // skip
                } else if (_rule.LengthFieldSize == 1) {
                    bufferWithHeader[1] = (byte)data.Length;
                } else if (_rule.LengthFieldSize == 2) {
                    Array.Copy(BitConverter.GetBytes(data.Length), 0, bufferWithHeader, 1, _rule.LengthFieldSize);
                } else {
                    throw new ArgumentException("Invalid length field size");
                }
            }
            // 添充数据
            Array.Copy(data, 0, bufferWithHeader, 1 + _rule.LengthFieldSize, data.Length);

            // 计算Crc
            var crcDataLength = totalLength - _rule.CrcStartIndex - _rule.CrcFieldSize;
            // For the 8-byte example frame with CrcStartIndex 1, bytes 1 through 5 (length field
            // and payload) feed the CRC, which is written to bytes 6 and 7.
            Array.Copy(
                _crcValidator.ComputeCrc(bufferWithHeader.Skip(_rule.CrcStartIndex).Take(crcDataLength).ToArray()), 0,
                bufferWithHeader, 1 + _rule.LengthFieldSize + data.Length, _rule.CrcFieldSize);

            return bufferWithHeader;
        }
    }
}
