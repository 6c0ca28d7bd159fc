/*
 * Decodes raw CAN frames from the chassis into typed feedback messages and routes each to its own
 * output. Each call reads exactly one frame and compares its CAN ID with the IDs of the six
 * feedback types. For a match it verifies the checksum, parses the payload with that type's
 * FromBytes and publishes the result under a new stamp. Frames with a bad checksum are logged at
 * trace level and dropped, and frames whose ID matches no type are dropped without a log.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Communication;
using Norvilin.Robobase.Component.Driver.WellanixChassis.DataType;
using Norvilin.Robobase.Component.Driver.WellanixChassis.Utils;

namespace Norvilin.Robobase.Component.Driver.WellanixChassis
{
    [Serializable]
    public class WellanixFbDecoder : BaseComponent
    {
        public InputPort<Stamp<CanFrame>> InputCanFrame = new InputPort<Stamp<CanFrame>>();
        public OutputPort<Stamp<CtrlFb>> OutputCtrlFb = new OutputPort<Stamp<CtrlFb>>();
        public OutputPort<Stamp<SteeringCtrlFb>> OutputSteeringCtrlFb = new OutputPort<Stamp<SteeringCtrlFb>>();
        public OutputPort<Stamp<IoFb>> OutputIoFb = new OutputPort<Stamp<IoFb>>();
        public OutputPort<Stamp<BmsFb>> OutputBmsFb = new OutputPort<Stamp<BmsFb>>();
        public OutputPort<Stamp<BmsFlagFb>> OutputBmsFlagFb = new OutputPort<Stamp<BmsFlagFb>>();
        public OutputPort<Stamp<ErrorFb>> OutputErrorFb = new OutputPort<Stamp<ErrorFb>>();

        public override async Task ExecuteAsync(CancellationToken token)
        {
            // Only the payload is kept; the incoming stamp is discarded, and each output gets a
            // stamp made at publish time.
            var canFrame = (await InputCanFrame.ReadAsync(token)).Data;
            // The ID checks are separate ifs rather than else-ifs, so a frame is tried against
            // every type in turn; a checksum failure returns from the whole call, not just this
            // branch.
            if (canFrame.CanId == CtrlFb.CAN_ID)
            {
                // The checksum is checked before parsing so that corrupted bytes never reach
                // FromBytes or anything downstream.
                if (!WellanixUtils.ValidateChecksum(canFrame.Data))
                {
                    // The numeric CAN ID goes into the trace text so the frame type that failed
                    // can be told apart in the log.
                    TestKit.Logger.Trace($"CanFrame:{canFrame.CanId} checksum error");
                    return;
                }

                var fb = CtrlFb.FromBytes(canFrame.Data);
                await OutputCtrlFb.WriteAsync(StampFactory.Make(fb), token);
            }

            if (canFrame.CanId == SteeringCtrlFb.CAN_ID)
            {
                if (!WellanixUtils.ValidateChecksum(canFrame.Data))
                {
                    TestKit.Logger.Trace($"CanFrame:{canFrame.CanId} checksum error");
                    return;
                }

                var fb = SteeringCtrlFb.FromBytes(canFrame.Data);
                await OutputSteeringCtrlFb.WriteAsync(StampFactory.Make(fb), token);
            }

            if (canFrame.CanId == IoFb.CAN_ID)
            {
                if (!WellanixUtils.ValidateChecksum(canFrame.Data))
                {
                    TestKit.Logger.Trace($"CanFrame:{canFrame.CanId} checksum error");
                    return;
                }

                var fb = IoFb.FromBytes(canFrame.Data);
                await OutputIoFb.WriteAsync(StampFactory.Make(fb), token);
            }

            if (canFrame.CanId == BmsFb.CAN_ID)
            {
                if (!WellanixUtils.ValidateChecksum(canFrame.Data))
                {
                    TestKit.Logger.Trace($"CanFrame:{canFrame.CanId} checksum error");
                    return;
                }

                var fb = BmsFb.FromBytes(canFrame.Data);
                await OutputBmsFb.WriteAsync(StampFactory.Make(fb), token);
            }

            if (canFrame.CanId == BmsFlagFb.CAN_ID)
            {
                if (!WellanixUtils.ValidateChecksum(canFrame.Data))
                {
                    TestKit.Logger.Trace($"CanFrame:{canFrame.CanId} checksum error");
                    return;
                }

                var fb = BmsFlagFb.FromBytes(canFrame.Data);
                await OutputBmsFlagFb.WriteAsync(StampFactory.Make(fb), token);
            }

            if (canFrame.CanId == ErrorFb.CAN_ID)
            {
                if (!WellanixUtils.ValidateChecksum(canFrame.Data))
                {
                    TestKit.Logger.Trace($"CanFrame:{canFrame.CanId} checksum error");
                    return;
                }

                var fb = ErrorFb.FromBytes(canFrame.Data);
                await OutputErrorFb.WriteAsync(StampFactory.Make(fb), token);
            }
        }
    }
}
