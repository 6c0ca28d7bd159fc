using System;
using System.Runtime.InteropServices;

namespace Norvilin.Robobase.Component.Driver.Lidar.LivoxMid360
{
    /// <summary>
    /// Livox MID-360 Point Cloud Frame Header
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct LivoxPointCloudFrameHeader
    {
        /// <summary>
        /// 协议版本号，用于识别协议版本
        /// </summary>
        public byte Version;

        /// <summary>
        /// 数据帧长度，单位：字节
        /// </summary>
        public ushort Length;

        /// <summary>
        /// 采样间隔，单位：0.1us
        /// </summary>
        public ushort TimeInterval;

        /// <summary>
        /// 每帧中的点数量
        /// </summary>
        public ushort DotNum;

        /// <summary>
        /// UDP数据包计数（数据包上传计数）
        /// </summary>
        public ushort UdpCount;

        /// <summary>
        /// 帧计数
        /// </summary>
        public byte FrameCount;

        /// <summary>
        /// 点云数据类型
        /// </summary>
        public byte DataType;

        /// <summary>
        /// 时间同步类型
        /// </summary>
        public byte TimeType;

        /// <summary>
        /// 保留字段
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
        public byte[] Reserved;

        /// <summary>
        /// 帧校验码
        /// </summary>
        public uint Crc32;

        /// <summary>
        /// 当前数据帧第一个点的时间戳，单位：ns
        /// </summary>
        public ulong Timestamp;
    }
}
