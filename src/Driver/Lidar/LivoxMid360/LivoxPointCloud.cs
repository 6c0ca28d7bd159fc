using System.Runtime.InteropServices;

namespace Norvilin.Robobase.Component.Driver.Lidar.LivoxMid360
{
    /// <summary>
    /// Livox MID-360 笛卡尔坐标系点云数据点（高精度）
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct LivoxPointCloud
    {
        /// <summary>
        /// X 轴坐标，单位：mm
        /// </summary>
        public int X;

        /// <summary>
        /// Y 轴坐标，单位：mm
        /// </summary>
        public int Y;

        /// <summary>
        /// Z 轴坐标，单位：mm
        /// </summary>
        public int Z;

        /// <summary>
        /// 反射率，范围 0-255
        /// </summary>
        public byte Reflectivity;

        /// <summary>
        /// 点标签
        /// </summary>
        public byte Tag;
    }
}
