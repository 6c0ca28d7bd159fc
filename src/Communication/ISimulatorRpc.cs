using System.Threading.Tasks;

namespace Norvilin.Robobase.Component.Communication
{
    /// <summary>
    /// Base simulator RPC; each call targets one robot id (1-256) and returns a success flag.
    /// </summary>
    public interface ISimulatorRpc
    {
        /// <summary>
        /// 调整仿真器运行状态为开始
        /// </summary>
        /// <param name="id">机器人ID(1-256)</param>
        Task<bool> Start(int id);


        /// <summary>
        /// 调整仿真器运行状态为停止
        /// </summary>
        /// <param name="id">机器人ID(1-256)</param>
        Task<bool> Stop(int id);
    }
}
