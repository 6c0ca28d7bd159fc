/*
 * Turns raw serial bytes into GPGGA fixes. Each ExecuteAsync call takes one chunk from the input
 * and appends it to a buffer split at "\r\n". It then drains every complete line. Lines whose NMEA
 * type is GPGGA and that pass validation are parsed and written out stamped. Partial text stays in
 * the buffer for the next call.
 */
using Norvilin.Robobase.Component.Driver.Rtk.DataType;
using System;
using System.Threading.Tasks;

namespace Norvilin.Robobase.Component.Driver.Rtk.Beacon
{
    /// <summary>
    /// MarvelMind RTK
    /// </summary>
    [Serializable]
    public class MarvelMindGNSS: BaseComponent
    {

        public InputPort<Stamp<byte[]>> InputSerial = new InputPort<Stamp<byte[]>>();
      
        public OutputPort<Stamp<Gpgga>> OutputGpgga = new OutputPort<Stamp<Gpgga>>();

        public bool PrintRawData;
        public MarvelMindGNSS(IComponentLogger NLogger) : base(NLogger)
        {
            RegisterInputPort(InputSerial);
            RegisterOutputPort(OutputGpgga);
        }

        /// <summary>
        /// Kept across ExecuteAsync calls, so a sentence that arrives split over two serial reads
        /// is joined before it is extracted.
        /// </summary>
        private Common.ByteBuffer _serialBuffer = new Common.ByteBuffer("\r\n");
       
       
        public override async Task ExecuteAsync(System.Threading.CancellationToken token)
        {
            var stamp = await InputSerial.ReadAsync(token);//处理原始数据
            _serialBuffer.Add(stamp.Data);
            do
            {
                // The loop ends only when Extract returns null. One input chunk can therefore
                // produce several outputs.
                var line = _serialBuffer.Extract();
                if (line == null)
                    break;
                if(PrintRawData)
                  Logger.Trace(line);
                var msgType=Tools.RtkUtils.GetNMEAType(line);
                // GetNMEAType has already checked the checksum. IsValidate checks it again
                // together with the field-count pattern, so a line reaches Parse only when both
                // checks pass.
                if (msgType != null && msgType.Equals("GPGGA") && Gpgga.IsValidate(line))
                {
                    try
                    {
                        var gpgga = Gpgga.Parse(line);
                        // Parse returns null for a sentence without a position; that one is not sent.
                        if (gpgga == null) continue;
                        await OutputGpgga.WriteAsync(StampFactory.Make(gpgga), token);
                    }
                    catch (Exception e)
                    {
                        Logger.Error(e);
                        // A line that throws while parsing still produces an output, with a null
                        // value, so readers of OutputGpgga have to handle a null stamp.
                        await OutputGpgga.WriteAsync(null, token);
                        Logger.Trace("write null to gpgga");
                    }
                }
              
            } while (true) ;

        }
    }
}
