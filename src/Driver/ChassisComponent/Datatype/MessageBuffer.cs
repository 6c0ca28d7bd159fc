/*
 * Accumulates received bytes in a fixed array and splits them into frames. NotifyReceived appends
 * at the cursor. ProcessBuffer scans for the start byte and reads the header to learn the frame
 * length. It yields frames whose checksum matches, then shifts the unread tail to the front.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype {
    public class MessageBuffer {
        private readonly byte[] buffer;
        private int cursor;

        public MessageBuffer(int bufferSize) {
            buffer = new byte[bufferSize];
            cursor = 0;
        }

        public void NotifyReceived(byte[] data, int count) {
            if (buffer == null) {
                return;
            }
            // The count is bounded by 0 and the free space. With a 64-byte buffer and cursor 60,
            // the bounds are 0 and 4.
            var actualCount = Convert.ToInt32(MathExtend.Clamp(count, 0, buffer.Length - cursor));
            Array.Copy(data, 0, buffer, cursor, actualCount);
            cursor += actualCount;
        }

        public IEnumerable<Message> ProcessBuffer() {
            var start = 0;
            while (start < cursor) {
                // 寻找帧头
                while (start < cursor && buffer[start] != Autocan.StartFmx) {
                    start++;
                }
                if (start >= cursor) {
                    break;
                }
                var size = 6;   //> 当前的符合要求的最大数据帧长度
                if (cursor < start + size) {
                    break;
                }
                var data = buffer.Skip(start).Take(size).ToArray();
                var head = new Header(data.Take(Autocan.HeadLength).ToArray());
                if (head.DataField) {
                    size += Autocan.DataLength;
                }
                if (cursor < start + size) {
                    break;
                }
                // 已经得到A数据帧
                data = buffer.Skip(start).Take(size).ToArray();
                // The checksum covers the bytes between the start byte and the last byte; for a
                // 6-byte frame that is bytes 1 to 4.
                var crc8Data = data.Skip(1).Take(size - 2).ToArray();
                var crc8 = data[size - 1];
                // 验证CRC8
                if (Crc8Calculator.CalculateCRC8(crc8Data, 0, crc8Data.Length) == crc8) {
                    yield return new Message(data);
                }

                // A frame with a bad checksum is skipped whole, not rescanned byte by byte.
                start += size;
            }

            // 左移
            Array.Copy(buffer, start, buffer, 0, cursor - start);
            cursor -= start;
        }
    }
}
