/*
 * Wraps one protocol version string as an ICameraInfo value, with no further behavior.
 */
namespace Norvilin.Robobase.Component.Driver.PantilCamera
{
    public struct PantilProtocolVersion : ICameraInfo
    {
        public string Version;

        public PantilProtocolVersion(string version)
        {
            Version = version;
        }
    }
}
