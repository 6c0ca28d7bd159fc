using System;

namespace Norvilin.Robobase.Component.Driver.ControlPanel
{
    /// <summary>
    /// One state frame of the carts control panel: raw lever readings and the button states.
    /// </summary>
    [Serializable]
    public class CartsPanelMsg
    {
        public int LeftThrottle;
        public int RightThrottle;
        public int SpeedLimitThrottle;
        public bool BtnA;
        public bool BtnB;
        public bool BtnStop;
        public bool AutoMode;
        public bool Backward;
        public bool BtnSpeedLimitZero;
        public bool DeviceFailed;
    }
}
