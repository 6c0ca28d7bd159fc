namespace Norvilin.Robobase.Component.Driver.Lidar.DataType
{
    /// <summary>
    /// LD19 雷达数据包常量
    /// </summary>
    public static class Ld19
    {
        /// <summary>
        /// 帧头
        /// </summary>
        public const byte Sof = 0x54;

        /// <summary>
        /// 版本与长度
        /// </summary>
        public const byte VerLen = 0x2C;

        /// <summary>
        /// 每包点数
        /// </summary>
        public const byte PointNum = 12;

        /// <summary>
        /// 校验长度
        /// </summary>
        public const byte CrcLen = 1;

        /// <summary>
        /// 数据包长度
        /// </summary>
        public const byte PackLen = 47;
    }
}
