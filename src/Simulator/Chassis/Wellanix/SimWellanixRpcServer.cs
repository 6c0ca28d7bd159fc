/*
 * Serves JSON-RPC to accepted TCP clients for a simulated Wellanix chassis, with this object as
 * the RPC target, so clients can call Start, Stop and SetPose2D. ExecuteAsync attaches each new
 * client and watches the sessions' completion tasks, while RpcSessionController tracks which
 * session is active. A successful Start builds and enables a SimWellanixComposite whose UDP remote
 * is the active client's address, then raises the connect signal. Stop from the active client, or
 * that client's disconnection, lowers the signal and disables the composite. The composite's
 * motion ports are bridged to this server's own ports.
 */
using System;
using Norvilin.Robobase.Component.Communication;
using Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype;
using Norvilin.Robobase.Geometry;
using Norvilin.Robobase.Component.Driver.WellanixChassis.DataType;

using Norvilin.Robobase.Component.Tools.Logical;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Threading;
using System.Net;
using Norvilin.Robobase.Component.Communication.Udp;
using System.Collections.Generic;
namespace Norvilin.Robobase.Component.Simulator.Chassis.Wellanix
{
    [Serializable]

    public class SimWellanixRpcServer : BaseComponent, ISimulatorChassisRpc
    {
        public InputPort<Stamp<TcpClient>> InputTcpClient = new InputPort<Stamp<TcpClient>>();
        public OutputPort<Stamp<bool>> OutputConnectSignal = new OutputPort<Stamp<bool>>();
        public OutputPort<Stamp<Pose2D>> OutputPose2D = new OutputPort<Stamp<Pose2D>>();

        public InputPort<Stamp<RobotDifferenceMotion>> InputDiffMotion = new InputPort<Stamp<RobotDifferenceMotion>>();
        public OutputPort<Stamp<RobotDifferenceMotion>> OutputDiffMotion = new OutputPort<Stamp<RobotDifferenceMotion>>();


        /// <summary>
        /// Holds the sessions and the active client; every RPC method checks its id against it.
        /// </summary>
        private RpcSessionController _rpcSessionController = new RpcSessionController();
        private SimWellanixComposite _simWellanixComposite;
        int _udpListenPort;
        int _udpSendPort;
        private RobotBatteryInfo _batteryInfo;

        public SimWellanixRpcServer()
        {
            Constraints.Add(new Constraint()
            {
                Type = ConstraintType.Must,
                PropertyName = "ListenPort",
                PropertyType = typeof(int),
                Required = true
            });
            Constraints.Add(new Constraint()
            {
                Type = ConstraintType.Must,
                PropertyName = "SendPort",
                PropertyType = typeof(int),
                Required = true
            });
            Constraints.Add(new Constraint()
            {
                Type = ConstraintType.Must,
                PropertyName = "BatteryInfo",
                PropertyType = typeof(RobotBatteryInfo),
                Required = true
            });
        }

        protected override void OnEnable()
        {
            // These are read before any Start, because InitialDifferenceComposite passes them on
            // to each new composite.
            _udpListenPort = (int)GetProperty("ListenPort");
            _udpSendPort = (int)GetProperty("SendPort");
            _batteryInfo = (RobotBatteryInfo)GetProperty("BatteryInfo");
        }

        /// <summary>
        /// Called on every successful Start, so each activation builds a fresh composite and
        /// replaces the field.
        /// </summary>
        private void InitialDifferenceComposite(IPAddress clientIp)
        {
            _simWellanixComposite = new SimWellanixComposite();
            _simWellanixComposite.SetProperty("listen.port", _udpListenPort);
            _simWellanixComposite.SetProperty("remote.port", _udpSendPort);
            // The remote address is passed as an IPAddress object, not a string.
            _simWellanixComposite.SetProperty("remote.ip", clientIp);
            _simWellanixComposite.SetProperty("battery.info", _batteryInfo);

            // The server's own ports, which the graph connects, are handed on to the composite's.
            var feedBack = new Passthrough<RobotDifferenceMotion> { Input = InputDiffMotion };
            var diffMotion = new Passthrough<RobotDifferenceMotion> { Output = OutputDiffMotion };
            feedBack.Output.Connect(_simWellanixComposite.InputDiffMotionFeedBack);
            _simWellanixComposite.OutputDiffMotion.Connect(diffMotion.Input);
            _simWellanixComposite.Add(feedBack);
            _simWellanixComposite.Add(diffMotion);

            // Enabling comes last, after the properties and bridges are in place.
            _simWellanixComposite.Enable = true;
        }

        public async Task<bool> Start(int id)
        {
            // An id that cannot be activated gets false, and no composite is built.
            if (!_rpcSessionController.ClientActivate(id))
            {
                return false;
            }

            var addr = _rpcSessionController.GetActivateClientIp();
            InitialDifferenceComposite(addr);
            // RPC calls run outside ExecuteAsync, so writes here use the component-wide token
            // rather than an ExecuteAsync token.
            await OutputConnectSignal.WriteAsync(StampFactory.Make(true), _globalTokenSource.Token);

            return true;
        }

        /// <summary>
        /// Always reports true. The disconnect signal is sent and the composite disabled only if
        /// this id was the active client.
        /// </summary>
        public async Task<bool> Stop(int id)
        {
            if (_rpcSessionController.CheckIsActiveClientClose(id))
            {
                await OutputConnectSignal.WriteAsync(StampFactory.Make(false), _globalTokenSource.Token);
                if (_simWellanixComposite != null)
                {
                    _simWellanixComposite.Enable = false;
                }
            }

            return true;
        }

        public async Task<bool> SetPose2D(int id, Pose2D pose)
        {
            // Only the active client may move the simulated robot; any other id gets false and
            // nothing is sent.
            if (!_rpcSessionController.IsActivateClient(id))
            {
                return false;
            }
            await OutputPose2D.WriteAsync(StampFactory.Make(pose), _globalTokenSource.Token);

            return true;
        }

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var recTcpClientTask = InputTcpClient.WaitToReadAsync(token);

            var taskList = new List<Task>() { recTcpClientTask };
            // The wait list is rebuilt on every call, so sessions assigned by earlier calls are
            // included; when WaitToDisconnectTasks reports none, only the TCP wait remains.
            if (_rpcSessionController.WaitToDisconnectTasks(out var clientsCloseTasks))
            {
                taskList.AddRange(clientsCloseTasks);
            }
            var completedTask = await Task.WhenAny(taskList);
            if (completedTask == recTcpClientTask)
            {
                var tcpClient = (await InputTcpClient.ReadAsync(token)).Data;
                // Attach starts serving RPC on the client's stream. Its Completion task finishes
                // when that connection ends, and it is stored with the new session so a later call
                // can wait on it.
                var rpcApp = StreamJsonRpc.JsonRpc.Attach(tcpClient.GetStream(), this);
                _rpcSessionController.AssignedSessionId(tcpClient, rpcApp.Completion);
            }
            else if (_rpcSessionController.CheckIsActiveClientClose(completedTask))
            {
                // Reached only when the closed session was the active client; closing any other
                // session changes nothing here.
                await OutputConnectSignal.WriteAsync(StampFactory.Make(false), token);
                if (_simWellanixComposite != null)
                {
                    _simWellanixComposite.Enable = false;
                }
            }
        }

        /// <summary>
        /// Disabling the server disables its composite too; the field is null if Start never
        /// succeeded.
        /// </summary>
        protected override void OnDisable()
        {
            if (_simWellanixComposite != null)
            {
                _simWellanixComposite.Enable = false;
            }
        }
    }
}
