namespace Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype
{
    /// <summary>
    /// Node type of a raw frame sent to the PC: the motor controllers (ECU, 0x11) and the steering
    /// controller (TCU, 0x12).
    /// </summary>
    public enum DebugMsgType : byte
    {
        McuToPc = Autocan.Ecu.Type,
        TcuToPc = Autocan.Tcu.Type
    }
}
