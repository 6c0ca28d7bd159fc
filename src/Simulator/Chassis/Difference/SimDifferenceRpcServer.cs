/*
 * Serves JSON-RPC control of a simulated differential chassis, following the same session pattern
 * as the Ackerman server. Each ExecuteAsync pass waits for a new TCP client or for the end of a
 * session. A new client gets a JsonRpc session that routes Start, Stop and SetPose2D to this
 * object. Start activates the caller and builds a fresh SimDifferenceComposite that sends UDP to
 * that client. It then raises the connect signal. Stop, or a closed active session, lowers the
 * signal and disables the composite. The ports and parameters come from OnEnable.
 */
using Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype;
using Norvilin.Robobase.Component.Communication;
using Norvilin.Robobase.Geometry;
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using StreamJsonRpc;
using Norvilin.Robobase.Component.Tools.Logical;

namespace Norvilin.Robobase.Component.Simulator.Chassis.Difference
{
    /// <summary>
    /// 差速器底盘模拟器组件
    /// 用于客户端使用jsonrpc协议控制虚拟差速器底盘
    /// </summary>
    [Serializable]
    public class SimDifferenceRpcServer : BaseComponent, ISimulatorChassisRpc
    {
        /// <summary>
        /// At most one composite is enabled from here, because the old one is disabled before each
        /// rebuild.
        /// </summary>
        private SimDifferenceComposite _simDifferenceComposite;
        #region ports
        public InputPort<Stamp<TcpClient>> InputTcpClient = new InputPort<Stamp<TcpClient>>();
        public OutputPort<Stamp<bool>> OutputConnectSignal = new OutputPort<Stamp<bool>>();
        public OutputPort<Stamp<Pose2D>> OutputPose2D = new OutputPort<Stamp<Pose2D>>();
        public InputPort<Stamp<RobotDifferenceMotion>> InputDiffMotionUnity = new InputPort<Stamp<RobotDifferenceMotion>>();
        public OutputPort<Stamp<bool>> OutputEmergencySignal = new OutputPort<Stamp<bool>>();
        public OutputPort<Stamp<RobotDifferenceMotion>> OutputDiffMotion = new OutputPort<Stamp<RobotDifferenceMotion>>();
        #endregion

        #region properties: udp
        private int _udpListenPort;
        private int _udpSendPort;
        #endregion

        #region properties: rpcsession
        /// <summary>
        /// Shared by the RPC methods and ExecuteAsync to map ids to sessions and to track the
        /// active client.
        /// </summary>
        private readonly RpcSessionController _rpcSessionController = new RpcSessionController();
        #endregion



        #region properties: Difference Component Config
        private RobotBatteryInfo _batteryInfo;
        private RobotDifferenceParameters _differenceParameters;
        #endregion

        public SimDifferenceRpcServer()
        {
            // Each PropertyName must equal the GetProperty key used in OnEnable.
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Must,
                PropertyName = "ListenPort",
                PropertyType = typeof(int),
                Required = true,
            });
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Must,
                PropertyName = "SendPort",
                PropertyType = typeof(int),
                Required = true,
            });
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Must,
                PropertyName = "BatteryInfo",
                PropertyType = typeof(RobotBatteryInfo),
                Required = true,
            });
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Must,
                PropertyName = "DifferenceParameters",
                PropertyType = typeof(RobotDifferenceParameters),
                Required = true,
            });


        }
        protected override void OnEnable()
        {
            _udpListenPort = (int)GetProperty("ListenPort");
            _udpSendPort = (int)GetProperty("SendPort");
            _batteryInfo = (RobotBatteryInfo)GetProperty("BatteryInfo");
            _differenceParameters = (RobotDifferenceParameters)GetProperty("DifferenceParameters");

        }

        private void InitialDifferenceComposite(IPAddress clientIp)
        {
            if (_simDifferenceComposite != null)
                _simDifferenceComposite.Enable = false;
            _simDifferenceComposite = new SimDifferenceComposite();
            // The property keys passed here are the names the composite's settings refer to.
            // remote.ip makes the simulator reply to the client that called Start.
            _simDifferenceComposite.SetProperty("listen.port", _udpListenPort);
            _simDifferenceComposite.SetProperty("remote.port", _udpSendPort);
            _simDifferenceComposite.SetProperty("remote.ip", clientIp);
            _simDifferenceComposite.SetProperty("battery.info", _batteryInfo);
            _simDifferenceComposite.SetProperty("difference.parameters", _differenceParameters);

            // The server's own ports, which the graph connects, are handed on to the composite's.
            var feedBack = new Passthrough<RobotDifferenceMotion> { Input = InputDiffMotionUnity };
            var emergencySignal = new Passthrough<bool> { Output = OutputEmergencySignal };
            var diffMotion = new Passthrough<RobotDifferenceMotion> { Output = OutputDiffMotion };
            feedBack.Output.Connect(_simDifferenceComposite.InputDiffMotionFeedBack);
            _simDifferenceComposite.OutputEmergencySignal.Connect(emergencySignal.Input);
            _simDifferenceComposite.OutputDiffMotion.Connect(diffMotion.Input);
            _simDifferenceComposite.Add(feedBack);
            _simDifferenceComposite.Add(emergencySignal);
            _simDifferenceComposite.Add(diffMotion);
            _simDifferenceComposite.Enable = true;
        }

        /// <summary>
        /// 启动差速底盘
        /// </summary>
        /// <param name="id">客户端标识Id</param>
        /// <returns>启动成功或失败</returns>
        public async Task<bool> Start(int id)
        {
            // When activation is refused, false is returned and no composite is built.
            if (!_rpcSessionController.ClientActivate(id))
            {
                return false;
            }
            var clientIp = _rpcSessionController.GetActivateClientIp();

            InitialDifferenceComposite(clientIp);

            // The global token is used because the RPC call provides none.
            await OutputConnectSignal.WriteAsync(StampFactory.Make(true), _globalTokenSource.Token);
            return true;
        }


        /// <summary>
        /// 停止差速底盘
        /// </summary>
        /// <param name="id">客户端标识ID</param>
        /// <returns>停止成功或失败</returns>
        public async Task<bool> Stop(int id)
        {
            // The disconnect signal goes out and the composite is disabled only when the id
            // belongs to the active client.
            if (_rpcSessionController.CheckIsActiveClientClose(id))
            {
                await OutputConnectSignal.WriteAsync(StampFactory.Make(false), _globalTokenSource.Token);
                if (_simDifferenceComposite != null)
                    _simDifferenceComposite.Enable = false;
            }

            // Always true, even for an id that was not active.
            return true;

        }

        /// <summary>
        /// 设置模拟器当前位姿
        /// </summary>
        /// <param name="id">客户端标识ID</param>
        /// <param name="pose">待设置位姿2D</param>
        /// <returns>设置成功或失败</returns>
        public async Task<bool> SetPose2D(int id, Pose2D pose)
        {
            // Only the active client may move the simulated pose.
            if (!_rpcSessionController.IsActivateClient(id))
                return false;
            await OutputPose2D.WriteAsync(StampFactory.Make(pose), _globalTokenSource.Token);

            return true;
        }

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var recTcpClientTask = InputTcpClient.WaitToReadAsync(token);
            var monitors = new System.Collections.Generic.List<Task>()
            {
              recTcpClientTask
            };
            // Session completion tasks join the wait so a disconnect is noticed without a new
            // client arriving.
            if (_rpcSessionController.WaitToDisconnectTasks(out var jsonTasks))
            {
                monitors.AddRange(jsonTasks);
            }
            var task = await Task.WhenAny(monitors);
            if (task == recTcpClientTask)
            {
                var tcpClient = (await InputTcpClient.ReadAsync(token)).Data;
                var jsonRpc = JsonRpc.Attach(tcpClient.GetStream(), this);
                // The session's Completion task is registered with the controller; it finishes
                // when the TCP connection closes.
                _rpcSessionController.AssignedSessionId(tcpClient, jsonRpc.Completion);

            }
            else if (_rpcSessionController.CheckIsActiveClientClose(task))
            {
                // The connect signal falls only when the closed session was the active client's.
                await OutputConnectSignal.WriteAsync(StampFactory.Make(false), token);
                if (_simDifferenceComposite != null)
                    _simDifferenceComposite.Enable = false;
            }
        }

        protected override void OnDisable()
        {
            // Turning the server off disables the composite as well.
            if (_simDifferenceComposite != null)
                _simDifferenceComposite.Enable = false;
        }

    }



}
