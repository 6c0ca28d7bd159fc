/*
 * Client that claims the RTK simulator on a remote SimRtkRpcServer and sends it reference points.
 * On enable it opens a TCP connection and reads a 4-byte session id that the server writes first.
 * It then attaches a JSON-RPC proxy to the same stream and calls Start with that id, waiting at
 * most TimeoutMs for each step. Each ExecuteAsync call forwards one reference point through
 * SetReference. OnDisable calls Stop and then closes the stream and client. Any failure in these
 * calls closes the connection and surfaces as a TimeoutException carrying the inner message.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Communication;
using Norvilin.Robobase.Component.Driver.Rtk.DataType;
using StreamJsonRpc;
using ISimulatorRpc = Norvilin.Robobase.Component.Communication.ISimulatorRpc;

namespace Norvilin.Robobase.Component.Simulator.Rtk
{
    [Serializable]
    public class SimRtkRpcClient : BaseComponent
    {
        #region 输入

        /// <summary>
        /// 参考点输入端口
        /// </summary>
        public InputPort<Stamp<Wgs84>> InputRtkRefer = new InputPort<Stamp<Wgs84>>();

        #endregion

        #region 私有属性:客户端于服务端进行连接使用的参数
        /// <summary>
        /// Defaults only; OnEnable replaces all three from the required properties.
        /// </summary>
        private int _rpcPort = 50100;
        private IPAddress _serverIp = IPAddress.Loopback;
        #endregion

        #region 私有属性：使用的参数
        /// <summary>
        /// One timeout, reused for the session-id read and for every RPC wait.
        /// </summary>
        private int _timeoutMs = 3000;
        #endregion

        #region 私有变量

        /// <summary>
        /// The TCP connection and its stream are used first for the raw session-id read and then by
        /// JSON-RPC. Both are closed together by Dispose.
        /// </summary>
        private TcpClient _client;
        /// <summary>
        /// 通讯接口
        /// </summary>
        private ISimulatorRtkRpc _jsonRpc;
        
        /// <summary>
        /// 会话号
        /// </summary>
        private int _sessionId;

        private Stream _stream;

        #endregion

        /// <summary>
        /// Declares the three required properties. Their names must match the GetProperty keys read
        /// in OnEnable.
        /// </summary>
        public SimRtkRpcClient()
        {
            Constraints.Add(new Constraint()
            {
                Type = ConstraintType.PROPERTY,
                PropertyName = "ServerIp",
                PropertyType = typeof(IPAddress),
                Required = true
            });
            Constraints.Add(new Constraint()
            {
                Type = ConstraintType.PROPERTY,
                PropertyName = "RpcPort",
                PropertyType = typeof(int),
                Required = true
            });
            Constraints.Add(new Constraint()
            {
                Type = ConstraintType.PROPERTY,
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
            // The TcpClient constructor connects synchronously and sits before the try block, so a
            // refused connection throws its own exception without being wrapped and without
            // Dispose.
            _client = new TcpClient(_serverIp.ToString(), _rpcPort);
            _stream = _client.GetStream();
            Console.WriteLine($"Server IP:{_serverIp}");
            try
            {
                //获得sessionId
                using (BinaryReader reader = new BinaryReader(_stream, Encoding.UTF8, true))
                {
                    // ReadInt32 blocks until 4 bytes arrive, so it runs on the thread pool and
                    // Wait can bound it by the timeout. The reader was created with leaveOpen
                    // true, so disposing it keeps _stream open for JSON-RPC.
                    Task<int> intentTask = Task.Run(() => reader.ReadInt32());
                    if (intentTask.Wait(_timeoutMs))
                    {
                        // This id is passed as the first argument of Start, SetReference and Stop.
                        // The server answers false for an id it has not activated.
                        _sessionId = intentTask.Result; // 使用 Result 属性获取任务的返回值
                        TestKit.Logger.Trace(_sessionId);
                    }
                    else
                    {
                        throw new TimeoutException($"读取会话ID超时：未在指定时间内完成");
                    }
                }
                //初始化RPC
                _jsonRpc = JsonRpc.Attach<ISimulatorRtkRpc>(_stream);
                //发送启动消息
                Task<bool> startTask = _jsonRpc.Start(_sessionId);
                // WaitForTaskWithTimeout returns false when the server refuses. For example,
                // SimRtkRpcServer.Start answers false when its session controller will not
                // activate this id. A timeout or faulted call instead throws from inside the
                // helper, and the catch below wraps that message once more.
                if (!WaitForTaskWithTimeout(startTask, _timeoutMs,$"启动超时：未在指定时间内完成"))
                {
                    throw new TimeoutException($"启动失败");
                }

                Logger.Trace($"成功占用RTK仿真器");
            }
            catch (Exception e)
            {
                // Closes the stream and client. Whatever the original exception type, the caller
                // sees a TimeoutException whose message is "异常：" plus the original message.
                Dispose();
                throw new TimeoutException($"异常：{e.Message}");
            }
        }

        public override async Task ExecuteAsync(CancellationToken token)
        {
            // Awaits the next reference point outside the try, so a cancelled read does not close
            // the connection.
            Stamp<Wgs84> referInput = await InputRtkRefer.ReadAsync(token);
            try
            {
                //设置参考点
                Task<bool> startTask = _jsonRpc.SetReference(_sessionId, referInput.Data);
                // This is a blocking wait inside an async method, bounded by _timeoutMs. A false
                // answer means the server did not recognise this session as active.
                if (!WaitForTaskWithTimeout(startTask, _timeoutMs,$"设置参考点超时：未在指定时间内完成"))
                {
                    throw new TimeoutException($"设置参考点失败");
                }
                Logger.Trace($"成功设置参考点:{referInput.Data}");
            }
            catch (Exception e)
            {
                Dispose();
                throw new TimeoutException($"异常：{e.Message}");
            }
        }

        /// <summary>
        /// Closes the stream first and then the client, each only if it was created. An exception
        /// during closing is printed and rethrown unchanged.
        /// </summary>
        void Dispose()
        {
            try
            {
                if (_stream != null)
                {
                    _stream.Close();
                    _stream.Dispose();
                }

                if (_client != null)
                {
                    _client.Close();
                    _client.Dispose();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                throw;
            }
        }
        
        
        protected override void OnDisable()
        {
            long time = Time.GetTimeInMilliSeconds();
            // Stop is sent while the stream is still open, and the connection is closed only
            // afterwards. If the wait fails, the helper has already closed the connection and
            // thrown, so the lines after it do not run.
            Task<bool> stopTask = _jsonRpc.Stop(_sessionId);
            if (!WaitForTaskWithTimeout(stopTask, _timeoutMs,$"停止超时：未在指定时间内完成"))
            {
                throw new TimeoutException($"停止失败");
            }
            Dispose();
            // The logged duration is the milliseconds between sending Stop and finishing the
            // close.
            Logger.Trace($"成功停止占用RTK仿真器，用时:{Time.GetTimeInMilliSeconds() - time}");
        }
        
        /// <summary>
        /// 等待远程调用在超时时间内完成并返回结果
        /// </summary>
        /// <returns></returns>
        private bool WaitForTaskWithTimeout(Task<bool> task, int timeoutMs,string error)
        {
            try
            {
                // Wait(timeoutMs) returns false on timeout and throws an AggregateException if the
                // call faulted. Both that exception and the TimeoutException thrown below are
                // caught, so every failure closes the connection. A false result from the server
                // is returned to the caller, which raises its own error.
                if (task.Wait(timeoutMs))
                {
                    return task.Result; // 使用 Result 属性获取任务的返回值
                }
                else
                {
                    throw new TimeoutException(error);
                }
            }
            catch (Exception e)
            {
                Dispose();
                throw new TimeoutException($"异常：{e.Message}");
            }
                
        }
    }
}
