/*
 * Serializes whichever request arrives first on its four inputs and wraps the payload into a
 * framed packet, using the relay stream rule and a CRC-16/MODBUS validator. One request is handled
 * per call. The packed bytes go out on OutputByteArray, which SerialRelayDriver connects to the
 * synchronizer rather than straight to the port.
 */
using Norvilin.Robobase.Component.Communication.ByteStream;
using Norvilin.Robobase.Component.Communication.ByteStream.Tools;
using Norvilin.Robobase.Component.Driver.SerialRelay.DataType;
using Norvilin.Robobase.Component.Driver.SerialRelay.Tools;

namespace Norvilin.Robobase.Component.Driver.SerialRelay;

[Serializable]
public class SerialRelayEncoder : BaseComponent
{
    #region 基础

    public InputPort<Stamp<RelayInputQuery>> InputCouplerQuery = new();

    public InputPort<Stamp<RelayOutputControl>> InputRelayControl = new();

    public InputPort<Stamp<RelayOutputQuery>> InputRelayQuery = new();

    public InputPort<Stamp<RelayControlAll>> InputRelayControlAll = new();

    public OutputPort<Stamp<byte[]>> OutputByteArray = new();

    #endregion

    private readonly ByteStreamRule _rule;

    private readonly ByteStreamBuilder _builder;

    public SerialRelayEncoder()
    {
        _rule = SerialRelayUtils.GetStreamRule();
        // The builder is made from the same rule the extracter parses with, so outgoing and
        // incoming frames share the same head, length and CRC settings.
        _builder = new ByteStreamBuilder(_rule, new Crc16ModbusValidator());
    }

    public override async Task ExecuteAsync(CancellationToken token)
    {
        #region 取数据流

        // 接收数据流 
        var recCouplerQuery = InputCouplerQuery.WaitToReadAsync(token);
        var recRelayControl = InputRelayControl.WaitToReadAsync(token);
        var recRelayQuery = InputRelayQuery.WaitToReadAsync(token);
        var recRelayControlAll = InputRelayControlAll.WaitToReadAsync(token);
        // When several inputs are already ready, Task.WhenAny returns the first completed task in
        // argument order, so coupler queries take precedence over relay control, relay queries and
        // control-all.
        var task = await Task.WhenAny(recCouplerQuery, recRelayControl, recRelayQuery, recRelayControlAll);
        byte[]? bytes = null;
        if (task == recCouplerQuery)
        {
            bytes = (await InputCouplerQuery.ReadAsync(token)).Data.ToBytes();
        }
        else if (task == recRelayControl)
        {
            bytes = (await InputRelayControl.ReadAsync(token)).Data.ToBytes();
        }
        else if (task == recRelayQuery)
        {
            bytes = (await InputRelayQuery.ReadAsync(token)).Data.ToBytes();
        }
        else if (task == recRelayControlAll)
        {
            bytes = (await InputRelayControlAll.ReadAsync(token)).Data.ToBytes();
        }

        // bytes stays null only if the finished task matches none of the four; in that case
        // nothing is sent.
        if (bytes is null) return;

        #endregion

        // 加包
        var packedBytes = _builder.Build(bytes);
        await OutputByteArray.WriteAsync(StampFactory.Make(packedBytes), token);
    }
}
