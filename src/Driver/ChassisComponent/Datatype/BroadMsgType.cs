/*
 * Broadcast message kinds; only soft-emergency set, value 0, is defined.
 */
namespace Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype
{
    public enum BroadMsgType
    {
        SoftEmergencySet = 0
    }
}
