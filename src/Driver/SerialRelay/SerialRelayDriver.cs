/*
 * Assembles the serial relay pipeline as one group component and re-exposes its children's ports
 * as its own. Outgoing requests pass from the encoder to the synchronizer and then to the serial
 * port. Incoming bytes pass from the serial port to the extracter, whose frames go both to the
 * synchronizer, which uses any frame to release the command it waits on, and to the decoder, which
 * publishes typed feedback.
 */
using Norvilin.Robobase.Component.Communication;
using Norvilin.Robobase.Component.Driver.SerialRelay.DataType;

namespace Norvilin.Robobase.Component.Driver.SerialRelay;

[Serializable]
public class SerialRelayDriver : GroupComponent
{
    #region 基础

    public InputPort<Stamp<RelayOutputControl>> InputRelayControl;

    public InputPort<Stamp<RelayInputQuery>> InputCouplerQuery;

    public InputPort<Stamp<RelayOutputQuery>> InputRelayQuery;

    public InputPort<Stamp<RelayControlAll>> InputRelayControlAll;

    public OutputPort<Stamp<RelayInputFeedback>> OutputCouplerFeedback;

    public OutputPort<Stamp<RelayOutputStatus>> OutputRelayFeedback;

    public OutputPort<Stamp<RelayOutputControl>> OutputRelayControlAsk;

    public OutputPort<Stamp<RelayControlAllAck>> OutputRelayControlAllAck;

    #endregion


    public OutputPort<Stamp<bool>> OutputSerialConnect;

    public SerialRelayDriver()
    {
        var encoder = new SerialRelayEncoder();
        var sychornizer = new SerialRelaySychornizer();
        var extracter = new SerialRelayExtracter();
        var serialDecoder = new SerialRelayDecoder();
        var serialDriver = new SerialDriver();
        // The port is set to a braced setting name rather than a device name, and the speed is
        // fixed at 9600 baud.
        serialDriver.SetProperty("port", "{serial.relay.port}");
        serialDriver.SetProperty("baud", 9600);

        encoder.OutputByteArray.Connect(sychornizer.InputCommand);
        sychornizer.OutputCommand.Connect(serialDriver.ByteInputPort);
        serialDriver.ByteOutputPort.Connect(extracter.InputByteArray);
        // Frames must reach the synchronizer as well as the decoder; without this link, each
        // command would wait out its timeout and be queued again.
        extracter.OutputFrame.Connect(sychornizer.InputFeedback);
        extracter.OutputFrame.Connect(serialDecoder.InputByteFrame);

        // The fields alias the child ports directly, so data written to InputRelayControl goes
        // straight into the encoder with no forwarding component in between.
        InputRelayControl = encoder.InputRelayControl;
        InputCouplerQuery = encoder.InputCouplerQuery;
        InputRelayQuery = encoder.InputRelayQuery;
        InputRelayControlAll = encoder.InputRelayControlAll;
        OutputCouplerFeedback = serialDecoder.OutputCouplerFeedback;
        OutputRelayFeedback = serialDecoder.OutputRelayFeedback;
        OutputRelayControlAsk = serialDecoder.OutputRelayControlAsk;
        OutputRelayControlAllAck = serialDecoder.OutputRelayControlAllAck;
        OutputSerialConnect = serialDriver.OutputConnectSignal;

        Add(serialDecoder);
        Add(extracter);
        Add(sychornizer);
        Add(encoder);
        Add(serialDriver);
    }
}
