/*
 * Turns raw serial chunks from the panel into CartsPanelMsg values and, from the last good frame
 * of each chunk, into normalized lever and button outputs. Each ExecuteAsync call reads one chunk,
 * passes it to the parser created in OnEnable, and then handles every frame the parser yields.
 * Faults found along the way are collected into one list: buffer overflow, bad check byte, an
 * out-of-range lever, or the panel's fault flag. That list is published as one Diagnostics sample
 * after the frames.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Communication.ByteStream;
using Norvilin.Robobase.Component.Communication.ByteStream.Tools;
using Norvilin.Robobase.Component.Driver.DataType;

namespace Norvilin.Robobase.Component.Driver.ControlPanel
{
    /// <summary>
    /// Decodes the panel's serial frames. A frame is head 0x5A, a total-length byte, 8 data bytes and
    /// an XOR check: left, right and speed-limit levers as big-endian unsigned 16-bit raw values,
    /// one byte of button bits (A, B, Stop, AutoMode, Backward, SpeedLimitZero from bit 0) and one
    /// status byte (nonzero when the panel board reports a fault).
    /// </summary>
    [Serializable]
    public class CartsControlPanelDecoder : BaseComponent
    {
        /// <summary>
        /// With a total-length byte, a panel frame counts 11 bytes: head, length, 8 data bytes and
        /// the check byte. This fits inside the 12-byte MaxLength.
        /// </summary>
        public static readonly ByteStreamRule Rule = new ByteStreamRule
        {
            Head = 0x5A,
            LengthFieldSize = 1,
            MaxLength = 12,
            IsTotalLength = true,
            CrcStartIndex = 0,
            CrcFieldSize = 1
        };

        public static readonly CrcXorValidator CrcValidator = new CrcXorValidator(0x00);

        public InputPort<Stamp<byte[]>> InputPanelMsgBytes = new InputPort<Stamp<byte[]>>();

        public OutputPort<Stamp<CartsPanelMsg>> OutputPanelMsg = new OutputPort<Stamp<CartsPanelMsg>>();
        public OutputPort<Stamp<Diagnostics>> OutputDiagnostics = new OutputPort<Stamp<Diagnostics>>();

        public OutputPort<Stamp<double>> OutputLeftThrottle = new OutputPort<Stamp<double>>();
        public OutputPort<Stamp<double>> OutputRightThrottle = new OutputPort<Stamp<double>>();
        public OutputPort<Stamp<double>> OutputSpeedLimitThrottle = new OutputPort<Stamp<double>>();
        public OutputPort<Stamp<bool>> OutputBtnA = new OutputPort<Stamp<bool>>();
        public OutputPort<Stamp<bool>> OutputBtnB = new OutputPort<Stamp<bool>>();
        public OutputPort<Stamp<bool>> OutputBtnStop = new OutputPort<Stamp<bool>>();
        public OutputPort<Stamp<bool>> OutputAutoMode = new OutputPort<Stamp<bool>>();
        public OutputPort<Stamp<bool>> OutputBackward = new OutputPort<Stamp<bool>>();
        public OutputPort<Stamp<bool>> OutputBtnSpeedLimitZero = new OutputPort<Stamp<bool>>();

        private ByteStreamParser _parser;
        private int _throttleMax;
        private int _speedThrottleMax;

        public CartsControlPanelDecoder()
        {
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Property,
                PropertyName = "LeftRightThrottleMax",
                PropertyType = typeof(int),
                Required = true
            });
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Property,
                PropertyName = "SpeedThrottleMax",
                PropertyType = typeof(int),
                Required = true
            });
        }

        protected override void OnEnable()
        {
            // Both maxima are read once per enable and act as the full-scale raw values that
            // divide the levers below. A changed property therefore takes effect only after the
            // next enable.
            _throttleMax = (int)GetProperty("LeftRightThrottleMax");
            _speedThrottleMax = (int)GetProperty("SpeedThrottleMax");
            // The parser is rebuilt on each enable, so leftover bytes from an earlier run are not
            // mixed with new ones. ExecuteAsync depends on OnEnable having run first, because
            // _parser is null until then.
            _parser = new ByteStreamParser(Rule, CrcValidator, 1024);
        }

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var bytes = await InputPanelMsgBytes.ReadAsync(token);
            var errors = new List<DriverErrorInfo>();
            // An overflow is only recorded; decoding still continues with whatever frames the
            // parser yields.
            if (_parser.NotifyReceived(bytes.Data) == ByteStreamPackerError.BufferOverflow)
            {
                errors.Add(new DriverErrorInfo(DriverErrorCode.ByteStreamDecodeBufferOverflow, "ByteStream Decode Buffer Error"));
            }

            CartsPanelMsg last = null;
            // Every frame the parser yields is handled in this call, so one chunk can give several
            // messages or none.
            foreach (var (frame, error) in _parser.Process())
            {
                if (error == ByteStreamPackerError.CrcFailure)
                {
                    errors.Add(new DriverErrorInfo(DriverErrorCode.ByteStreamDecodeCrcError, "ByteStream Decode Crc Error"));
                    continue;
                }

                // A frame whose data length is not 8 is dropped without adding an error entry.
                if (frame.Length != 8)
                {
                    continue;
                }

                // Lever values are big-endian, so bytes 0x01 0xF4 give 500. Bits 6 and 7 of the
                // button byte are not read.
                var msg = new CartsPanelMsg
                {
                    LeftThrottle = (frame[0] << 8) | frame[1],
                    RightThrottle = (frame[2] << 8) | frame[3],
                    SpeedLimitThrottle = (frame[4] << 8) | frame[5],
                    BtnA = (frame[6] & 0x01) != 0,
                    BtnB = (frame[6] & 0x02) != 0,
                    BtnStop = (frame[6] & 0x04) != 0,
                    AutoMode = (frame[6] & 0x08) != 0,
                    Backward = (frame[6] & 0x10) != 0,
                    BtnSpeedLimitZero = (frame[6] & 0x20) != 0,
                    DeviceFailed = frame[7] != 0
                };

                // A lever beyond its full scale is a bad reading: it is reported and not passed on.
                if (msg.LeftThrottle > _throttleMax || msg.RightThrottle > _throttleMax ||
                    msg.SpeedLimitThrottle > _speedThrottleMax)
                {
                    errors.Add(new DriverErrorInfo(DriverErrorCode.CartsControllerInvalidValue, "Carts Controller Invalid Value"));
                    continue;
                }

                // A panel fault flag is reported, but unlike a bad lever value, the frame is still
                // published.
                if (msg.DeviceFailed)
                {
                    errors.Add(new DriverErrorInfo(DriverErrorCode.CartsControllerDeviceFailed, "Carts Controller Device Failed"));
                }

                last = msg;
                await OutputPanelMsg.WriteAsync(StampFactory.Make(msg), token);
            }

            // Only the last good frame of the chunk reaches the scalar ports, scaled by the
            // maxima. For example, a left lever of 500 with LeftRightThrottleMax 1000 gives 0.5.
            // Out-of-range frames never get here and raw values are unsigned, so these outputs
            // stay between 0 and 1.
            if (last != null)
            {
                await OutputLeftThrottle.WriteAsync(StampFactory.Make((double)last.LeftThrottle / _throttleMax), token);
                await OutputRightThrottle.WriteAsync(StampFactory.Make((double)last.RightThrottle / _throttleMax), token);
                await OutputSpeedLimitThrottle.WriteAsync(StampFactory.Make((double)last.SpeedLimitThrottle / _speedThrottleMax), token);
                await OutputBtnA.WriteAsync(StampFactory.Make(last.BtnA), token);
                await OutputBtnB.WriteAsync(StampFactory.Make(last.BtnB), token);
                await OutputBtnStop.WriteAsync(StampFactory.Make(last.BtnStop), token);
                await OutputAutoMode.WriteAsync(StampFactory.Make(last.AutoMode), token);
                await OutputBackward.WriteAsync(StampFactory.Make(last.Backward), token);
                await OutputBtnSpeedLimitZero.WriteAsync(StampFactory.Make(last.BtnSpeedLimitZero), token);
            }

            // A sample is sent when a frame was published or a fault was seen. With an empty list
            // the Diagnostics constructor sets Success to true, so a good frame reports healthy. A
            // chunk with no usable frame and no fault publishes nothing.
            if (last != null || errors.Count > 0)
            {
                await OutputDiagnostics.WriteAsync(StampFactory.Make(new Diagnostics(errors)), token);
            }
        }
    }
}
