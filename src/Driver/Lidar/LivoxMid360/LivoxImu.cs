using System.Runtime.InteropServices;

namespace Norvilin.Robobase.Component.Driver.Lidar.LivoxMid360
{
    /// <summary>
    /// Livox MID-360 IMU 数据点（24 字节）
    ///
    /// 每个点包含加速度和角速度测量值。
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct LivoxImu
    {
        /// <summary>
        /// X 轴角速度，单位：rad/s
        /// </summary>
        public float GyroX;

        /// <summary>
        /// Y 轴角速度，单位：rad/s
        /// </summary>
        public float GyroY;

        /// <summary>
        /// Z 轴角速度，单位：rad/s
        /// </summary>
        public float GyroZ;

        /// <summary>
        /// X 轴加速度，单位：g
        /// </summary>
        public float AccX;

        /// <summary>
        /// Y 轴加速度，单位：g
        /// </summary>
        public float AccY;

        /// <summary>
        /// Z 轴加速度，单位：g
        /// </summary>
        public float AccZ;
    }
}
