/*
 * Accumulates received bytes in a fixed-size buffer and extracts frames laid out the way
 * ByteStreamBuilder writes them. Callers push bytes with NotifyReceived and then enumerate
 * Process. Process scans for the head byte, works out the frame length from the length field or
 * from the rule's fixed-length callback, checks the CRC and yields each payload. Bytes that cannot
 * start a plausible frame are skipped one at a time. An incomplete trailing frame is moved to the
 * front of the buffer to wait for more data, so the cursor always counts the unprocessed bytes
 * held.
 */
using System;
using System.Collections.Generic;
using Norvilin.Robobase.Component.Communication.ByteStream.Tools;

namespace Norvilin.Robobase.Component.Communication.ByteStream
{
    public class ByteStreamParser
    {
        /// <summary>
        /// 读缓存中的游标
        /// </summary>
        public int Cursor => _cursor;
        
        /// <summary>
        /// 完整的帧协议规则
        /// </summary>
        private readonly ByteStreamRule _rule;

        /// <summary>
        /// CRC校验器
        /// </summary>
        private readonly ICrcValidator _crcValidator;

        /// <summary>
        /// 存储帧数据的缓存
        /// </summary>
        private readonly byte[] _buffer;

        /// <summary>
        /// 读缓存中的游标
        /// </summary>
        private int _cursor;

        public ByteStreamParser(ByteStreamRule rule, ICrcValidator crcValidator, int bufferSize = 1024)
        {
            _rule = rule;
            _crcValidator = crcValidator;

            // The buffer must be able to hold the longest frame; Process skips any head whose
            // declared length exceeds the buffer size.
            _buffer = new byte[bufferSize];
            _cursor = 0;

            if (_rule.CrcFieldSize != _crcValidator.CrcLength) {
                throw new ArgumentException("CRC field size not match");
            }
        }

        /// <summary>
        /// 通知解析器接收到新的字节。
        /// </summary>
        /// <param name="receivedByte"></param>
        public ByteStreamPackerError NotifyReceived(byte receivedByte)
        {
            if (_cursor >= _buffer.Length) {
                return ByteStreamPackerError.BufferOverflow;
            }

            _buffer[_cursor++] = receivedByte;
            return ByteStreamPackerError.Success;
        }

        public ByteStreamPackerError NotifyReceived(byte[] receivedBytes)
        {
            // When the bytes do not fit, as many as fit are stored, the rest are dropped and the
            // buffer is left full; Process can then free space by consuming complete frames.
            if (_cursor + receivedBytes.Length > _buffer.Length)
            {
                //根据接收byte长度 构造新数组 赋值到_buffer中
                Array.Copy(receivedBytes, 0, _buffer, _cursor, _buffer.Length - _cursor);
                _cursor = _buffer.Length;
                return ByteStreamPackerError.BufferOverflow;
            }

            Array.Copy(receivedBytes, 0, _buffer, _cursor, receivedBytes.Length);
            _cursor += receivedBytes.Length;
            return ByteStreamPackerError.Success;
        }

        /// <summary>
        /// 处理缓冲区收到的所有数据。
        /// 处理逻辑为：
        /// 接收端：
        /// 优先以帧头标志位分割数据，因
        /// 处理步骤为：
        /// 1. 先判断帧头
        /// 2. 然后获取帧长度，帧长度一般1到2个字节，拼接区间，得到帧长度。
        /// 3. 如果剩余长度不足，把数据往前挪，防止buffer的位置到尽头后，放不下数据了。
        /// 另外，_cursor记录的是总共读取了多少个字节。
        /// </summary>
        /// <returns>返回拆分的数据，不含crc和分帧头尾</returns>
        public IEnumerable<Tuple<byte[], ByteStreamPackerError>> Process()
        {
            // Set by any CRC mismatch during the scan; one CrcFailure entry is yielded after all
            // frames, however many mismatches occurred.
            bool isCrcValidError = false;
            /*
            * 记录处理过帧数据的结尾索引，用于之后字节数组的拷贝挪动操作
            */
            var start = 0;
            while (start < _cursor) {
                //去头分帧
                if (_buffer[start] != _rule.Head) {
                    start++;
                    continue;
                }
                //读帧长度
                if (_cursor < (start + 1 + _rule.LengthFieldSize)) {
                    //字节不够读 退出循环
                    break;
                }

                var length = 0;
                // Without a length field, the rule's GetFixLength callback gives the whole frame
                // length from the bytes at start, once MinLength bytes are present.
                if (_rule.LengthFieldSize == 0)
                {
                    // 无长度字段 根据帧头读取固定帧长度
                    if (_cursor < (start + _rule.MinLength))
                    {
                        // 没读到最小长度，字节不够读 退出循环
                        break;
                    }

                    //读取 帧头 查表
                    length = _rule.GetFixLength(_buffer, start);
                }
                else
                {
                    if(_rule.LengthFieldSize == 1)
                    {
                        length = _buffer[start + 1];
                    }
                    else if (_rule.LengthFieldSize == 2)
                    {
                        // The two-byte length is read as a signed 16-bit value, so values above
                        // 32767 come out negative and are then rejected by the minimum-length
                        // check.
                        length = BitConverter.ToInt16(_buffer, start + 1);
                    }
                    else
                    {
                        throw new ArgumentException("Unsupported length field size");
                    }

                    // The MaxLength limit applies only when it is larger than head, length field
                    // and CRC together; a smaller MaxLength, including 0, turns the check off.
                    if (length > _rule.MaxLength && _rule.MaxLength > 1 + _rule.LengthFieldSize + _rule.CrcFieldSize)
                    {
                        // 防止解出来的data字段超过最大长度, 比如说串口前几个字节就出问题, 这时候_cursor无法移出整个串口数据缓存区, 也会导致_cursor当前帧长度超过缓存区的而不会再进循环
                        // 分帧头错误 移位继续分帧
                        start++;
                        continue;
                    }

                    //帧长度（包括头尾）
                    if (!_rule.IsTotalLength)
                    {
                        //先头固定用1个字节,然后加上尾的长度得到报文总长度
                        length += _rule.LengthFieldSize + _rule.CrcFieldSize + 1;
                    }
                }

                // 帧长度不足以容纳帧头、长度字段和CRC，分帧头错误 移位继续分帧
                var minFrameLength = Math.Max(1 + _rule.LengthFieldSize + _rule.CrcFieldSize, _rule.CrcStartIndex + _rule.CrcFieldSize);
                // With the default rule the minimum is max(1+2+2, 1+2) = 5 bytes; anything shorter
                // cannot hold its own header and CRC.
                if (length < minFrameLength)
                {
                    start++;
                    continue;
                }

                // 帧长度超过缓存容量，分帧头错误 移位继续分帧
                if (length > _buffer.Length)
                {
                    start++;
                    continue;
                }

                //论证长度的正确性
                //如果 读取的_cursor索引所代表的数据小于帧数据需要的长度 退出循环 代表目前可以读取的长度小于所需要的长度
                //因为如果等于的话 结果为True 可以往后面继续操作  
                if (_cursor < (start + length))
                {
                    // A plausible frame that has not fully arrived stops the scan, and the bytes
                    // from start onward are kept for the next call.
                    break;
                }
                /* data段的长度*/
                //数据的长度 = 整个报文长度 - 帧尾(CRC) 长度 - 帧长度（length）长度 - 帧头固定的一字节
                var dataLength = length - _rule.CrcFieldSize - _rule.LengthFieldSize - 1;

                /// 校验crc
                var crcAreaLength = length - _rule.CrcStartIndex - _rule.CrcFieldSize;

                // Default-rule example: a length field of 3 gives length 3+2+2+1 = 8, data 8-2-2-1
                // = 3 bytes, a CRC area of 8-1-2 = 5 bytes starting at offset 1, and the CRC at
                // offsets 6 and 7.
                var crcArray = new byte[crcAreaLength];
                Array.Copy(_buffer, start + _rule.CrcStartIndex, crcArray, 0, crcAreaLength);
                var crcValue = new byte[_rule.CrcFieldSize];
                Array.Copy(_buffer, start + length - _rule.CrcFieldSize, crcValue, 0, _rule.CrcFieldSize);
                if (_crcValidator.Validate(crcArray, crcValue))
                {
                    //将经CRC校验过的 帧数据给截取出来 输出到data作为返回值
                    var data = new byte[dataLength];
                    Array.Copy(_buffer, start + 1 + _rule.LengthFieldSize, data, 0, dataLength);
                    //通过yield return返回一个Tuple的可枚举对象data。
                    yield return new Tuple<byte[], ByteStreamPackerError>(data, ByteStreamPackerError.Success);
                }
                else
                {
                    isCrcValidError = true;
                    // On a CRC mismatch only the head byte is skipped, so a real frame that starts
                    // inside the rejected bytes can still be found.
                    start++;
                    continue;
                }

                // 挪动start到这个帧的结尾，表示已经处理过该部分数据了
                start += length;
            }
            //挪动start到cursor尾部，到此位置表示当前cursor尾部的数据在当前帧无法继续处理完，需要下一次接收继续(以防数据帧还没有接收完)
            //根据start挪动数据并且修改cursor
            Array.Copy(_buffer, start, _buffer, 0, _cursor - start);
            // Process is an iterator, so this compaction and the cursor update run only when the
            // caller enumerates it to the end; stopping early leaves the buffer and cursor as they
            // were.
            _cursor -= start;
            if (isCrcValidError)
            {
                //通知校验错误
                yield return new Tuple<byte[], ByteStreamPackerError>(null, ByteStreamPackerError.CrcFailure);
            }
        }
    }
}
