/*
 * Claims a simulated lidar on a remote server for the lifetime of this component. OnEnable opens a
 * TCP connection and reads a 4-byte session id that the server sends first. It then attaches a
 * JSON-RPC proxy on the same stream and calls Start with that id; OnDisable calls Stop and closes
 * the connection. Each network wait is bounded by TimeoutMs, and a failure tears down the
 * connection and throws TimeoutException. ExecuteAsync emits a single true on OutputConnectSignal
 * after a successful enable and otherwise idles.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Communication;
using StreamJsonRpc;

namespace Norvilin.Robobase.Component.Simulator.Lidar
{
    [Serializable]
    public class SimLidarRpcClient : BaseComponent
    {
        private TcpClient _client;

        private ISimulatorLidarRpc _jsonRpc;


        public OutputPort<Stamp<bool>> OutputConnectSignal = new OutputPort<Stamp<bool>>();

        /// <summary>
        /// Received from the server, and passed to both Start and Stop so the server can match the
        /// session.
        /// </summary>
        private int _sessionId;

        private Stream _stream;

        /// <summary>
        /// The port, address and timeout defaults are overwritten in OnEnable by unchecked casts of
        /// the required properties.
        /// </summary>
        private int _rpcPort = 50080; //主端口号
        private IPAddress _serverIp = IPAddress.Loopback;
        private int _timeoutMs = 3000; //超时时间

        public SimLidarRpcClient()
        {
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.N,
                PropertyName = "ServerIp",
                PropertyType = typeof(IPAddress),
                Required = true
            });
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.N,
                PropertyName = "RpcPort",
                PropertyType = typeof(int),
                Required = true
            });
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.N,
                PropertyName = "TimeoutMs",
                PropertyType = typeof(int),
                Required = true
            });
        }


        protected override void OnEnable()
        {
            _rpcPort = (int)GetProperty("RpcPort");
            _timeoutMs = (int)GetProperty("TimeoutMs");
            _serverIp = (IPAddress)GetProperty("ServerIp");
            Logger.Trace($"雷达模拟 Server IP:{_serverIp}");
            // This constructor connects synchronously and sits outside the try block, so a
            // connection failure propagates as thrown rather than being rewrapped.
            _client = new TcpClient(_serverIp.ToString(), _rpcPort);
            _stream = _client.GetStream();
            Logger.Trace($"雷达模拟 Find Server:{_serverIp}");
            try
            {
                // leaveOpen is true so that disposing the reader does not close the stream
                // JSON-RPC uses next.
                using (var reader = new BinaryReader(_stream, System.Text.Encoding.UTF8, true))
                {
                    // ReadInt32 blocks and reads little-endian. Running it on a pool thread lets
                    // Wait apply the timeout; if the wait times out, the read stays pending until
                    // Dispose closes the stream.
                    var sessionIdTask = Task.Run(() => { return reader.ReadInt32(); });

                    if (sessionIdTask.Wait(_timeoutMs))
                    {
                        _sessionId = sessionIdTask.Result;
                        Logger.Trace($"雷达模拟 Got session Id:{_sessionId}");
                    }
                    else
                    {
                        throw new TimeoutException("读取会话ID超时：未在指定时间内完成");
                    }
                }

                // The proxy is attached only after the reader is gone, so from here JSON-RPC alone
                // reads the stream.
                _jsonRpc = JsonRpc.Attach<ISimulatorLidarRpc>(_stream);
                var task = _jsonRpc.Start(_sessionId);
                // The helper throws on timeout. This branch is reached only when the server
                // answers false, which the server does when it refuses to activate the id.
                if (!WaitForTaskWithTimeout(task, _timeoutMs, "启动超时：未在指定时间内完成"))
                    throw new TimeoutException("启动失败");
                _isFirstConnect = true;
                Logger.Trace("成功占用Lidar仿真器");
            }
            catch (Exception e)
            {
                Dispose();
                throw new TimeoutException($"异常：{e.Message}");
            }
        }

        /// <summary>
        /// Set only after Start succeeds. It is cleared by the first execute and by Dispose.
        /// </summary>
        private bool _isFirstConnect;

        public override async Task ExecuteAsync(CancellationToken token)
        {
            if (_isFirstConnect)
            {
                await OutputConnectSignal.WriteAsync(true.MakeStamp(), token);
                _isFirstConnect = false;
            }

            // Paces the loop at one second; cancelling the token ends the delay with an exception.
            await Task.Delay(1000, token);
        }


        private bool WaitForTaskWithTimeout(Task<bool> task, int timeoutMs, string error)
        {
            try
            {
                // Task.Wait wraps a faulted task's error in AggregateException. A timeout throws
                // inside the try, so both cases are caught and rewrapped below.
                return (task.Wait(timeoutMs) ? task.Result : throw new TimeoutException(error));
            }
            catch (Exception ex)
            {
                Dispose();
                throw new TimeoutException($"异常：{ex.Message}");
            }
        }

        /// <summary>
        /// Private cleanup, not IDisposable. The null-conditional calls tolerate fields never set
        /// when connecting failed early.
        /// </summary>
        private void Dispose()
        {
            _stream?.Close();
            _stream?.Dispose();
            _client?.Close();
            _client?.Dispose();
            _isFirstConnect = false;
        }

        protected override void OnDisable()
        {
            // Timestamp used only to log how long Stop took.
            var time = Time.GetTimeInMilliSeconds();
            var task = _jsonRpc.Stop(_sessionId);
            if (!WaitForTaskWithTimeout(task, _timeoutMs, "停止超时：未在指定时间内完成"))
                throw new TimeoutException("停止失败");

            Logger.Trace($"成功停止占用Lidar仿真器,耗时{Time.GetTimeInMilliSeconds() - time}ms");
            // The connection is closed only after the server has acknowledged Stop.
            Dispose();
        }
    }
}
