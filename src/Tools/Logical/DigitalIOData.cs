namespace Norvilin.Robobase.Component.Tools.Logical
{
    /// <summary>
    /// NO开关的切换状态
    /// </summary>
    public enum NOSwitchStatus
    {
        /// <summary>
        /// 开关闭合
        /// </summary>
        Connect,
        /// <summary>
        /// 开关松开
        /// </summary>
        Disconnect
    }

    /// <summary>
    /// NC开关的切换状态
    /// </summary>
    public enum NCSwitchStatus
    {
        /// <summary>
        /// 开关闭合
        /// </summary>
        Connect,
        /// <summary>
        /// 开关松开
        /// </summary>
        Disconnect
    }
}
