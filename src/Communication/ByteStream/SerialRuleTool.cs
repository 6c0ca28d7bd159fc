using System;

namespace Norvilin.Robobase.Component.Communication.ByteStream
{
    /// <summary>
    /// 帧协议规则类。
    /// </summary>
    public class ByteStreamRule
    {
        /// <summary>
        /// 帧起始字节。
        /// </summary>
        public byte Head { get; set; }

        /// <summary>
        /// 长度字段的宽度（0/1/2）。
        /// </summary>
        public int LengthFieldSize { get; set; }

        /// <summary>
        /// 一帧的固定长度
        /// </summary>
        public Func<byte[], int, int> GetFixLength { get;  set;}

        /// <summary>
        /// 帧的最小长度
        /// </summary>
        public int MinLength { get; set; }

        /// <summary>
        /// 帧的数据部分的长度的最大值
        /// </summary>
        public int MaxLength { get; set; }
        
        /// <summary>
        /// 长度字段表示的是否是从起始符至校验码结束总长度。
        /// </summary>
        public bool IsTotalLength { get; set; }

        /// <summary>
        /// CRC校验开始的索引（包含）。
        /// </summary>
        public int CrcStartIndex { get; set; }

        /// <summary>
        /// CRC的宽度（0/1/2/4）。
        /// </summary>
        public int CrcFieldSize { get; set; }
    }

    /// <summary>
    /// 提供测试帧协议规则类的方法。
    /// </summary>
    public static class ByteStreamRuleTestKit
    {
        /// <summary>
        /// 创建一个默认的帧协议规则对象。一般仅在开发的时候使用。
        /// </summary>
        /// <returns>默认的帧协议规则</returns>
        public static ByteStreamRule CreateDefault()
        {
            return new ByteStreamRule()
            {
                Head = 0x01,
                LengthFieldSize = 2,
                MaxLength = 20,
                IsTotalLength = false,
                CrcStartIndex = 1,
                CrcFieldSize = 2,
            };
        }
    }
}
