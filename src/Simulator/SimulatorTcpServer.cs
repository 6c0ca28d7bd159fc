/*
 * Accepts TCP connections for the simulator's RPC servers and hands each accepted client on
 * through an output port. OnEnable starts listening on every local interface at the configured
 * port. Each ExecuteAsync call accepts one client and writes it out. Cancelling the global token
 * or disabling the component stops the listener, which is what ends a pending accept.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Norvilin.Robobase.Component.Communication;
using Norvilin.Robobase.Component.Communication.Udp;
using Norvilin.Robobase.Component.Coordinate;
using Norvilin.Robobase.Component.Driver.Rtk.DataType;
using Norvilin.Robobase.Component.Tools.SerializerData;
using Norvilin.Robobase.Geometry;
using StreamJsonRpc;
using TestKit;
using ISimulatorRpc = Norvilin.Robobase.Component.Communication.ISimulatorRpc;

namespace Norvilin.Robobase.Component.Simulator
{
    [Serializable]
    public class SimulatorTcpServer : BaseComponent
    {
        /// <summary>
        /// TCP监听器
        /// </summary>
        private TcpListener _tcpListener;


        /// <summary>
        /// The accepted TcpClient is passed on without being read or closed here. The receiving
        /// server attaches JSON-RPC to its stream.
        /// </summary>
        public OutputPort<Stamp<TcpClient>> OutputTcpClient = new OutputPort<Stamp<TcpClient>>();

        /// <summary>
        /// 端口号
        /// </summary>
        private int _port = 54321;
        
        public SimulatorTcpServer()
        {
            Constraints.Add(new Constraint()
            {
                Type = ConstraintType.PROPERTY,
                PropertyName = "RpcPort",
                PropertyType = typeof(int),
                Required = true
            });
        }


        protected override void OnEnable()
        {
            _port = (int)GetProperty("RpcPort");
            _tcpListener = new TcpListener(IPAddress.Any, _port);
            // Listening begins on enable, so clients can connect and queue before the first
            // accept.
            _tcpListener.Start();
        }


        public override async Task ExecuteAsync(CancellationToken token)
        {
            // AcceptTcpClientAsync takes no token, so stopping the listener when the global token
            // is cancelled is what unblocks a waiting accept.
            _globalTokenSource.Token.Register(() =>
            {
                _tcpListener.Stop();
            });
            try
            {
                // 等待客户端连接
                TcpClient client = await _tcpListener.AcceptTcpClientAsync();
                await OutputTcpClient.WriteAsync(StampFactory.Make(client),token);
            }
            catch(OperationCanceledException)
            {
                // Failures are printed and swallowed, so the call returns normally and the next
                // call tries to accept again.
                Console.WriteLine("Operation was canceled.");
            }
            catch(Exception ex)
            {
                Console.WriteLine($"Exception occurred: {ex.Message}");
            }
        }

        protected override void OnDisable()
        {
            // The null-conditional covers a disable before OnEnable has created the listener.
            _tcpListener?.Stop();
            TestKit.Logger.Trace("TcpListener stopped.");
        }
    }
}
