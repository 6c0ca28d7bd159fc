namespace Norvilin.Robobase.Component.Communication.ByteStream
{
    /// <summary>
    /// Parse outcome; CrcFailure and BufferOverflow are kept apart so callers can handle each one.
    /// </summary>
    public enum ByteStreamPackerError
    {
        /// <summary> 解析成功 </summary>
        Success,

        /// <summary> Crc校验失败 </summary>
        CrcFailure,

        /// <summary> 解析缓冲区溢出 </summary>
        BufferOverflow
    }
}
