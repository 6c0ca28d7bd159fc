/*
 * Adds to the simulator start/stop calls one that sets the Wgs84 reference for a given robot ID
 * and resolves to a success flag.
 */
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Driver.Rtk.DataType;

namespace Norvilin.Robobase.Component.Communication
{
    public interface ISimulatorRtkRpc : ISimulatorRpc
    {
        /// <summary>
        /// 设置基准参考系
        /// </summary>
        /// <param name="id">机器人ID(1-256)</param>
        /// <param name="reference">参考系</param>
        Task<bool> SetReference(int id, Wgs84 reference);
    }
}
