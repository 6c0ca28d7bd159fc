/*
 * Byte-backed Mcu state with Running 0 and Stop 1, unlike NodeState's 0x10 and 0xff.
 */
namespace Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype
{
    public enum McuState : byte
    {
        Running = 0,
        Stop = 1
    }
}
