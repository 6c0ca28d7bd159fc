/*
 * Simulates an RTK receiver for tests. Each run waits a second, reads an integer mark from the
 * component properties and starts a background task. That task emits sample GPGGA fixes, a
 * service-connection flag and a GNHDT heading, chosen by boolean properties; the run then emits a
 * trigger. Every sample carries the same mark as the trigger, so receivers can match them. The
 * background task is not awaited, so the trigger can arrive before, between or after the samples.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Driver.Monitor;
using Norvilin.Robobase.Component.Driver.Rtk;
using Norvilin.Robobase.Component.Driver.Rtk.DataType;

namespace Norvilin.Robobase.Component.Driver.Monitor
{
    [Serializable]
    public class RTKMonitorMock : BaseComponent
    {
        public OutputPort<Stamp<Gnhdt>> OutputGnths = new OutputPort<Stamp<Gnhdt>>();
        public OutputPort<Stamp<Gpgga>> OutputGpgga = new OutputPort<Stamp<Gpgga>>();

        public OutputPort<Stamp<bool>> OutputRtkQxwzServiceConnectSignal = new OutputPort<Stamp<bool>>();
        public OutputPort<Stamp<Trigger>> OutputTrigger = new OutputPort<Stamp<Trigger>>();

        /// <summary>
        /// Pause before each run emits anything, passed to Task.Delay and so taken as milliseconds.
        /// </summary>
        private int triggerMillSeconds = 1000;


        public override async Task ExecuteAsync(CancellationToken token)
        {
            await Task.Delay(triggerMillSeconds);

            // Mark must be stored as a boxed int, or the unboxing cast below throws; when the
            // property is absent the mark stays 0.
            var markObj = GetProperty("Mark");
            int mark = default;
            if (markObj != null)
                mark = (int)markObj;

            _ = Task.Run(async () =>
            {
                // A switch property that is missing or not a bool counts as false. If both GPGGA
                // switches are on, the fixed-solution sample is written before the single-point
                // one.
                if (GetProperty("NormalGpgga") is bool NormalGpgga && NormalGpgga)
                {
                    await this.OutputGpgga.WriteAsync(
                        StampFactory.MakeWithMark(new Gpgga() 
                        { 
                            Longitude = 0, 
                            Latitude = 0, 
                            Altitude = 0, 
                            FixQuality = 4,//固定解
                            GeoidalSeparation = 0, 
                            Hdop = 0, 
                            NumberOfSatellites = 23, 
                            AgeOfDgpsData = 0 
                        }, mark)
                        , token);
                }

                if (GetProperty("NoFixtureGpgga") is bool NoFixtureGpgga && NoFixtureGpgga)
                {
                    await this.OutputGpgga.WriteAsync(
                         StampFactory.MakeWithMark(new Gpgga()
                         {
                             Longitude = 0,
                             Latitude = 0,
                             Altitude = 0,
                             FixQuality = 1,//单点解
                             GeoidalSeparation = 0,
                             Hdop = 0,
                             NumberOfSatellites = 23,
                             AgeOfDgpsData = 0
                         }, mark)
                         , token);
                }
                

                // Unlike the other outputs, the connection flag is written on every run: false
                // only when the error switch is a bool set to true, true otherwise.
                if (GetProperty("RTKServiceConnectError") is bool RTKServiceConnectError && RTKServiceConnectError)
                {
                    await this.OutputRtkQxwzServiceConnectSignal.WriteAsync(StampFactory.MakeWithMark(false, mark), token);
                }
                else
                {
                    await this.OutputRtkQxwzServiceConnectSignal.WriteAsync(StampFactory.MakeWithMark(true, mark), token);
                }
                
                if (GetProperty("NormalGnths") is bool NormalGnths && NormalGnths)
                {
                    // A heading of 180 degrees; NmeaToPose2D turns this into a yaw of -π plus its
                    // DiffYaw offset.
                    await this.OutputGnths.WriteAsync(StampFactory.MakeWithMark(new Gnhdt() { Direction = 180 }, mark), token);
                }
            });

            await this.OutputTrigger.WriteAsync(StampFactory.MakeWithMark(new Trigger(), mark), token);
        }
    }
}
