/*
 * Serves simulated lidar scans to JSON-RPC clients, forwarding them to the session controller's
 * active client. Each TCP client arriving on InputTcpClient gets a JSON-RPC connection with this
 * object as target and is registered with RpcSessionController. A client's Start call activates
 * its session and points the embedded SimLd19Composite's UDP output at that client's IP and
 * SendPort. Stop, or the active client's connection ending, lowers OutputConnectSignal and
 * disables the composite. Scans written to InputPolarArray go straight into the composite.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Communication;
using Norvilin.Robobase.Component.Coordinate.DataType;
using StreamJsonRpc;

namespace Norvilin.Robobase.Component.Simulator.Lidar
{
    [Serializable]
    public class SimLidarRpcServer : BaseComponent, ISimulatorLidarRpc
    {
        /// <summary>
        /// Created once and reused across activations; only its properties and Enable flag change.
        /// </summary>
        private readonly SimLd19Composite _simLd19Composite = new SimLd19Composite();

        public InputPort<Stamp<System.Net.Sockets.TcpClient>> InputTcpClient =
            new InputPort<Stamp<System.Net.Sockets.TcpClient>>();

        /// <summary>
        /// Alias of the composite's input port, assigned in the constructor, so it exists before
        /// enable.
        /// </summary>
        public InputPort<Stamp<PolarPoint[]>> InputPolarArray;

        public OutputPort<Stamp<bool>> OutputConnectSignal = new OutputPort<Stamp<bool>>();


        public SimLidarRpcServer()
        {
            InputPolarArray = _simLd19Composite.InputPolarArray;
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.N,
                PropertyName = "LidarConfig",
                PropertyType = typeof(SimLidarConfig),
                Required = true
            });
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.N,
                PropertyName = "SendPort",
                PropertyType = typeof(int),
                Required = true
            });
        }


        private SimLidarConfig _simLidarConfig;

        private int _udpSendPort;

        protected override void OnEnable()
        {
            // Read once per enable. Start relies on these through InitializeComposite, so it needs
            // OnEnable to have run.
            _simLidarConfig = (SimLidarConfig)GetProperty("LidarConfig");

            _udpSendPort = (int)GetProperty("SendPort");
        }


        /// <summary>
        /// The composite is set up again for each activation so that scans go to whichever client
        /// is active right now. InputPolarArray is the composite's own port.
        /// </summary>
        private void InitializeComposite(IPAddress clientIp)
        {
            // These names match the brace names the composite's children were configured with.
            _simLd19Composite.SetProperty("remote.ip", clientIp);
            _simLd19Composite.SetProperty("remote.port", _udpSendPort);
            _simLd19Composite.SetProperty("lidar.startRad", (double)_simLidarConfig.StartRad);
            _simLd19Composite.SetProperty("lidar.rangeRad", (double)_simLidarConfig.RangeRad);
            _simLd19Composite.SetProperty("lidar.rotation", (double)_simLidarConfig.Rotation);
            _simLd19Composite.SetProperty("lidar.flip", _simLidarConfig.Flip);
            _simLd19Composite.Enable = true;
        }

        private void DisableComposite()
        {
            if (_simLd19Composite != null) _simLd19Composite.Enable = false;
        }


        /// <summary>
        /// Shared by the RPC handlers and ExecuteAsync. It records connected sessions and which one
        /// is active.
        /// </summary>
        private RpcSessionController _rpcSessionController = new RpcSessionController();


        public async Task<bool> Start(int id)
        {
            // When the controller refuses the id, the composite is left untouched and the client's
            // Start fails.
            if (!_rpcSessionController.ClientActivate(id))
            {
                return false;
            }

            var clientIp = _rpcSessionController.GetActivateClientIp();
            InitializeComposite(clientIp);
            // RPC handlers take no token, so the component-wide token source is used for the
            // write.
            await OutputConnectSignal.WriteAsync(true.MakeStamp(), _globalTokenSource.Token);
            return true;
        }

        /// <summary>
        /// The connected signal is lowered and the composite disabled only when the closing id is
        /// the active one. The call always reports true.
        /// </summary>
        public async Task<bool> Stop(int id)
        {
            if (_rpcSessionController.CheckIsActiveClientClose(id))
            {
                await OutputConnectSignal.WriteAsync(false.MakeStamp(), _globalTokenSource.Token);
                DisableComposite();
            }

            return true;
        }

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var recTcpClientTask = InputTcpClient.WaitToReadAsync(token);
            var unitedTasks = new List<Task> { recTcpClientTask };
            // The out list holds connected sessions' Completion tasks, so a disconnect also wakes
            // this wait; with none, only the TCP input is raced.
            if (_rpcSessionController.WaitToDisconnectTasks(out var rpcTasks))
                unitedTasks.AddRange(rpcTasks);
            var task = await Task.WhenAny(unitedTasks);
            if (task == recTcpClientTask)
            {
                var tcp = (await InputTcpClient.ReadAsync(token)).Data;
                // Attaching begins serving this client's Start and Stop calls on this object.
                var rpc = JsonRpc.Attach(tcp.GetStream(), this);
                // Completion finishes when the connection ends, which is how ExecuteAsync later
                // detects disconnects.
                _rpcSessionController.AssignedSessionId(tcp, rpc.Completion);
            }
            else if (_rpcSessionController.CheckIsActiveClientClose(task))
            {
                await OutputConnectSignal.WriteAsync(false.MakeStamp(), token);
                DisableComposite();
            }
        }

        protected override void OnDisable()
        {
            DisableComposite();
        }
    }
}
