/*
 * Turns combined GPGGA/GNHDT pairs into planar poses relative to a WGS84 reference point. Each run
 * waits for whichever input has data first. A new reference replaces the stored origin and cleans
 * both port caches. An NMEA pair is converted only when an origin exists, the gap since the
 * previous pair is within the timeout and the fix quality is 4. Without an origin, the component
 * asks upstream to push one and drops the pair.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Driver.Rtk.DataType;
using Norvilin.Robobase.Component.Driver.Rtk;
using Norvilin.Robobase.Component.Coordinate.Tools;
using Norvilin.Robobase.Geometry;

namespace Norvilin.Robobase.Component.Driver.Rtk
{
    [Serializable]
    public class GpggaToPose2D : BaseComponent
    {
        /// <summary>
        /// Largest allowed difference between the BornTime values of consecutive pairs, in
        /// BornTime's own units.
        /// </summary>
        private const double timeout = 3000.0;

        private Wgs84 _refer;
        private Stamp<(Gpgga,Gnhdt)> lastnmeaStamp;

        public InputPort<Stamp<(Gpgga, Gnhdt)>> InputPortNmea = new InputPort<Stamp<(Gpgga, Gnhdt)>>();
        public InputPort<Stamp<Wgs84>> InputWgs84Refer = new InputPort<Stamp<Wgs84>>();

        public OutputPort<Stamp<Pose2D>> OutputPortPose2D = new OutputPort<Stamp<Pose2D>>();
        public OutputPort<Stamp<Trigger>> OutputWgs84RefPushTrigger = new OutputPort<Stamp<Trigger>>();

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var tasknmea = InputPortNmea.WaitToReadAsync(token);
            var taskWgs84Refer = InputWgs84Refer.WaitToReadAsync(token);

            var completedTask = await Task.WhenAny(tasknmea, taskWgs84Refer);

            if (ReferenceEquals(completedTask, tasknmea))
            {
                var nmea = await InputPortNmea.ReadAsync(token);
                if (this._refer == null)
                {
                    await OutputWgs84RefPushTrigger.WriteAsync(StampFactory.Make(new Trigger()), token);
                    return;
                }

                //丢帧跳过，如果多余timeout时间未处理则下一帧会被跳过
                if (lastnmeaStamp != null && Math.Abs(nmea.BornTime - this.lastnmeaStamp.BornTime) > timeout)
                {
                    // A gap above the timeout drops this pair and clears the history, so the next
                    // pair is accepted. For example, last BornTime 1000 and this one 5000 give a
                    // gap of 4000 > 3000, so this pair is skipped.
                    this.lastnmeaStamp = null;
                    return;
                }

                // Recorded before the fix-quality check, so pairs without a fixed solution still
                // count as the previous pair for the gap test.
                this.lastnmeaStamp = nmea;

                var st = nmea.Data.Item1;
                var sa = nmea.Data.Item2;

                if (st.FixQuality != 4) //必须是固定解才能转为位姿，否则不会ack
                {
                    return;
                }

                var wgs84 = st.GetWgs84();
                
                var enu = CoordinateConverter.Wgs84ToEnu(wgs84, this._refer);

                // x takes north and y takes negated east; heading is the GNHDT angle negated and
                // converted to radians, so 90 degrees becomes -π/2.
                var p = new Pose2D(enu.N, -enu.E, -sa.Direction * (Math.PI / 180.0));

                await OutputPortPose2D.WriteAsync(StampFactory.Make(p), token);
            }

            // Both branches test the same completed task, so at most one of them runs per call.
            if (ReferenceEquals(completedTask, taskWgs84Refer))
            {
                var nmea = await InputWgs84Refer.ReadAsync(token);
                this._refer = nmea.Data;
                ((BasePort)InputPortNmea).CleanCache();
                ((BasePort)InputWgs84Refer).CleanCache();
            }
        }

    }

}
