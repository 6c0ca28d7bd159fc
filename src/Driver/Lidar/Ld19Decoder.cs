/*
 * Turns raw byte chunks into decoded Ld19Message values. Each chunk is handed to a
 * ByteStreamParser, built in OnEnable from the message rule, the CRC validator and the configured
 * buffer size. Process then returns zero or more (frame bytes, status) pairs. Good frames are
 * decoded with the configured rotation and flip and sent to OutputLdMsg. Errors are logged and
 * sent to OutputDecodeError. The parser is created once per enable and reused on every call.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Communication.ByteStream;
using Norvilin.Robobase.Component.Driver.Lidar.DataType;

namespace Norvilin.Robobase.Component.Driver.Lidar
{
    [Serializable]
    public class Ld19Decoder : BaseComponent
    {
        public InputPort<Stamp<byte[]>> InputByteArray = new InputPort<Stamp<byte[]>>();

        /// <summary>
        /// Capacity given to the parser. BufferSize is required, so this default is always
        /// overwritten in OnEnable.
        /// </summary>
        private int _bufferSize = 4096;
        private bool _flip;
        public ByteStreamParser _parser;

        private double _rotation;

        public OutputPort<Stamp<Ld19Message>> OutputLdMsg = new OutputPort<Stamp<Ld19Message>>();
        public OutputPort<Stamp<ByteStreamPackerError>> OutputDecodeError = new OutputPort<Stamp<ByteStreamPackerError>>();

        public Ld19Decoder()
        {
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Properties,
                PropertyName = "BufferSize",
                PropertyType = typeof(int),
                Required = true
            });
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Properties,
                PropertyName = "Rotation",
                PropertyType = typeof(double),
                Required = true
            });
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Properties,
                PropertyName = "Flip",
                PropertyType = typeof(bool),
                Required = true
            });
        }

        protected override void OnEnable()
        {
            _bufferSize = (int) GetProperty("BufferSize");
            _rotation = (double) GetProperty("Rotation");
            _flip = (bool) GetProperty("Flip");
            _parser = new ByteStreamParser(Ld19MessageUtils.Rule,
                Ld19MessageUtils.CrcValidator,
                _bufferSize);
        }

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var receiveStamp = await InputByteArray.ReadAsync(token);
            // If the parser rejects the chunk, Process is not called for this chunk. One error is
            // published, and the method returns.
            var err = _parser.NotifyReceived(receiveStamp.Data);
            if (err != ByteStreamPackerError.Success)
            {
                TestKit.Logger.Error($"Ld19 Serial Buffer Error: {err}");
                await OutputDecodeError.WriteAsync(StampFactory.Make(err), token);
                return;
            }

            // Item1 holds the frame bytes and Item2 its status. A single chunk can yield several
            // frames or none.
            var messageList = _parser.Process();
            foreach (var msg in messageList)
            {
                if (msg.Item2 == ByteStreamPackerError.Success)
                {
                    // Rotation and flip are applied during decoding, so downstream components
                    // receive angles already adjusted by them.
                    var decodeMessage = Ld19MessageUtils.Decode(msg.Item1,
                        _rotation,
                        _flip);
                    await OutputLdMsg.WriteAsync(StampFactory.Make(decodeMessage), token);
                }
                else
                {
                    TestKit.Logger.Error($"Ld19 Serial Decode Error: {msg.Item2}");
                    await OutputDecodeError.WriteAsync(StampFactory.Make(msg.Item2), token);
                }
            }
        }
    }
}
