/*
 * Identifies a UDP peer as either chassis (0) or controller (1).
 */
namespace Norvilin.Robobase.Component.Communication.Udp.DataType
{
    public enum UdpDeviceType
    {
        Chassis = 0,
        Controller = 1
    }
}
