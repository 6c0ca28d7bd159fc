/*
 * JSON-RPC front end for a simulated Ackerman chassis. ExecuteAsync takes TCP clients from
 * InputTcpClient and attaches a JsonRpc session that exposes this object's Start, Stop and
 * SetPose2D. It also watches each session's completion. Start activates one client, rebuilds the
 * composite with that client's address as the UDP target, and raises the connect signal. Stop, or
 * a closed active session, lowers the signal and disables the composite. Settings read in OnEnable
 * feed every rebuild.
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

namespace Norvilin.Robobase.Component.Simulator.Chassis.Ackerman
{
    /// <summary>
    /// 阿克曼底盘模拟器组件
    /// 用于客户端使用jsonrpc协议控制虚拟阿克曼底盘
    /// </summary>
    [Serializable]
    public class SimAckermanRpcServer : BaseComponent, ISimulatorChassisRpc
    {
        /// <summary>
        /// Replaced on each successful Start; the previous instance is disabled first.
        /// </summary>
        private SimAckermanComposite _simAckermanComposite;
        #region ports
        public InputPort<Stamp<TcpClient>> InputTcpClient = new InputPort<Stamp<TcpClient>>();
        public OutputPort<Stamp<bool>> OutputConnectSignal = new OutputPort<Stamp<bool>>();
        public OutputPort<Stamp<Pose2D>> OutputPose2D = new OutputPort<Stamp<Pose2D>>();
        public InputPort<Stamp<RobotAckermanMotion>> InputAckermanMotionFeedBack = new InputPort<Stamp<RobotAckermanMotion>>();
        public OutputPort<Stamp<bool>> OutputEmergencySignal = new OutputPort<Stamp<bool>>();
        public OutputPort<Stamp<RobotAckermanMotion>> OutputAckermanMotionCtrl = new OutputPort<Stamp<RobotAckermanMotion>>();
        #endregion

        #region properties: udp
        private int _udpListenPort;
        private int _udpSendPort;
        #endregion

        #region properties: rpcsession
        /// <summary>
        /// Holds the connected sessions by id and which one is active; every RPC method and
        /// ExecuteAsync consult it.
        /// </summary>
        private readonly RpcSessionController _rpcSessionController = new RpcSessionController();
        #endregion



        #region properties: Ackerman Component Config
        private RobotBatteryInfo _batteryInfo;
        private RobotAckermanParameters _ackermanParameters;
        #endregion


        public SimAckermanRpcServer()
        {
            // Constraint names must match the keys OnEnable reads with GetProperty.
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
                PropertyName = "AckermanParameters",
                PropertyType = typeof(RobotAckermanParameters),
                Required = true,
            });


        }
        protected override void OnEnable()
        {
            _udpListenPort = (int)GetProperty("ListenPort");
            _udpSendPort = (int)GetProperty("SendPort");
            _batteryInfo = (RobotBatteryInfo)GetProperty("BatteryInfo");
            _ackermanParameters = (RobotAckermanParameters)GetProperty("AckermanParameters");

        }

        private void InitialAckermanComposite(IPAddress clientIp)
        {
            if (_simAckermanComposite != null)
                _simAckermanComposite.Enable = false;
            _simAckermanComposite = new SimAckermanComposite();
            // Keys match the braced names in SimAckermanComposite's constructor. remote.ip is the
            // active client's address, so UDP replies go back to the host that called Start.
            _simAckermanComposite.SetProperty("battery.info", _batteryInfo);
            _simAckermanComposite.SetProperty("ackerman.parameters", _ackermanParameters);
            _simAckermanComposite.SetProperty("listen.port", _udpListenPort);
            _simAckermanComposite.SetProperty("remote.port", _udpSendPort);
            _simAckermanComposite.SetProperty("remote.ip", clientIp);

            // The server's own ports, which the graph connects, are handed on to the composite's.
            var feedBack = new Passthrough<RobotAckermanMotion> { Input = InputAckermanMotionFeedBack };
            // The server's output ports become the outputs of these passthroughs inside the
            // composite, so anything already connected to the server receives the composite's
            // signals.
            var emergencySignal = new Passthrough<bool> { Output = OutputEmergencySignal };
            var motionCtrl = new Passthrough<RobotAckermanMotion> { Output = OutputAckermanMotionCtrl };
            feedBack.Output.Connect(_simAckermanComposite.InputAckermanMotionFeedBack);
            _simAckermanComposite.OutputEmergencySignal.Connect(emergencySignal.Input);
            _simAckermanComposite.OutputAckermanMotionCtrl.Connect(motionCtrl.Input);
            _simAckermanComposite.Add(feedBack);
            _simAckermanComposite.Add(emergencySignal);
            _simAckermanComposite.Add(motionCtrl);
            _simAckermanComposite.Enable = true;
        }

        /// <summary>
        /// 启动Ackerman底盘
        /// </summary>
        /// <param name="id">客户端标识Id</param>
        /// <returns>启动成功或失败</returns>
        public async Task<bool> Start(int id)
        {
            // Start fails and leaves the composite alone when the session controller refuses to
            // activate this id.
            if (!_rpcSessionController.ClientActivate(id))
            {
                return false;
            }

            var clientIp = _rpcSessionController.GetActivateClientIp();

            InitialAckermanComposite(clientIp);

            // RPC calls carry no cancellation token, so the write uses the component's global
            // token.
            await OutputConnectSignal.WriteAsync(StampFactory.Make(true), _globalTokenSource.Token);
            return true;
        }


        /// <summary>
        /// 停止ackerman底盘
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
                if (_simAckermanComposite != null)
                    _simAckermanComposite.Enable = false;
            }

            // Returns true whether or not the id belonged to the active client.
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
            // Pose requests from any client other than the active one are refused with false.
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
            // Adds each session's completion task, when any exist, so a dropped connection wakes
            // this call as well as a new client.
            if (_rpcSessionController.WaitToDisconnectTasks(out var jsonTasks))
            {
                monitors.AddRange(jsonTasks);
            }
            var task =await Task.WhenAny(monitors);
            if (task == recTcpClientTask)
            {
                var tcpClient = (await InputTcpClient.ReadAsync(token)).Data;
                // Completion finishes when the connection ends, and the controller keeps it for
                // the disconnect wait above.
                var jsonRpc = JsonRpc.Attach(tcpClient.GetStream(), this);
                _rpcSessionController.AssignedSessionId(tcpClient, jsonRpc.Completion);

            }
            else if (_rpcSessionController.CheckIsActiveClientClose(task))
            {
                    // Reached only when the finished session belonged to the active client; other
                    // closed sessions produce no signal.
                    await OutputConnectSignal.WriteAsync(StampFactory.Make(false), token);
                if (_simAckermanComposite != null)
                    _simAckermanComposite.Enable = false;
            }
        }

        protected override void OnDisable()
        {
            // Disabling the server also stops any running composite.
            if (_simAckermanComposite != null)
                _simAckermanComposite.Enable = false;
        }

    }



}
