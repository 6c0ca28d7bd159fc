/*
 * Wraps one PantilMode value so it can travel as an ICameraInfo.
 */
namespace Norvilin.Robobase.Component.Driver.PantilCamera
{
    public struct PantilModeInfo : ICameraInfo
    {
        public PantilMode Mode;

        public PantilModeInfo(PantilMode mode)
        {
            this.Mode = mode;
        }
    }
}
