namespace Norvilin.Robobase.Component.Driver.PantilCamera
{
    /// <summary>
    /// A decoded camera reply: version, mode, angle, error or set-success information.
    /// </summary>
    public interface ICameraInfo
    {
    }
}
