/*
 * Extends the simulator start/stop calls with one that sets a robot's chassis pose and resolves to
 * a success flag.
 */
using System.Threading.Tasks;
using Norvilin.Robobase.Geometry;

namespace Norvilin.Robobase.Component.Communication
{
    public interface ISimulatorChassisRpc : ISimulatorRpc
    {
        /// <summary>
        /// 设置底盘位姿
        /// </summary>
        /// <param name="id">机器人ID(1-256)</param>
        Task<bool> SetPose2D(int id, Pose2D pose);
    }
}
