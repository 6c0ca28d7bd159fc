/*
 * Serves obstacle-generator commands over JSON-RPC and turns those from the active session into
 * output-port writes. ExecuteAsync accepts TcpClients, attaches JSON-RPC with this object as the
 * target, and registers each connection and its completion task with the session controller. It
 * also watches for disconnects. The RPC handlers check the session id with the controller and then
 * write poses, a clear trigger or the connect signal using _globalTokenSource, since they do not
 * run under ExecuteAsync's token.
 */
using System;
using Norvilin.Robobase.Component.Communication;
using Norvilin.Robobase.Component.Tools.SerializerData;
using Norvilin.Robobase.Geometry;
using Newtonsoft.Json;
using StreamJsonRpc;
using TestKit;
using ISimulatorRpc = Norvilin.Robobase.Component.Communication.ISimulatorRpc;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Norvilin.Robobase.Component.Simulator.Scene
 {
    /// <summary>
    /// RobotSimulator的关闭障碍物生成器的请求组件
    /// 满足1个Rpc连接绑定多个会话ID，在断开服务端时，客户端可以进行一次重连
    ///     即：会话绑定客户端，而不是绑定连接
    /// </summary>
    [Serializable]
     public class SimObstacleRpcServer : BaseComponent, ISimulatorObstacleRpc
     {
         #region Input
         
         /// <summary>
         /// TCP链接客户端
         /// </summary>
         public InputPort<Stamp<TcpClient>> InputTcpClient = new InputPort<Stamp<TcpClient>>();

         #endregion


         #region Output

         /// <summary>
         /// 立方体位姿
         /// </summary>
         public OutputPort<Stamp<Pose2D[]>> OutputAbsCubePoses = new OutputPort<Stamp<Pose2D[]>>();

         /// <summary>
         /// 立方体位姿
         /// </summary>
         public OutputPort<Stamp<Pose2D[]>> OutputRelativeCubePoses = new OutputPort<Stamp<Pose2D[]>>();

         /// <summary>
         /// 清除立方体触发器
         /// </summary>
         public OutputPort<Stamp<Trigger>> OutputCleanTrigger = new OutputPort<Stamp<Trigger>>();

         /// <summary>
         /// 连接是否成功输出端口
         /// </summary>
         public OutputPort<Stamp<bool>> OutputConnectSignal = new OutputPort<Stamp<bool>>();

         #endregion
         
         #region 私有

         /// <summary>
         /// Shared by the RPC handlers and ExecuteAsync. It decides which session id is active and
         /// which connection ends that session.
         /// </summary>
         private RpcSessionController _rpcSessionController = new RpcSessionController();

         #endregion

         /// <summary>
         /// Returns false without writing anything when the controller will not activate the id.
         /// Otherwise it emits connect true.
         /// </summary>
         public async Task<bool> Start(int id)
         {
             //检查是否可以激活客户端
             if (!_rpcSessionController.ClientActivate(id))
             {
                 return false;
             }
             await OutputConnectSignal.WriteAsync(StampFactory.Make<bool>(true), _globalTokenSource.Token);
             return true;
         }
         
         /// <summary>
         /// Always answers true; the false signal is written only when the id is the active
         /// session.
         /// </summary>
         public async Task<bool> Stop(int id)
         {
             if(_rpcSessionController.CheckIsActiveClientClose(id))
             {
                 await OutputConnectSignal.WriteAsync(StampFactory.Make<bool>(false), _globalTokenSource.Token);
             }
             return true;
         }

         /// <summary>
         /// Poses are forwarded unchanged. A non-active id, such as a stale id after another client
         /// took over, gets false and nothing is written.
         /// </summary>
         public async Task<bool> GenerateAbsCubes(int id, Pose2D[] poses)
         {
             if (!_rpcSessionController.IsActivateClient(id))
             {
                 return false;
             }
             await OutputAbsCubePoses.WriteAsync(StampFactory.Make<Pose2D[]>(poses), _globalTokenSource.Token);
             return true;
         }

         public async Task<bool> GenerateRelativeCubes(int id, Pose2D[] poses)
         {
             if (!_rpcSessionController.IsActivateClient(id))
             {
                 return false;
             }
             await OutputRelativeCubePoses.WriteAsync(StampFactory.Make<Pose2D[]>(poses), _globalTokenSource.Token);
             return true;
         }

         /// <summary>
         /// The written Trigger is a new empty instance; receivers react only to its arrival.
         /// </summary>
         public async Task<bool> ClearObstacles(int id)
         {
             if (!_rpcSessionController.IsActivateClient(id))
             {
                 return false;
             }
             await OutputCleanTrigger.WriteAsync(StampFactory.Make<Trigger>(new Trigger()), _globalTokenSource.Token);
             return true;
         }

         /// <summary>
         /// Each call waits for either a new TCP client or the end of any tracked connection. When
         /// WaitToDisconnectTasks returns false, only the client wait is in the list.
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
                 // Its Completion task finishes when the connection ends.
                 var jsonRpc = JsonRpc.Attach(client.GetStream(), this);
                 _rpcSessionController.AssignedSessionId(client, jsonRpc.Completion);
             }
             else if (_rpcSessionController.CheckIsActiveClientClose(intent))
             {
                 // Loss of the active session's connection emits the same false signal as Stop.
                 // Other disconnects are ignored here.
                 await OutputConnectSignal.WriteAsync(StampFactory.Make<bool>(false), token);
             }
             
         }
     }
 }
