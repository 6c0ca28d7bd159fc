/*
 * Chassis call result as OK 0, Error 1, Timeout 2, all non-negative, unlike RtResult.
 */
namespace Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype
{
    public enum ChassisRet
    {
        OK = 0,

        Error = 1,

        Timeout = 2
    }
}
