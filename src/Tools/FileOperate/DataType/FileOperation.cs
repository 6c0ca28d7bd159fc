namespace Norvilin.Robobase.Component.Tools.FileOperate.DataType
{
    /// <summary>
    /// 数据包枚举
    /// </summary>
    public enum FileOperation
    {
        /// <summary>
        /// 扫描文件
        /// </summary>
        Scan = 0,
        /// <summary>
        /// 修改文件名称
        /// </summary>
        Rename,
        /// <summary>
        /// 删除文件
        /// </summary>
        Remove,
    }
}
