namespace Norvilin.Robobase.Component.Tools.SerializerData
{
    /// <summary>
    /// Timeout is 0 and CrcCheckFailed is 1, the reverse of the order of the 801 and 802 codes in
    /// DriverErrorCode.
    /// </summary>
    public enum UdpCombinerErrorType
    {
        /// <summary>
        /// 超时
        /// </summary>
        Timeout,
        /// <summary>
        /// 校验失败
        /// </summary>
        CrcCheckFailed
    }
}
