namespace Norvilin.Robobase.Component.Driver.PantilCamera
{
    /// <summary>
    /// The camera's reply that a set command succeeded; it carries no data.
    /// </summary>
    public struct PantilSetSuccess : ICameraInfo
    {
    }
}
