/*
 * Decodes a simulated chassis command CAN frame into one of three typed commands. Each
 * ExecuteAsync call reads exactly one frame and dispatches it on CanId. It writes at most one
 * stamped command to the matching output.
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
    public class SimWellanixCmdDecoder : BaseComponent
    {
        public InputPort<Stamp<CanFrame>> InputCanFrame=new InputPort<Stamp<CanFrame>>();
        public OutputPort<Stamp<CtrlCmd>> OutputCtrlCmd=new OutputPort<Stamp<CtrlCmd>>();
        public OutputPort<Stamp<SteeringCtrlCmd>> OutputSteeringCtrlCmd=new OutputPort<Stamp<SteeringCtrlCmd>>();
        public OutputPort<Stamp<IoCmd>> OutputIoCmd=new OutputPort<Stamp<IoCmd>>();

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var cmdFrame = (await InputCanFrame.ReadAsync(token)).Data;
            // The ID check comes first and the checksum check second. A frame whose ID matches
            // none of the three branches is consumed and dropped without a log entry.
            if (cmdFrame.CanId == CtrlCmd.CAN_ID)
            {
                // If the checksum fails, the frame is only traced and the method returns. No
                // command is written, so downstream sees a missing command rather than a corrupt
                // one.
                if (!WellanixUtils.ValidateChecksum(cmdFrame.Data))
                {
                    TestKit.Logger.Trace($"CanFrame:{cmdFrame.CanId} checksum error");
                    return;
                }

                var ctrlCmd = CtrlCmd.FromBytes(cmdFrame.Data);
                await OutputCtrlCmd.WriteAsync(StampFactory.Make(ctrlCmd), token);
            }
            else if (cmdFrame.CanId == SteeringCtrlCmd.CAN_ID)
            {
                if (!WellanixUtils.ValidateChecksum(cmdFrame.Data))
                {
                    TestKit.Logger.Trace($"CanFrame:{cmdFrame.CanId} checksum error");
                    return;
                }

                // FromBytes runs only after the checksum check passes.
                var ctrlCmd = SteeringCtrlCmd.FromBytes(cmdFrame.Data);
                await OutputSteeringCtrlCmd.WriteAsync(StampFactory.Make(ctrlCmd), token);
            }
            else if (cmdFrame.CanId == IoCmd.CAN_ID)
            {
                if (!WellanixUtils.ValidateChecksum(cmdFrame.Data))
                {
                    TestKit.Logger.Trace($"CanFrame:{cmdFrame.CanId} checksum error");
                    return;
                }

                var ioCmd = IoCmd.FromBytes(cmdFrame.Data);
                await OutputIoCmd.WriteAsync(StampFactory.Make(ioCmd), token);
            }
        }
    }
}
