/*
 * Sends a fixed sequence of ASCII configuration commands to the receiver on the first run, and
 * again whenever no input bytes arrive within five seconds. After initialization, each
 * ExecuteAsync call races one input wait against that timeout. Input bytes are read only as a sign
 * of life, and their content is ignored. The optional bestposa property, read in OnEnable, adds a
 * BESTPOSA command to the end of the sequence.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Norvilin.Robobase.Component.Driver.Rtk
{
    [Serializable]
    public class RtkInitializer : BaseComponent
    {
        /// <summary>
        /// 输入数据流
        /// </summary>
        public InputPort<Stamp<byte[]>> InputBytes = new InputPort<Stamp<byte[]>>();

        /// <summary>
        /// 输出数据流
        /// </summary>
        public OutputPort<Stamp<byte[]>> OutputBytes = new OutputPort<Stamp<byte[]>>();

        /// <summary>
        /// 超时:没有收到GPGGA，启动初始化
        /// </summary>
        private TimeSpan _timeout = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Set only from the optional bestposa property, so a missing or non-bool value leaves it
        /// false.
        /// </summary>
        private bool _enableBestposa;

        /// <summary>
        /// 是否已经初始化RTK
        /// </summary>
        private bool _initialized = false;

        public RtkInitializer()
        {
            Constraints.Add(new Constraint()
            {
                Type = ConstraintType.Property,
                PropertyName = "bestposa",
                PropertyType = typeof(bool),
                Required = false
            });
        }

        protected override void OnEnable()
        {
            _enableBestposa = GetProperty("bestposa") is bool b && b;
        }

        public override async Task ExecuteAsync(CancellationToken token)
        {
            // A separate source cancels the losing delay once the race is decided, without
            // cancelling the component's own token.
            var cts = new CancellationTokenSource();
            if (!_initialized)
            {
                await InitDevice(token);
            }
            else
            {
                var readTask = InputBytes.WaitToReadAsync(token);
                var timeoutTask = Task.Delay(_timeout, cts.Token);
                var task = await Task.WhenAny(timeoutTask, readTask);
                cts.Cancel();
                if (task == readTask)
                {
                    // The bytes are read only to consume them, and their content is not used.
                    await InputBytes.ReadAsync(token);
                }
                else if (task == timeoutTask)
                {
                    await InitDevice(token);
                }
            }
        }

        private async Task InitDevice(CancellationToken token)
        {
            // Each command is CRLF-terminated and followed by a one-second pause before the next
            // one is sent.
            await WriteCommand("MODE ROVER\r\n", token);
            await Task.Delay(TimeSpan.FromSeconds(1), token);
            await WriteCommand("CONFIG NMEA0183 V41\r\n", token);
            await Task.Delay(TimeSpan.FromSeconds(1), token);
            await WriteCommand("GPGGA COM1 0.2\r\n", token);
            await Task.Delay(TimeSpan.FromSeconds(1), token);
            await WriteCommand("GPHDT COM1 0.2\r\n", token);
            await Task.Delay(TimeSpan.FromSeconds(1), token);
            await WriteCommand("GPRMC COM1 1\r\n", token);
            if (_enableBestposa)
            {
                await Task.Delay(TimeSpan.FromSeconds(1), token);
                await WriteCommand("BESTPOSA 1\r\n", token);
            }
            // This is set only after the whole sequence is sent. If the token cancels partway
            // through, the flag stays false and the next run starts again from MODE ROVER.
            _initialized = true;
        }

        public Task WriteCommand(string command, CancellationToken token)
        {
            Logger.Trace("Write Command:" + command);
            // Encodes the command as ASCII and emits it as a single stamped byte chunk.
            return OutputBytes.WriteAsync(StampFactory.Make(Encoding.ASCII.GetBytes(command)), token);
        }
    }
}
