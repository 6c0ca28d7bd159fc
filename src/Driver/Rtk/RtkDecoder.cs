/*
 * Decodes NMEA sentences from raw serial chunks. Each run appends one chunk to a buffer split on
 * CRLF and extracts every complete line. It keeps only the last valid GPGGA, GNHDT and GPRMC line
 * seen so far in that run, and a partial line stays buffered for the next run. The kept lines are
 * then parsed and published in the fixed order GPGGA, GNHDT, GPRMC, and the first good GPRMC can
 * set the system clock.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Common;
using Norvilin.Robobase.Component.Driver.Rtk.DataType;
using Norvilin.Robobase.Component.Driver.Rtk.Tools;

namespace Norvilin.Robobase.Component.Driver.Rtk
{
    [Serializable]
    public class RtkDecoder : BaseComponent
    {
        public InputPort<Stamp<byte[]>> InputSerial = new InputPort<Stamp<byte[]>>();

        public OutputPort<Stamp<Gnhdt>> OutputGnhdt = new OutputPort<Stamp<Gnhdt>>();
        public OutputPort<Stamp<Gpgga>> OutputGpgga = new OutputPort<Stamp<Gpgga>>();
        public OutputPort<Stamp<Gprmc>> OutputGprmc = new OutputPort<Stamp<Gprmc>>();
        public OutputPort<Stamp<byte[]>> OutputRtkService = new OutputPort<Stamp<byte[]>>();

        /// <summary>
        /// When true, every extracted line is logged at trace level before its type is checked.
        /// </summary>
        public bool PrintRawData;

        public bool SyncSystemTime = true;
        /// <summary>
        /// Counts clock updates; the update happens only while this is 0, so at most once per
        /// instance.
        /// </summary>
        private int _syncSystemTimeCount;

        private ByteBuffer _serialBuffer = new ByteBuffer("\r\n");

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var serialStamp = await InputSerial.ReadAsync(token);

            // Empty means no valid line of that type was found during this run.
            var gpggaLine = string.Empty;
            var gnhdtLine = string.Empty;
            var gprmcLine = string.Empty;

            _serialBuffer.Add(serialStamp.Data);
            while (true)
            {
                var asciiString = _serialBuffer.Extract();
                // Null means no complete CRLF-terminated line remains in the buffer.
                if (asciiString == null)
                    break;
                if (PrintRawData)
                {
                    Logger.Trace(asciiString);
                }
                switch (RtkUtils.GetNMEAType(asciiString))
                {
                    // A later valid line of the same type overwrites an earlier one, so older
                    // sentences from the same run are dropped.
                    case "GPGGA":
                        if (Gpgga.IsValidate(asciiString))
                            gpggaLine = asciiString;
                        break;
                    case "GNHDT":
                        if (Gnhdt.IsValidate(asciiString))
                            gnhdtLine = asciiString;
                        break;
                    case "GPRMC":
                        if (Gprmc.IsValidate(asciiString))
                            gprmcLine = asciiString;
                        break;
                }
            }

            if (gpggaLine != string.Empty)
            {
                await ProcessGpggaAsync(gpggaLine, token);
            }
            if (gnhdtLine != string.Empty)
            {
                await ProcessGnhdtAsync(gnhdtLine, token);
            }
            if (gprmcLine != string.Empty)
            {
                await ProcessGprmcAsync(gprmcLine, token);
            }
        }

        private async Task ProcessGpggaAsync(string line, CancellationToken token)
        {
            try
            {
                var gpgga = Gpgga.Parse(line);
                if (gpgga is null)
                    return;
                // The raw sentence goes to the RTK service output before the parsed value is
                // published, and only when parsing returned non-null.
                await this.OutputRtkService.WriteAsync(StampFactory.Make(Encoding.ASCII.GetBytes(line)), token);
                await this.OutputGpgga.WriteAsync(StampFactory.Make(gpgga), token);
            }
            catch (Exception)
            {
                // Any exception, including one from either write, is logged and swallowed, so the
                // run goes on to the remaining sentence types.
                Logger.Trace("收到RTK数据，但是解析失败 " + line);
            }
        }

        private async Task ProcessGnhdtAsync(string line, CancellationToken token)
        {
            try
            {
                var gpgga = Gnhdt.Parse(line);
                await this.OutputGnhdt.WriteAsync(StampFactory.Make(gpgga), token);
            }
            catch (Exception)
            {
                Logger.Trace("收到Gnhdt数据，但是解析失败 " + line);
            }
        }

        private async Task ProcessGprmcAsync(string line, CancellationToken token)
        {
            try
            {
                var gprmc = Gprmc.Parse(line);
                await this.OutputGprmc.WriteAsync(StampFactory.Make(gprmc), token);
                // The counter is incremented only after SetSystemTime returns, so a throw there
                // leaves it at 0 and the next valid GPRMC tries again.
                if (SyncSystemTime && _syncSystemTimeCount == 0)
                {
                    Logger.Info($"set system time:{gprmc.Datetimestamp}");
                    RtkUtils.SetSystemTime(gprmc.Datetimestamp);
                    _syncSystemTimeCount++;
                }
            }
            catch (Exception)
            {
                Logger.Trace("收到Gprmc数据，但是解析失败 " + line);
            }
        }
    }
}
