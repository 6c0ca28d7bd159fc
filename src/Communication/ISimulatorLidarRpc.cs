namespace Norvilin.Robobase.Component.Communication
{
    /// <summary>
    /// Simulator lidar control for one robot id: Start claims the simulated lidar, Stop releases it.
    /// </summary>
    public interface ISimulatorLidarRpc : ISimulatorRpc
    {
    }
}
