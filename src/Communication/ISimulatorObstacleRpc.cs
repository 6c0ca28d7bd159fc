using System.Threading.Tasks;
using Norvilin.Robobase.Geometry;

namespace Norvilin.Robobase.Component.Communication
{
    /// <summary>
    /// Simulator obstacle control for one robot id; each Task resolves to a success flag.
    /// </summary>
    public interface ISimulatorObstacleRpc : ISimulatorRpc
    {
        /// <summary>
        /// 生成绝对位置障碍物
        /// </summary>
        /// <param name="id">机器人ID(1-256)</param>
        /// <param name="poses">障碍物位置</param>
        Task<bool> GenerateAbsCubes(int id, Pose2D[] poses);

        /// <summary>
        /// 生成相对位置障碍物
        /// </summary>
        /// <param name="id">机器人ID(1-256)</param>
        /// <param name="poses">障碍物位置</param>
        Task<bool> GenerateRelativeCubes(int id, Pose2D[] poses);

        /// <summary>
        /// 清空障碍物
        /// </summary>
        /// <param name="id">机器人ID(1-256)</param>
        Task<bool> ClearObstacles(int id);
    }
}
