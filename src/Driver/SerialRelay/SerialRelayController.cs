/*
 * Mirrors the six relay-board inputs onto the relay outputs. Each call waits for either an input
 * feedback or a 200 ms timer. When the timer wins, it asks for inputs 0 to 5. When feedback
 * arrives, it sends one output control for every input on the first feedback, and afterwards only
 * for inputs whose state changed since the previous feedback.
 */
using Norvilin.Robobase.Component.Communication;
using Norvilin.Robobase.Component.Communication.ByteStream;
using Norvilin.Robobase.Component.Communication.ByteStream.Tools;
using Norvilin.Robobase.Component.Driver.SerialRelay.DataType;
using Norvilin.Robobase.Component.Driver.SerialRelay.Tools;

namespace Norvilin.Robobase.Component.Driver.SerialRelay;

[Serializable]
public class SerialRelayController : BaseComponent
{
    #region 基础

    public InputPort<Stamp<RelayInputFeedback>> InputCouplerFeedback = new();

    public OutputPort<Stamp<RelayInputQuery>> OutputCouplerQuery = new();

    public OutputPort<Stamp<RelayOutputControl>> OutputRelayControl = new();

    #endregion


    private Task? _delayTask;

    private RelayInputFeedback? _lastFeedback;

    public override async Task ExecuteAsync(CancellationToken token)
    {
        #region 取数据流

        // 接收反馈
        var recInputCouplerTask = InputCouplerFeedback.WaitToReadAsync(token);
        // The timer is kept across calls, so an arriving feedback does not restart the 200 ms
        // wait; it is cleared only once it fires.
        _delayTask ??= Task.Delay(200, token);
        var task = await Task.WhenAny(recInputCouplerTask, _delayTask);
        if (task == recInputCouplerTask)
        {
            var feedback = (await InputCouplerFeedback.ReadAsync(token)).Data;
            // _lastFeedback is null until the first feedback, so the first feedback forces a full
            // write of all outputs.
            if (_lastFeedback is null)
            {
                for (var i = 0; i < feedback.IsOn.Length; i++)
                {
                    // Input index i drives the relay at address i, so input 2 being on switches
                    // relay address 2 on.
                    await OutputRelayControl.WriteAsync(StampFactory.Make(new RelayOutputControl((byte)i, feedback.IsOn[i])), token);
                }
            }
            else
            {
                for (var i = 0; i < feedback.IsOn.Length; i++)
                {
                    // This indexes the previous array with the same i, so each feedback must be no
                    // longer than the previous one; for example, previous [off, on] and new [off,
                    // off] sends only (1, off).
                    if (feedback.IsOn[i] != _lastFeedback.IsOn[i])
                    {
                        await OutputRelayControl.WriteAsync(StampFactory.Make(new RelayOutputControl((byte)i, feedback.IsOn[i])), token);
                    }
                }
            }

            _lastFeedback = feedback;
        }
        else if (task == _delayTask)
        {
            _delayTask = null;
            await OutputCouplerQuery.WriteAsync(StampFactory.Make(new RelayInputQuery(0, 6)), token);
        }

        #endregion
    }
}
