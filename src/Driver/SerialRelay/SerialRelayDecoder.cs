/*
 * Turns each extracted frame into a typed message: the first byte selects which payload struct
 * parses the frame and which output port receives it. One frame is handled per call. A frame whose
 * first byte matches none of the four command values is dropped without any output.
 */
using Norvilin.Robobase.Component.Driver.SerialRelay.DataType;

namespace Norvilin.Robobase.Component.Driver.SerialRelay;

[Serializable]
public class SerialRelayDecoder : BaseComponent
{
    #region 基础

    public InputPort<Stamp<byte[]>> InputByteFrame = new();

    public OutputPort<Stamp<RelayInputFeedback>> OutputCouplerFeedback = new();

    public OutputPort<Stamp<RelayOutputStatus>> OutputRelayFeedback = new();

    public OutputPort<Stamp<RelayOutputControl>> OutputRelayControlAsk = new();

    public OutputPort<Stamp<RelayControlAllAck>> OutputRelayControlAllAck = new();

    #endregion


    public override async Task ExecuteAsync(CancellationToken token)
    {
        #region 取数据流

        // The frame must be non-empty, since its first byte is read without a length check.
        var bytes = (await InputByteFrame.ReadAsync(token)).Data;
        // 解析
        switch (bytes[0])
        {
            // Case labels must differ, so RelayInputFeedback.Command and
            // RelayControlAllAck.Command cannot equal 0x01 or 0x05.
            case RelayOutputStatus.Command:
            {
                var feedback = RelayOutputStatus.FromBytes(bytes);
                await OutputRelayFeedback.WriteAsync(StampFactory.Make(feedback), token);
                break;
            }
            case RelayInputFeedback.Command:
            {
                var feedback = RelayInputFeedback.FromBytes(bytes);
                await OutputCouplerFeedback.WriteAsync(StampFactory.Make(feedback), token);
                break;
            }
            case RelayOutputControl.Command:
            {
                // A frame with the same command value as an outgoing switch request is decoded
                // with the same layout and published on the ask port.
                var feedback = RelayOutputControl.FromBytes(bytes);
                await OutputRelayControlAsk.WriteAsync(StampFactory.Make(feedback), token);
                break;
            }
            case RelayControlAllAck.Command:
            {
                var feedback = RelayControlAllAck.FromBytes(bytes);
                await OutputRelayControlAllAck.WriteAsync(StampFactory.Make(feedback), token);
                break;
            }
        }

        #endregion
    }
}
