/*
 * Wire types for UDP traffic. UdpEndPointPack pairs a payload with a remote IP and port. UdpPacket
 * is one fragment of a larger message. ToBytes writes a 24-byte little-endian header followed by
 * the data: five Int32 fields, then a CRC-32 of those first 20 bytes. FromBytes reads that layout
 * back and returns null for input that is too short, has a bad header checksum, or declares a data
 * length that does not fit. CRC32 provides the checksum from a lookup table built once in its
 * static constructor.
 */
using System;
using System.Linq;
using System.Net;
using System.IO;

namespace Norvilin.Robobase.Component.Communication.Udp.DataType
{
    [Serializable]
    public struct UdpEndPointPack<T>
    {
        public IPAddress IpAddress { get; set; }
        public int Port { get; set; }
        public T Data;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="ipAddress">IP地址</param>
        /// <param name="port">端口</param>
        /// <param name="data">数据</param>
        public UdpEndPointPack(IPAddress ipAddress, int port, T data)
        {
            IpAddress = ipAddress;
            Port = port;
            Data = data;
        }

        public override string ToString()
        {
            return $"IpAddress: {IpAddress}, Port: {Port}, Data: {Data}";
        }
    }

    [Serializable]
    public class UdpPacket
    {
        /// <summary>
        /// 每个包ID号
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// 总包数
        /// </summary>
        public int TotalPackets { get; set; }

        /// <summary>
        /// 总包长度
        /// </summary>
        public int TotalLength { get; set; }

        /// <summary>
        /// 当前包ID
        /// </summary>
        public int CurrentPacketNumber { get; set; }
        /// <summary>
        /// 数据长度
        /// </summary>
        public int DataLength { get; set; }

        /// <summary>
        /// 协议头CRC校验
        /// </summary>
        public UInt32 HeaderCRC { get; set; }

        /// <summary>
        /// 数据
        /// </summary>
        public byte[] Data { get; set; }

        /// <summary>
        /// Recomputes and sets HeaderCRC as a side effect, replacing any earlier value. Offsets
        /// 0–19 hold Id, TotalPackets, TotalLength, CurrentPacketNumber and DataLength, offsets
        /// 20–23 hold the CRC, and offset 24 onward holds all of Data. DataLength is written as
        /// set, so the caller must keep it equal to Data's length, because FromBytes reads back
        /// exactly that many bytes.
        /// </summary>
        public byte[] ToBytes()
        {
            using (var memoryStream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(memoryStream))
                {
                    writer.Write(Id);
                    writer.Write(TotalPackets);
                    writer.Write(TotalLength);
                    writer.Write(CurrentPacketNumber);
                    writer.Write(DataLength);

                    // At this point the stream holds exactly the 20 bytes of the five fields, so
                    // the checksum covers those fields and nothing else.
                    var headerBytes = memoryStream.ToArray().Take(20).ToArray();
                    HeaderCRC = CRC32.ComputeChecksum(headerBytes);
                    writer.Write(HeaderCRC);
                    writer.Write(Data);

                    return memoryStream.ToArray();
                }
            }
        }

        public static UdpPacket FromBytes(byte[] bytes)
        {
            // 24 is the header size: 20 bytes of fields plus the 4-byte CRC.
            if (bytes.Length < 24) // 最小包长度检查: 确保头部信息完整
            {
                return null;
            }
            using (var memoryStream = new MemoryStream(bytes))
            {
                using (var reader = new BinaryReader(memoryStream))
                {
                    int id = reader.ReadInt32();
                    int totalPackets = reader.ReadInt32();
                    int totalLength = reader.ReadInt32();
                    int currentPacketNumber = reader.ReadInt32();
                    int dataLength = reader.ReadInt32();
                    uint receivedHeaderCRC = reader.ReadUInt32();
                    // The checksum is recomputed over the same 20 raw bytes that ToBytes covered.
                    var headerBytes = bytes.Take(20).ToArray();
                    var computedHeaderCRC = CRC32.ComputeChecksum(headerBytes);
                    //如果包头校验不符，抛弃
                    if (receivedHeaderCRC != computedHeaderCRC)
                    {
                        return null;
                    }

                    //如果数据长度异常，跳过这个包继续接收
                    if (dataLength < 0 || dataLength > (memoryStream.Length - memoryStream.Position))
                    {
                        return null;
                    }

                    // The check above guarantees dataLength fits in what remains after the 24-byte
                    // header. For example, a 30-byte buffer allows up to 6 bytes. Bytes past
                    // dataLength are ignored.
                    byte[] receivedData = reader.ReadBytes(dataLength);

                    // HeaderCRC is not copied into the result, so it keeps its default of 0.
                    return new UdpPacket
                    {
                        Id = id,
                        TotalPackets = totalPackets,
                        TotalLength = totalLength,
                        CurrentPacketNumber = currentPacketNumber,
                        DataLength = dataLength,
                        Data = receivedData
                    };
                }
            }
        }
    }

    public class CRC32
    {
        private static UInt32[] table;

        static CRC32()
        {
            // 0xEDB88320 is the bit-reversed form of the standard CRC-32 polynomial, which makes
            // this the common reflected CRC-32.
            UInt32 poly = 0xedb88320;
            table = new UInt32[256];
            UInt32 temp = 0;
            // Each entry is the CRC of one byte value, built by eight shift-and-conditional-XOR
            // steps; entry 0 stays 0.
            for (UInt32 i = 0; i < table.Length; ++i)
            {
                temp = i;
                for (int j = 8; j > 0; --j)
                {
                    if ((temp & 1) == 1)
                    {
                        temp = (temp >> 1) ^ poly;
                    }
                    else
                    {
                        temp >>= 1;
                    }
                }
                table[i] = temp;
            }
        }

        public static UInt32 ComputeChecksum(byte[] bytes)
        {
            // The CRC starts from all ones and is inverted at the end, so an empty array returns
            // 0.
            UInt32 crc = 0xffffffff;
            for (int i = 0; i < bytes.Length; ++i)
            {
                // The low byte of the running CRC, XOR the input byte, picks the table entry,
                // which processes one byte per step instead of one bit.
                byte index = (byte)(((crc) & 0xff) ^ bytes[i]);
                crc = (crc >> 8) ^ table[index];
            }
            return ~crc;
        }
    }
}
