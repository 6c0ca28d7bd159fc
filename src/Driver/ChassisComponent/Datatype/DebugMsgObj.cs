namespace Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype
{
    /// <summary>
    /// Node index and command bytes of raw frames sent to the PC: the left and right motor nodes,
    /// the current encoder value and the current value timeout.
    /// </summary>
    public enum DebugMsgObj : byte
    {
        RSteer = Autocan.Ecu.Node.Right,
        LSteer = Autocan.Ecu.Node.Left,
        EncoderData = Autocan.Ecu.CurrentSpeed,
        TcuTimeout = Autocan.Tcu.CurrentTimeout
    }
}
