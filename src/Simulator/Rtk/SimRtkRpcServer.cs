/*
 * Serves the RTK simulator over JSON-RPC and runs one SimRtkComposite pipeline for the client
 * session that holds it. ExecuteAsync accepts TcpClients from an input port, attaches JSON-RPC
 * with this object as the target, and registers each connection with the session controller. It
 * also watches the controller's disconnect tasks. Start, Stop and SetReference are called through
 * JSON-RPC rather than from ExecuteAsync, so they write to ports using _globalTokenSource. When
 * the active client calls Start, a fresh pipeline is built, aimed at that client's IP, and
 * enabled. Stop by that client, or loss of its connection, emits a false connect signal and
 * disables the pipeline.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Communication;
using Norvilin.Robobase.Component.Driver.Rtk.DataType;
using StreamJsonRpc;
using ISimulatorRpc = Norvilin.Robobase.Component.Communication.ISimulatorRpc;
using Norvilin.Robobase.Geometry;
using Norvilin.Robobase.Component.Tools.Logical;

namespace Norvilin.Robobase.Component.Simulator.Rtk
 {
     /// <summary>
     /// RobotSimulator的RTK仿真器服务组件
     /// </summary>
     [Serializable]
     public class SimRtkRpcServer : BaseComponent, ISimulatorRtkRpc
     {
         #region Input
         
         /// <summary>
         /// TCP链接客户端
         /// </summary>
         public InputPort<Stamp<TcpClient>> InputTcpClient = new InputPort<Stamp<TcpClient>>();

         /// <summary>
         /// 输入RTK位姿 用于RTK的组件输入端口 拓扑点 定时输入
         /// </summary>
         public InputPort<Stamp<Pose2D>> InputRtkPose = new InputPort<Stamp<Pose2D>>();


         /// <summary>
         /// 输入真实位姿 用于发送真实位姿 拓扑点定时输入
         /// </summary>
         public InputPort<Stamp<Pose2D>> InputRealPose = new InputPort<Stamp<Pose2D>>();
         
         /// <summary>
         /// 输入模拟系统精度
         /// </summary>
         public InputPort<Stamp<int>> InputFixQuality = new InputPort<Stamp<int>>();
         #endregion


         #region Output

         /// <summary>
         /// 连接是否成功输出端口
         /// </summary>
         public OutputPort<Stamp<bool>> OutputConnectSignal = new OutputPort<Stamp<bool>>();

         /// <summary>
         /// 设置基准点
         /// </summary>
         public OutputPort<Stamp<Wgs84>> OutputWgs84Refer = new OutputPort<Stamp<Wgs84>>();
         
         #endregion


         #region 属性

         /// <summary>
         /// RTK数据发送端口
         /// </summary>
         private int _rtkSendPort;

         /// <summary>
         /// 真实位姿发送端口
         /// </summary>
         private int _realPoseSendPort;

         /// <summary>
         /// 基准WGS84坐标
         /// </summary>
         private Wgs84 _refer;

         /// <summary>
         /// 转角量
         /// </summary>
         private double _diffYaw;
         
         #endregion


         #region 私有属性

         /// <summary>
         /// RTK仿真组合
         /// </summary>
         private SimRtkComposite _simRtkComposite;

         /// <summary>
         /// 会话管理
         /// </summary>
         private RpcSessionController _rpcSessionController = new RpcSessionController();

         #endregion

         /// <summary>
         /// Declares the four required properties. OnEnable caches them, and each Start copies them
         /// into the new composite.
         /// </summary>
         public SimRtkRpcServer()
         {
             Constraints.Add(new Constraint()
             {
                 Type = ConstraintType.PROPERTY,
                 PropertyName = "UdpRtkSendPort",
                 PropertyType = typeof(int),
                 Required = true
             });
             Constraints.Add(new Constraint()
             {
                 Type = ConstraintType.PROPERTY,
                 PropertyName = "UdpRealPoseSendPort",
                 PropertyType = typeof(int),
                 Required = true
             });
             Constraints.Add(new Constraint()
             {
                 Type = ConstraintType.PROPERTY,
                 PropertyName = "Wgs84Refer",
                 PropertyType = typeof(Wgs84),
                 Required = true
             });
             Constraints.Add(new Constraint()
             {
                 Type = ConstraintType.PROPERTY,
                 PropertyName = "DiffYaw",
                 PropertyType = typeof(double),
                 Required = true
             });
         }

         protected override void OnEnable()
         {
             _rtkSendPort = (int)GetProperty("UdpRtkSendPort");
             _realPoseSendPort = (int)GetProperty("UdpRealPoseSendPort");
             // This is only the starting reference for each new composite. SetReference sends
             // later points into the running composite and leaves this field unchanged, so a
             // pipeline built by a later Start begins again from the configured value.
             _refer = (Wgs84)GetProperty("Wgs84Refer"); 
             _diffYaw = (double)GetProperty("DiffYaw");
         }


         /// <summary>
         /// Creates a new composite on every call rather than reusing the previous one. The
         /// property names match the brace placeholders inside SimRtkComposite, and clientIp makes
         /// both UDP streams target the client's host.
         /// </summary>
         private void InitializeSimRtkComposite(IPAddress clientIp)
         {
             //初始化
             _simRtkComposite = new SimRtkComposite();
             
             _simRtkComposite.SetProperty("remote.port",_rtkSendPort);
             _simRtkComposite.SetProperty("real.remote.port",_realPoseSendPort);
             _simRtkComposite.SetProperty("remote.ip",clientIp);
             _simRtkComposite.SetProperty("sim.rtk.refer",_refer);
             _simRtkComposite.SetProperty("sim.rtk.diffYaw",_diffYaw);

             // The server's own ports, which the graph connects, are handed on to the new pipeline.
             var rtkPose = new Passthrough<Pose2D> { Input = InputRtkPose };
             var realPose = new Passthrough<Pose2D> { Input = InputRealPose };
             var fixQuality = new Passthrough<int> { Input = InputFixQuality };
             // Each passthrough output is connected to the composite's exposed input, which is an
             // inner component's own port. The reference input is not bridged this way;
             // SetReference writes to it directly.
             rtkPose.Output.Connect(_simRtkComposite.InputRtkPose);
             realPose.Output.Connect(_simRtkComposite.InputRtkRealPose);
             fixQuality.Output.Connect(_simRtkComposite.InputRtkFixQuality);
             _simRtkComposite.Add(rtkPose);
             _simRtkComposite.Add(realPose);
             _simRtkComposite.Add(fixQuality);
             //使能
             _simRtkComposite.Enable = true;
         }

         /// <summary>
         /// The field is null before the first Start. Release only disables the composite and keeps
         /// the reference, so a later SetReference still finds it non-null.
         /// </summary>
         private void ReleaseSimRtkComposite()
         {
             if (_simRtkComposite == null)
             {
                 return;
             }
             _simRtkComposite.Enable = false;
         }

         /// <summary>
         /// If the session controller refuses the id, the method returns false with no side
         /// effects. Otherwise the active client's IP is used to build and enable the pipeline, and
         /// the connect signal true is emitted.
         /// </summary>
         public async Task<bool> Start(int id)
         {
             //检查是否可以激活客户端
             if (!_rpcSessionController.ClientActivate(id))
             {
                 return false;
             }
             // This is the IP of the client the controller has just activated, and it becomes the
             // UDP destination for both streams.
             IPAddress clientIp = _rpcSessionController.GetActivateClientIp();
             
             //客户端IP  启动模拟器
             InitializeSimRtkComposite(clientIp);
             
             await OutputConnectSignal.WriteAsync(StampFactory.Make<bool>(true), _globalTokenSource.Token);
             return true;
         }
         
         /// <summary>
         /// Always answers true; the pipeline is released only when the id is the active
         /// session.
         /// </summary>
         public async Task<bool> Stop(int id)
         {
             if(_rpcSessionController.CheckIsActiveClientClose(id))
             {
                 // The false signal is written before the pipeline is disabled, as in the
                 // disconnect path of ExecuteAsync.
                 await OutputConnectSignal.WriteAsync(StampFactory.Make<bool>(false), _globalTokenSource.Token);
                 //关闭模拟系统
                 ReleaseSimRtkComposite();
             }
             return true;
         }

         /// <summary>
         /// Works only for the active session. The point goes both to OutputWgs84Refer and, when a
         /// composite exists, into its ENU-to-WGS84 reference input; other ids get false and
         /// nothing is written.
         /// </summary>
         public async Task<bool> SetReference(int id, Wgs84 reference)
         {
             if (!_rpcSessionController.IsActivateClient(id))
             {
                 return false;
             }
             
             //输出参考点
             await OutputWgs84Refer.WriteAsync(StampFactory.Make<Wgs84>(reference),_globalTokenSource.Token);
             if (_simRtkComposite != null)
             {
                 await _simRtkComposite.InputWgs84Refer.WriteAsync(StampFactory.Make<Wgs84>(reference),_globalTokenSource.Token);
             }
             return true;
         }

         /// <summary>
         /// Each call waits for either a new TCP client or the end of any connection the controller
         /// tracks. When WaitToDisconnectTasks returns false, only the client wait is in the list.
         /// </summary>
         public override async Task ExecuteAsync(CancellationToken token)
         {
             Task<bool> recTcpClientTask = InputTcpClient.WaitToReadAsync(token);
             List<Task> taskList = new List<Task>() { recTcpClientTask };
             if (_rpcSessionController.WaitToDisconnectTasks(out List<Task> disconnectTasks))
             {
                 taskList.AddRange(disconnectTasks);
             }

             Task intent = await Task.WhenAny(taskList);
             if (intent == recTcpClientTask)
             {
                 //创建RPC通道
                 TcpClient client = (await InputTcpClient.ReadAsync(token)).Data;
                 // Attach starts serving this object's public methods over the client's stream.
                 // The Completion task finishes when that connection ends, and the controller
                 // keeps it so the disconnect can be detected here.
                 var jsonRpc = JsonRpc.Attach(client.GetStream(), this);
                 _rpcSessionController.AssignedSessionId(client, jsonRpc.Completion);
             }
             else if (_rpcSessionController.CheckIsActiveClientClose(intent))
             {
                 // A dropped connection of the active session has the same effect as Stop: a false
                 // signal, then the pipeline is released. Disconnects of inactive sessions do
                 // neither.
                 await OutputConnectSignal.WriteAsync(StampFactory.Make<bool>(false), token);
                 //关闭模拟系统
                 ReleaseSimRtkComposite();
             }
         }

         /// <summary>
         /// Only the pipeline is disabled here; the accepted connections are left as they are.
         /// </summary>
         protected override void OnDisable()
         {
             //关闭模拟系统
             ReleaseSimRtkComposite();
         }
     }
 }
