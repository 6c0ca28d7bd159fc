/*
 * Connects to a chassis simulator over TCP, claims a session, and forwards each received 2D pose
 * through a JSON-RPC proxy. OnEnable reads the settings, opens the socket, reads a session id sent
 * by the server and calls Start with it. ExecuteAsync announces the connection once on
 * OutputConnectSignal, then pushes one pose per call with SetPose2D. OnDisable calls Stop and
 * closes the socket. Every RPC is waited on synchronously with the configured timeout, and a
 * timeout or fault closes the connection and surfaces as a TimeoutException.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Communication;

namespace Norvilin.Robobase.Component.Simulator.Chassis
{
    [Serializable]
    public class SimChassisRpcClient : BaseComponent
    {
        public InputPort<Stamp<Geometry.Pose2D>> InputChassisPose2D = new InputPort<Stamp<Geometry.Pose2D>>();
        public OutputPort<Stamp<bool>> OutputConnectSignal = new OutputPort<Stamp<bool>>();

        //Properties
        private int _rpcPort = 50080;
        /// <summary>
        /// These defaults are overwritten in OnEnable from the required settings.
        /// </summary>
        private IPAddress _serverIp = IPAddress.Loopback;
        private int _timeoutMs = 3000;

        //properties of JSON-RPC
        private TcpClient _client;
        private ISimulatorChassisRpc _simulatorChassisRpc;
        /// <summary>
        /// Issued by the server on connect and passed to every RPC.
        /// </summary>
        private int _sessionId;
        private System.IO.Stream _stream;
        /// <summary>
        /// Makes ExecuteAsync send true only on its first call after each enable; OnDisable resets
        /// it.
        /// </summary>
        private bool _isFirstConnect = true;

        public SimChassisRpcClient()
        {
            this.Constraints.Add(new Constraint { Type = ConstraintType.Setting, PropertyName = "RpcPort", PropertyType = typeof(int), Required = true });
            this.Constraints.Add(new Constraint { Type = ConstraintType.Setting, PropertyName = "TimeoutMs", PropertyType = typeof(int), Required = true });
            this.Constraints.Add(new Constraint { Type = ConstraintType.Setting, PropertyName = "ServerIp", PropertyType = typeof(IPAddress), Required = true });
        }

        protected override void OnEnable()
        {
            //Set Properties
            this._rpcPort = (int)this.GetProperty("RpcPort");
            this._timeoutMs = (int)this.GetProperty("TimeoutMs");
            this._serverIp = (IPAddress)this.GetProperty("ServerIp");

            // This constructor connects immediately, and it sits outside the try, so a refused
            // connection propagates unwrapped.
            this._client = new TcpClient(this._serverIp.ToString(), this._rpcPort);
            _stream = this._client.GetStream();

            try
            {
                // leaveOpen is true so that disposing the reader does not close the stream JsonRpc
                // attaches to next.
                using (System.IO.BinaryReader br = new System.IO.BinaryReader(_stream, Encoding.UTF8, true))
                {
                    // ReadInt32 reads 4 bytes little-endian; it runs on a worker so that Wait can
                    // bound the read with the timeout.
                    Task<Int32> sessionIdTask = Task.Run(() => br.ReadInt32());
                    if (sessionIdTask.Wait(this._timeoutMs))
                    {
                        _sessionId = sessionIdTask.Result;
                        Logger.Trace(_sessionId);
                    }
                    else
                    {
                        throw new TimeoutException("读取会话ID超时：未在指定时间内完成");
                    }
                }

                // The session id must be read before attaching, because JsonRpc then takes over
                // reading from the same stream.
                _simulatorChassisRpc = StreamJsonRpc.JsonRpc.Attach<ISimulatorChassisRpc>(_stream);

                Task<bool> startTask = _simulatorChassisRpc.Start(_sessionId);
                if (!WaitForTaskWithTimeout(startTask, _timeoutMs, "启动超时：未在指定时间内完成"))
                {
                    throw new TimeoutException("启动失败");
                }

                Logger.Trace("成功占用M2仿真器");
            }
            catch (Exception e)
            {
                // Any failure closes the stream and client, and it is rethrown as a
                // TimeoutException carrying the original message.
                this.Dispose();
                throw new TimeoutException("异常：" + e.Message);
            }
        }

        public override async Task ExecuteAsync(CancellationToken token)
        {
            if (this._isFirstConnect)
            {
                await this.OutputConnectSignal.WriteAsync(StampFactory.Make(true), token);
                this._isFirstConnect = false;
            }

            Geometry.Pose2D pose = (await this.InputChassisPose2D.ReadAsync(token)).Data;
            Task<bool> setPoseTask = this._simulatorChassisRpc.SetPose2D(_sessionId, pose);
            // WaitForTaskWithTimeout throws on timeout, so this branch runs only when SetPose2D
            // returns false.
            if (!WaitForTaskWithTimeout(setPoseTask, _timeoutMs, "设置车辆位姿超时：未在指定时间内完成"))
            {
                await this.OutputConnectSignal.WriteAsync(StampFactory.Make(false), this._globalTokenSource.Token);
                Logger.Error("设置车辆位姿失败");
            }
            Logger.Trace("成功设置车辆位姿");
        }

        private void Dispose()
        {
            // Close the stream
            if (_stream != null)
            {
                _stream.Close();
                _stream.Dispose();
            }

            // Close the client
            if (_client != null)
            {
                _client.Close();
                _client.Dispose();
            }
        }

        protected override void OnDisable()
        {
            this._isFirstConnect = true;
            long t = Time.GetTimeInMilliSeconds();
            Task<bool> stopTask = this._simulatorChassisRpc.Stop(_sessionId);
            if (!WaitForTaskWithTimeout(stopTask, _timeoutMs, "停止超时：未在指定时间内完成"))
            {
                throw new TimeoutException("停止失败");
            }
            Logger.Trace($"成功停止占用M2仿真器,耗时{Time.GetTimeInMilliSeconds() - t}ms");
            Dispose();
        }

        private bool WaitForTaskWithTimeout(Task<bool> task, int timeoutMs, string error)
        {
            try
            {
                // Wait returns false on timeout and throws AggregateException if the RPC faulted;
                // both paths reach the catch.
                if (task.Wait(timeoutMs))
                {
                    // The RPC's own bool is returned, so a completed call that reports false is
                    // left to the caller.
                    return task.Result;
                }
                else
                {
                    throw new TimeoutException(error);
                }
            }
            catch (Exception e)
            {
                this.Dispose();
                throw new TimeoutException("异常：" + e.Message);
            }
        }
    }
}
