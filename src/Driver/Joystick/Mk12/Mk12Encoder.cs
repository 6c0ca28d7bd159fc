/*
 * Serializes each Mk12 data message into bytes and frames them with the Mk12 rule and CRC
 * validator, then writes the framed bytes to the serial output.
 */
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Communication.ByteStream;
using Norvilin.Robobase.Component.Driver.Joystick.Mk12.DataType;

namespace Norvilin.Robobase.Component.Driver.Joystick.Mk12
{
    [System.Serializable]
    public class Mk12Encoder : BaseComponent
    {
        public InputPort<Stamp<Mk12Data>> InputData = new InputPort<Stamp<Mk12Data>>();
        public OutputPort<Stamp<byte[]>> OutputSerial = new OutputPort<Stamp<byte[]>>();

        /// <summary>
        /// Created in OnEnable with Mk12Utils.Rule and Mk12Utils.CrcValidator, so ExecuteAsync
        /// depends on the component having been enabled first.
        /// </summary>
        private ByteStreamBuilder _builder;

        protected override void OnEnable()
        {
            _builder = new ByteStreamBuilder(Mk12Utils.Rule, Mk12Utils.CrcValidator);
        }

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var rawData = await InputData.ReadAsync(token);
            var cmdEncode = Mk12Utils.EncodeToBytes(rawData.Data);
            var sendData = _builder.Build(cmdEncode);
            await OutputSerial.WriteAsync(StampFactory.Make(sendData), token);
        }
    }
}
