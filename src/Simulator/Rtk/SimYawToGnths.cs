/*
 * Converts each simulated yaw in radians into a heading message in degrees, producing one output
 * per input.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Driver.Rtk.DataType;

namespace Norvilin.Robobase.Component.Simulator.Rtk
{
    [Serializable]
    public class SimYawToGnths : BaseComponent
    {
        public InputPort<Stamp<double>> InputYaw = new InputPort<Stamp<double>>();
        public OutputPort<Stamp<Gnhdt>> OutputGnths = new OutputPort<Stamp<Gnhdt>>();


        public override async Task ExecuteAsync(CancellationToken token)
        {
            var yaw = await InputYaw.ReadAsync(token);
            // Only one 360 is added, so the result lies in [0, 360) for yaw in [-π, 2π). For
            // example, -π/2 gives -90, which becomes 270.
            var yawDeg = yaw.Data * (180 / Math.PI);
            if (yawDeg < 0)
            {
                yawDeg += 360;
            }

            var gnhdt = new Gnhdt()
            {
                Direction = yawDeg
            };

            await OutputGnths.WriteAsync(gnhdt.MakeStamp(), token);
        }
    }
}
