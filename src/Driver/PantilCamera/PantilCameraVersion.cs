/*
 * Wraps one version string as an ICameraInfo value, with no further behavior.
 */
namespace Norvilin.Robobase.Component.Driver.PantilCamera
{
    public struct PantilCameraVersion : ICameraInfo
    {
        public string Version;

        public PantilCameraVersion(string version)
        {
            Version = version;
        }
    }
}
