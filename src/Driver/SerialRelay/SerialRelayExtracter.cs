/*
 * Feeds raw serial chunks into a stateful parser and forwards each complete frame it yields. Bytes
 * can arrive split or merged, so the parser buffers across calls. Process returns every frame it
 * can now cut out, paired with a status. Parse errors are reported on OutputDecodeError instead of
 * being thrown.
 */
using Norvilin.Robobase.Component.Communication.ByteStream;
using Norvilin.Robobase.Component.Communication.ByteStream.Tools;
using Norvilin.Robobase.Component.Driver.SerialRelay.Tools;

namespace Norvilin.Robobase.Component.Driver.SerialRelay;

[Serializable]
public class SerialRelayExtracter : BaseComponent
{
    #region 基础

    public InputPort<Stamp<byte[]>> InputByteArray = new();

    public OutputPort<Stamp<byte[]>> OutputFrame = new();

    public OutputPort<Stamp<ByteStreamPackerError>> OutputDecodeError = new();

    #endregion

    private readonly ByteStreamRule _rule;

    private readonly ByteStreamParser _parser;

    public SerialRelayExtracter()
    {
        _rule = SerialRelayUtils.GetStreamRule();
        _parser = new ByteStreamParser(_rule, new Crc16ModbusValidator(), 1024);
    }

    public override async Task ExecuteAsync(CancellationToken token)
    {
        #region 取数据流

        var bytes = await InputByteArray.ReadAsync(token);
        var error = _parser.NotifyReceived(bytes.Data);
        // An error while buffering is reported, but processing still runs, so frames already
        // buffered are not held back.
        if (error != ByteStreamPackerError.Success)
        {
            await OutputDecodeError.WriteAsync(StampFactory.Make(error), token);
        }

        var result = _parser.Process();
        foreach (var group in result)
        {
            var error1 = group.Item2;
            if (error1 != ByteStreamPackerError.Success)
            {
                await OutputDecodeError.WriteAsync(StampFactory.Make(error1), token);
                // The first failed group ends this call, so any later groups in the same result
                // are not forwarded.
                return;
            }

            var bytes1 = group.Item1;
            await OutputFrame.WriteAsync(StampFactory.Make(bytes1), token);
        }

        #endregion
    }
}
