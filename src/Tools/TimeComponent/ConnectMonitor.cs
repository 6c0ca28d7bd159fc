/*
 * Reports the health of an input stream as a boolean signal. Each ExecuteAsync call waits for
 * either the next input item or a timeout delay that carries over between calls. An arriving item
 * only refreshes the last-update time. When the delay fires, the time since that update decides
 * the state, and a signal is written only when the state changes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Norvilin.Robobase.Component.Tools.TimeComponent
{
    [Serializable]
    public class ConnectMonitor<T>:BaseComponent
    {
        public InputPort<Stamp<T>> Input = new InputPort<Stamp<T>>();
        public OutputPort<Stamp<bool>> OutputConnectSignal = new OutputPort<Stamp<bool>>();
        /// <summary>
        /// -1 means no state has been reported yet, so the first delay expiry always writes a
        /// signal; 1 is timed out and 0 is connected.
        /// </summary>
        int _isTimeout = -1;
        private int _timeoutMs =800;
        Task delayTask;
        long lastUpdateTime;
        public ConnectMonitor()
        {
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Property,
                PropertyName = "TimeoutMs",
                PropertyType = typeof(int),
                Required = true
            });
        }
        protected override void OnEnable()
        {
            _timeoutMs = (int)GetProperty("TimeoutMs");
        }

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var recTask=Input.WaitToReadAsync(token);
            // Kept across calls and cleared only after it fires, so incoming items never restart
            // the timeout window.
            delayTask??=Task.Delay(_timeoutMs,token);
            
            var task=await Task.WhenAny(recTask,delayTask);
            
            if (task == recTask)
            {
                await Input.ReadAsync(token);
                lastUpdateTime = Time.GetTimeInMilliSeconds();
            }
            else if (task == delayTask)
            {
                if (Time.GetTimeInMilliSeconds() - lastUpdateTime > _timeoutMs)
                {
                    if (_isTimeout != 1)
                    {
                        _isTimeout = 1;
                        await OutputConnectSignal.WriteAsync(StampFactory.Make(false),token);
                    }
                }
                else
                {
                    if (_isTimeout != 0)
                    {
                        _isTimeout = 0;
                        await OutputConnectSignal.WriteAsync(StampFactory.Make(true),token);
                    }
                }
                delayTask = null;
            }
        }
    }
}
