/*
 * Wraps a polygon vertex array as an obstacle with a process-wide sequential id and a center taken
 * from the Average extension over the vertices; ObstacleKits reads the vertices edge by edge,
 * wrapping the last vertex back to the first.
 */
using System;
using System.Linq;
using Norvilin.Robobase.Geometry;
using Norvilin.Robobase.Component.Ext;

namespace Norvilin.Robobase.Component.Algorithm.LidarDetection.DataType
{
    [Serializable]
    public class Obstacle
    {
        /// <summary>
        /// 唯一标识符
        /// </summary>
        public int Id { get; private set; }

        /// <summary>
        /// 用于生成唯一ID的静态计数器
        /// </summary>
        private static int _idCounter = 0;

        /// <summary>
        /// 顶点序列
        /// </summary>
        public Pose2D[] Vertexs;

        /// <summary>
        /// 障碍物形心
        /// </summary>
        public Pose2D Center;

        /// <summary>
        /// Obstacle类的构造函数
        /// </summary>
        /// <param name="vertexs">障碍物的顶点数组</param>
        /// <remarks>
        /// 输入多边形的顶点错误的话后续计算可能出错
        /// </remarks>
        public Obstacle(Pose2D[] vertexs)
        {
            // The id is taken before the center is computed, so a constructor that throws on bad
            // vertices still consumes a number.
            Id = GenerateUniqueId();
            Vertexs = vertexs;
            Center = vertexs.Average();
        }

        /// <summary>
        /// 生成唯一ID
        /// </summary>
        private static int GenerateUniqueId()
        {
            // Interlocked gives concurrent constructions distinct ids from the shared static
            // counter; the first obstacle gets 1.
            return System.Threading.Interlocked.Increment(ref _idCounter);
        }

        public override string ToString()
        {
            string vertexsString = Vertexs != null ? string.Join(", ", Vertexs.Select(v => v.ToString())) : "null";
            return $"Obstacle(Id: {Id}, Center: {Center}, Vertexs: [{vertexsString}])";
        }
    }
}
