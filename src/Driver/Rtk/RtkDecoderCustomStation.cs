/*
 * Splits incoming serial bytes into CRLF-terminated lines and routes each line by its prefix.
 * Lines starting with #BESTPOSA are forwarded unchanged as strings. GPGGA, GNHDT and GPRMC
 * sentences that pass their type's validity check are parsed and published on the matching typed
 * port. Each ExecuteAsync call consumes one input chunk and then drains every complete line
 * currently buffered, so a partial line waits until a later chunk completes it. When
 * SyncSystemTime is on, the first GPRMC handled successfully also sets the system clock.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Common;
using Norvilin.Robobase.Component.Driver.Rtk.DataType;
using Norvilin.Robobase.Component.Driver.Rtk.Tools;

namespace Norvilin.Robobase.Component.Driver.Rtk
{
    [Serializable]
    public class RtkDecoderCustomStation : BaseComponent
    {
        public const int SerialReadTimeout = 15000;
        /// <summary>
        /// Keeps bytes across calls so that a line split over several serial chunks is joined
        /// before it is decoded.
        /// </summary>
        private readonly ByteBuffer _serialBuffer = new ByteBuffer("\r\n");

        /// <summary>
        /// Only its zero state is tested, so the system time is set at most once per component
        /// instance.
        /// </summary>
        private int _syncSystemTimeCount;

        public InputPort<Stamp<byte[]>> InputSerial = new InputPort<Stamp<byte[]>>();
        public OutputPort<Stamp<Gnhdt>> OutputGnhdt = new OutputPort<Stamp<Gnhdt>>();
        public OutputPort<Stamp<Gpgga>> OutputGpgga = new OutputPort<Stamp<Gpgga>>();
        public OutputPort<Stamp<Gprmc>> OutputGprmc = new OutputPort<Stamp<Gprmc>>();

        public OutputPort<Stamp<string>> OutputBestPosa = new OutputPort<Stamp<string>>();

        public bool PrintRawData;
        public bool SyncSystemTime = true;

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var stamp = await InputSerial.ReadAsync(token);
            _serialBuffer.Add(stamp.Data);

            string line;
            do
            {
                // A null result is treated as having no complete line left, which ends the drain
                // loop for this call.
                line = _serialBuffer.Extract();
                if (line == null) break;
                if (PrintRawData) Logger.Trace(line);
                // This is checked before the NMEA type lookup, so BESTPOSA lines skip parsing and
                // go out as raw text.
                if (line.StartsWith("#BESTPOSA"))
                    await OutputBestPosa.WriteAsync(StampFactory.Make(line), token);
                else
                {
                    var rawData = RtkUtils.GetNMEAType(line);
                    if (rawData != null)
                    {
                        // A line whose type matches none of the three, or that fails its validity
                        // check, is dropped without output.
                        if (rawData.Equals("GPGGA") && Gpgga.IsValidate(line))
                            await ProcessGpgga(line, token);
                        else if (rawData.Equals("GNHDT") && Gnhdt.IsValidate(line))
                            await ProcessGnhdt(line, token);
                        else if (rawData.Equals("GPRMC") && Gprmc.IsValidate(line))
                            await ProcessGprmc(line, token);
                    }
                }
            } while (line != null);
        }

        private async Task ProcessGpgga(string line, CancellationToken token)
        {
            try
            {
                var gpgga = Gpgga.Parse(line);
                // A null parse result publishes nothing, and a parse exception is swallowed by the
                // catch below.
                if (gpgga == null) return;
                await OutputGpgga.WriteAsync(StampFactory.Make(gpgga), token);
            }
            catch (Exception e)
            {
            }
        }

        private async Task ProcessGnhdt(string line, CancellationToken token)
        {
            try
            {
                var gpngsv = Gnhdt.Parse(line);
                await OutputGnhdt.WriteAsync(StampFactory.Make(gpngsv), token);
            }
            catch (Exception e)
            {
            }
        }

        private async Task ProcessGprmc(string line, CancellationToken token)
        {
            try
            {
                var gprmc = Gprmc.Parse(line);
                await OutputGprmc.WriteAsync(StampFactory.Make(gprmc), token);
                // The clock is set only after the sentence is published. If SetSystemTime throws,
                // the counter stays at zero, so the next valid GPRMC tries again.
                if (SyncSystemTime && _syncSystemTimeCount == 0)
                {
                    Logger.Info($"set system time:{gprmc.Datetimestamp}");
                    RtkUtils.SetSystemTime(gprmc.Datetimestamp);
                    _syncSystemTimeCount++;
                }
            }
            catch (Exception e)
            {
            }
        }
    }
}
