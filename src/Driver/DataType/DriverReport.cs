using System;

namespace Norvilin.Robobase.Component.Driver.DataType
{
    /// <summary>
    /// A device's diagnostics tagged with the kind of device that gave them.
    /// </summary>
    [Serializable]
    public class DriverReport
    {
        public DriverType Type { get; set; }
        public Diagnostics Diagnostics { get; set; }
    }
}
