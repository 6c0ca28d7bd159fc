/*
 * Rebuilds Mk12 data frames from raw byte chunks. OnEnable creates a ByteStreamParser from the
 * frame rule and CRC validator in Mk12Utils, with a buffer size taken from the optional BufferSize
 * property or a default of 1024. Each ExecuteAsync call reads one chunk, passes it to the parser,
 * then drains the frames the parser has completed, decoding each to Mk12Data and writing it out.
 * Receive and frame errors go to OutputDecodeError. OnEnable must run before ExecuteAsync, because
 * the parser only exists after it.
 */
using System.Net.Sockets;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Communication.ByteStream;
using Norvilin.Robobase.Component.Driver.Joystick.Mk12.DataType;
using System.Threading;
using Norvilin.Robobase.Geometry;

namespace Norvilin.Robobase.Component.Driver.Mk12
{
    /// <summary>
    /// Mk12解码器
    /// 输入：数据包
    /// 输出：Mk12数据
    /// </summary>
    [System.Serializable]
    public class Mk12Decoder : BaseComponent
    {
        
        public InputPort<Stamp<byte[]>> InputSerial = new InputPort<Stamp<byte[]>>();
        public OutputPort<Stamp<Mk12Data>> OutputData = new OutputPort<Stamp<Mk12Data>>();
        public OutputPort<Stamp<ByteStreamPackerError>> OutputDecodeError = new OutputPort<Stamp<ByteStreamPackerError>>();

        
        public Mk12Decoder()
        {
            // Declares BufferSize as an optional int property, which lets the component be
            // configured without it. OnEnable falls back to 1024 when it is absent.
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Property,
                PropertyName = "BufferSize",
                PropertyType = typeof(int),
                Required = false
            });
        }

        private ByteStreamParser _parser;
        private int _bufferSize = 1024;
        protected override void OnEnable()
        {
            // The cast to int? yields null when no BufferSize was set, which keeps the default.
            var bufferSize = (int?)GetProperty("BufferSize");
            if (bufferSize != null)
            {
                _bufferSize = (int)bufferSize;
            }
            _parser = new ByteStreamParser(Mk12Utils.Rule, Mk12Utils.CrcValidator, _bufferSize);
        }

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var serialPacket = await InputSerial.ReadAsync(token);
            var result = _parser.NotifyReceived(serialPacket.Data);
            // A failed receive is reported, but processing still goes on to Process, so frames the
            // parser already holds are still drained.
            if (result != ByteStreamPackerError.Success)
            {
                await OutputDecodeError.WriteAsync(StampFactory.Make(result), token);
            }

            var packets = _parser.Process();
            foreach (var (dataFrame, error) in packets)
            {
                if (error != ByteStreamPackerError.Success)
                {
                    await OutputDecodeError.WriteAsync(StampFactory.Make(error), token);
                    // The first failed frame ends this whole call, so any later frames from this
                    // Process result are not decoded in this call.
                    return;
                }

                // Only frames that passed the parser's rule and CRC checks reach this decode step.
                var data = Mk12Utils.DecodeBytesToMk12Data(dataFrame);

                await OutputData.WriteAsync(StampFactory.Make(data), token);
            }
        }
        
    }
}
