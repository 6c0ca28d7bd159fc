/*
 * Keeps at most one command in flight on the serial line. ExecuteAsync only queues incoming
 * commands or hands a received frame to the pending wait. A background loop started in OnEnable
 * takes the next command, sends it and waits up to 2 s for any frame. On timeout it emits a
 * trigger and requeues the command at the back, so an unanswered command keeps being retried.
 */
using Norvilin.Robobase.Component.Driver.SerialRelay.DataType;
using Norvilin.Robobase.Component.Driver.SerialRelay.Tools;

namespace Norvilin.Robobase.Component.Driver.SerialRelay;

[Serializable]
public class SerialRelaySychornizer : BaseComponent
{
    #region 基础

    public InputPort<Stamp<byte[]>> InputCommand = new();

    public InputPort<Stamp<byte[]>> InputFeedback = new();

    public OutputPort<Stamp<byte[]>> OutputCommand = new();

    public OutputPort<Stamp<Trigger>> OutputTimeoutTrigger = new();

    #endregion

    /// <summary>
    /// The lock guards this queue and the check-and-create of _waitingResponse.
    /// </summary>
    private readonly Queue<byte[]> _commandQueue = new();
        
    private readonly object _lockObj = new();

    /// <summary>
    /// This is non-null while a sent command awaits a reply; the loop creates and clears it, and
    /// ExecuteAsync completes it.
    /// </summary>
    private TaskCompletionSource<byte[]>? _waitingResponse;

    protected override void OnEnable()
    {
        // The loop runs on the component's global token rather than on each call's token, so it
        // keeps draining the queue between ExecuteAsync calls.
        Task.Run(() => ProcessQueueAsync(_globalTokenSource.Token));
    }

    public override async Task ExecuteAsync(CancellationToken token)
    {
        #region 取数据流

        var recCommandTask = InputCommand.WaitToReadAsync(token);
        var recFeedbackTask = InputFeedback.WaitToReadAsync(token);
        var task = await Task.WhenAny([recCommandTask, recFeedbackTask]);
        if (task == recCommandTask)
        {
            var cmd = (await InputCommand.ReadAsync(token)).Data;
            lock (_lockObj)
            {
                _commandQueue.Enqueue(cmd);
            }
        }
        else if (task == recFeedbackTask)
        {
            var frame = (await InputFeedback.ReadAsync(token)).Data;
            // Any frame completes the wait regardless of its content. A frame arriving while no
            // command is pending is dropped, and TrySetResult ignores a second frame for the same
            // command.
            _waitingResponse?.TrySetResult(frame);
        }

        #endregion
    }

    private async Task ProcessQueueAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            byte[]? command = null;

            lock (_lockObj)
            {
                // Checking both conditions under one lock keeps a second command from being sent
                // before the first is answered or times out.
                if (_commandQueue.Count > 0 && _waitingResponse is null)
                {
                    command = _commandQueue.Dequeue();
                    _waitingResponse = new TaskCompletionSource<byte[]>();
                }
            }

            if (command is not null)
            {
                await OutputCommand.WriteAsync(StampFactory.Make(command), token);
                var timeoutTask = Task.Delay(2000, token);
                var completedTask = await Task.WhenAny(_waitingResponse.Task, timeoutTask);
                if (completedTask == timeoutTask)
                {
                    TestKit.Logger.Trace("指令超时，重试...");
                    await OutputTimeoutTrigger.WriteAsync(StampFactory.Make(new Trigger()), token);
                    lock (_lockObj)
                    {
                        // The command is requeued at the tail, so with queue [A, B] a timed-out A
                        // is sent again after B.
                        _commandQueue.Enqueue(command);
                    }
                }

                _waitingResponse = null;
            }
            else
            {
                // With nothing to send, the loop polls every 50 ms rather than spinning.
                await Task.Delay(50, token);
            }

            command = null;
        }
    }
}
