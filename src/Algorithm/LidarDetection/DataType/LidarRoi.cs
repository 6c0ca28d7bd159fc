using Norvilin.Robobase.Component.Algorithm.LidarDetection.DataType;
using Norvilin.Robobase.Component.Algorithm.LidarDetection.Tools.Analytical;
using Norvilin.Robobase.Geometry;

namespace Norvilin.Robobase.Component.Algorithm.LidarDetection.DataType
{
    /// <summary>
    /// 表示激光雷达感兴趣区域 (ROI) 的类。
    /// </summary>
    public class LidarRoi
    {
        // 固定的投影距离
        private const double projectionDistance = 0.1; // 0.1m

        /// <summary>
        /// 处理后的区域顶点数组。
        /// </summary>
        public Pose2D[] Vertices { get; }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="vertices">原始的区域顶点数组</param>
        public LidarRoi(Pose2D[] vertices)
        {
            // The corners are replaced by a convex hull computed with a fixed 0.1 m projection
            // distance. Input order does not matter.
            Vertices = ConvexHull.ComputeConvexHull(vertices, projectionDistance, false);
        }
    }
}
