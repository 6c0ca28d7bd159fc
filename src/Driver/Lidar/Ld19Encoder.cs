/*
 * Does the reverse of the decoder: it encodes Ld19Message values into framed bytes using the same
 * rule and CRC validator. Rotation and flip start from properties and can be replaced at runtime
 * through InputRotation and InputFlip. Each call waits on all three inputs and handles only the
 * one returned by Task.WhenAny. So one call consumes at most one item, either a setting change or
 * one message to encode.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Communication.ByteStream;
using Norvilin.Robobase.Component.Driver.Lidar.DataType;

namespace Norvilin.Robobase.Component.Driver.Lidar
{
    [Serializable]
    public class Ld19Encoder : BaseComponent
    {
        private ByteStreamBuilder _builder;
        private bool _flip;

        private double _rotation;

        public InputPort<Stamp<bool>> InputFlip = new InputPort<Stamp<bool>>();
        public InputPort<Stamp<Ld19Message>> InputLdMessage = new InputPort<Stamp<Ld19Message>>();
        public InputPort<Stamp<double>> InputRotation = new InputPort<Stamp<double>>();

        public OutputPort<Stamp<byte[]>> OutputByteArray = new OutputPort<Stamp<byte[]>>();

        public Ld19Encoder()
        {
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
            _rotation = (double) GetProperty("Rotation");
            _flip = (bool) GetProperty("Flip");
            _builder = new ByteStreamBuilder(Ld19MessageUtils.Rule, Ld19MessageUtils.CrcValidator);
        }

        public override async Task ExecuteAsync(CancellationToken token)
        {
            // WaitToReadAsync only signals that data is ready without consuming it. Ports that
            // lose the race keep their items for a later call.
            var recRotationTask = InputRotation.WaitToReadAsync(token);
            var recFlipTask = InputFlip.WaitToReadAsync(token);
            var recLdMsgTask = InputLdMessage.WaitToReadAsync(token);
            var taskFinish = await Task.WhenAny(recRotationTask, recFlipTask, recLdMsgTask);
            if (taskFinish == recRotationTask)
            {
                var rotation = await InputRotation.ReadAsync(token);
                _rotation = rotation.Data;
            }
            else if (taskFinish == recFlipTask)
            {
                var flip = await InputFlip.ReadAsync(token);
                _flip = flip.Data;
            }
            else if (taskFinish == recLdMsgTask)
            {
                var ldMsg = await InputLdMessage.ReadAsync(token);
                // Encoding uses the rotation and flip current at this moment. A change applies
                // only to messages read after it.
                var payload = Ld19MessageUtils.Encode(ldMsg.Data, _rotation, _flip);
                // Build wraps the payload into a frame using the rule and CRC validator given in
                // OnEnable.
                var msgFrame = _builder.Build(payload);
                await OutputByteArray.WriteAsync(StampFactory.Make(msgFrame), token);
            }
        }
    }
}
