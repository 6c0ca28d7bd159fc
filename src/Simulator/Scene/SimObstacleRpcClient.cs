/*
 * Client that claims a remote obstacle generator through JSON-RPC over TCP and forwards obstacle
 * commands to it. OnEnable connects, reads a 4-byte session id within the timeout, attaches a
 * JSON-RPC proxy to the same stream and calls Start. After a successful Start, the first
 * ExecuteAsync call emits a connect signal. Each ExecuteAsync call then forwards one command
 * (absolute poses, relative poses or clear), waiting synchronously up to TimeoutMs for the
 * server's answer. OnDisable sends Stop and then closes the stream and client. Failed calls become
 * a TimeoutException carrying the inner message.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Tools.SerializerData;
using Norvilin.Robobase.Geometry;
using Newtonsoft.Json;
using ISimulatorRpc = Norvilin.Robobase.Component.Communication.ISimulatorRpc;
using StreamJsonRpc;
using Norvilin.Robobase.Component.Communication;

namespace Norvilin.Robobase.Component.Simulator.Scene
 {
    /// <summary>
    /// RobotSimulator的请求关闭障碍物生成器的请求组件
    /// </summary>
    [Serializable]
     public class SimObstacleRpcClient : BaseComponent
     {

         #region 输入（数据类型） 

         /// <summary>
         /// 障碍物清除触发器
         /// </summary>
         public InputPort<Stamp<Trigger>> InputCleanTrigger = new InputPort<Stamp<Trigger>>();

         /// <summary>
         /// 绝对位姿
         /// </summary>
         public InputPort<Stamp<Pose2D[]>> InputAbsCubePoses = new InputPort<Stamp<Pose2D[]>>();

         /// <summary>
         /// 相对位姿
         /// </summary>
         public InputPort<Stamp<Pose2D[]>> InputRelativeCubePoses = new InputPort<Stamp<Pose2D[]>>();
         
         #endregion

         #region 输出
         
         /// <summary>
         /// 障碍物生成客户端是否正常启动
         /// </summary>
         public OutputPort<Stamp<bool>> OutputConnectSignal = new OutputPort<Stamp<bool>>();

         #endregion
         
         #region 属性
         
         /// <summary>
         /// 障碍物生成程序端口
         /// </summary>
         private int _rpcPort = 8100;
         /// <summary>
         /// 超时时间
         /// </summary>
         private int _timeoutMs = 3000;

         #endregion

         #region 私有变量

         /// <summary>
         /// Proxy from JsonRpc.Attach; each call becomes a request to a server implementing the
         /// same interface, such as SimObstacleRpcServer.
         /// </summary>
         private ISimulatorObstacleRpc _jsonRpc;
         /// <summary>
         /// The TCP connection and its stream are shared by the raw session-id read and JSON-RPC.
         /// Only OnDisable closes them in this class.
         /// </summary>
         private TcpClient _client;
         private Stream _stream;
         /// <summary>
         /// 障碍物服务端地址
         /// </summary>
         private IPAddress _serverIp;
         /// <summary>
         /// Passed first in every call. The server answers false for any id that is not its active
         /// session, and this client turns that into an exception.
         /// </summary>
         private int _sessionId;

         /// <summary>
         /// Set only after a successful Start and cleared once the signal is sent, so the true
         /// connect signal goes out once per enable. It is sent from ExecuteAsync, which has a
         /// cancellation token for the write.
         /// </summary>
         private bool _isFirstConnect;
         
         #endregion

         /// <summary>
         /// Declares the three required properties. Their names must match the GetProperty keys
         /// read in OnEnable.
         /// </summary>
         public SimObstacleRpcClient()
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
             Logger.Trace($"障碍物模拟器 Server IP:{_serverIp}");
             // The TcpClient constructor connects synchronously and sits before the try block, so
             // a refused connection throws its own exception unwrapped.
             _client = new TcpClient(_serverIp.ToString(), _rpcPort);
             _stream = _client.GetStream();
             Logger.Trace($"障碍物模拟器 Find Server:{_serverIp}");
             
             try
             {
                 //获得sessionId
                 using (BinaryReader reader = new BinaryReader(_stream, Encoding.UTF8, true))
                 {
                     // ReadInt32 blocks until 4 bytes arrive, so it runs on the thread pool and
                     // Wait can bound it. The reader was created with leaveOpen true, so _stream
                     // stays open for JSON-RPC.
                     Task<int> intentTask = Task.Run(() => reader.ReadInt32());
                     if (intentTask.Wait(_timeoutMs))
                     {
                         _sessionId = intentTask.Result;
                         Logger.Trace($"障碍物模拟器 Got session Id:{_sessionId}");
                     }
                     else
                     {
                         throw new TimeoutException($"读取会话ID超时：未在指定时间内完成");
                     }
                 }
                 //初始化RPC
                 _jsonRpc = JsonRpc.Attach<ISimulatorObstacleRpc>(_stream);
                 //发送启动消息
                 Task<bool> startTask = _jsonRpc.Start(_sessionId);
                 
                 // False means the server did not activate this session. The throw below is caught
                 // by this method's own catch and wrapped again.
                 if (!WaitForTaskWithTimeout(startTask, _timeoutMs,$"启动超时：未在指定时间内完成"))
                 {
                     throw new TimeoutException($"启动失败");
                 }
                 _isFirstConnect = true;
                 Logger.Trace($"成功占用障碍物生成器");
             }
             catch (Exception e)
             {
                 // Calls BaseComponent's Dispose and does not close _stream or _client. In this
                 // class only OnDisable closes them.
                 base.Dispose();
                 throw new TimeoutException($"异常：{e.Message}");
             }
         }

         public override async Task ExecuteAsync(CancellationToken token)
         {
             
             // This is true only on the first call after a successful OnEnable.
             if (_isFirstConnect)
             {
                 await OutputConnectSignal.WriteAsync(StampFactory.Make<bool>(true), token);
                 _isFirstConnect = false;
             }
             
             Task<bool> recAbsPoses = InputAbsCubePoses.WaitToReadAsync(token);
             Task<bool> recRelPoses = InputRelativeCubePoses.WaitToReadAsync(token);
             Task<bool> recCleanTask = InputCleanTrigger.WaitToReadAsync(token);

             // Only the port whose wait completes first is read here. The other ports keep their
             // data for later calls.
             Task intent  = await Task.WhenAny(new Task<bool>[]{recAbsPoses, recRelPoses,recCleanTask});
             if (intent == recAbsPoses)
             {
                 Stamp<Pose2D[]> poses = await InputAbsCubePoses.ReadAsync(token);
                 // A false answer from the server, or a timeout or fault inside the helper, ends
                 // this call with a TimeoutException.
                 Task<bool> generateTask = _jsonRpc.GenerateAbsCubes(_sessionId, poses.Data);
                 if (!WaitForTaskWithTimeout(generateTask, _timeoutMs,$"生成障碍物超时：未在指定时间内完成"))
                 {
                     throw new TimeoutException($"生成障碍物失败");
                 }
             }else if (intent == recRelPoses)
             {
                 Stamp<Pose2D[]> poses = await InputRelativeCubePoses.ReadAsync(token);
                 Task<bool> generateTask = _jsonRpc.GenerateRelativeCubes(_sessionId, poses.Data);
                 if (!WaitForTaskWithTimeout(generateTask, _timeoutMs,$"生成障碍物超时：未在指定时间内完成"))
                 {
                     throw new TimeoutException($"生成障碍物失败");
                 }
             }else if (intent == recCleanTask)
             {
                 // The trigger value carries no data; only its arrival matters, and it is consumed
                 // so the next call does not see it again.
                 await InputCleanTrigger.ReadAsync(token);
                 Task<bool> generateTask = _jsonRpc.ClearObstacles(_sessionId);
                 if (!WaitForTaskWithTimeout(generateTask, _timeoutMs,$"清除障碍物超时：未在指定时间内完成"))
                 {
                     throw new TimeoutException($"清除障碍物失败");
                 }
             }

         }

         protected override void OnDisable()
         {
             long time = Time.GetTimeInMilliSeconds();
             // Stop is sent while the stream is still open. If it fails, the helper throws and the
             // stream and client below are not closed.
             Task<bool> stopTask = _jsonRpc.Stop(_sessionId);
             if (!WaitForTaskWithTimeout(stopTask, _timeoutMs,$"停止超时：未在指定时间内完成"))
             {
                 throw new TimeoutException($"停止失败");
             }
             Logger.Trace($"成功停止占用障碍物生成器,耗时{Time.GetTimeInMilliSeconds() - time}ms");

             // Each object is closed and then disposed, and only if it was created.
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

             _isFirstConnect = false;
         }
         
         /// <summary>
         /// 等待远程调用在超时时间内完成并返回结果
         /// </summary>
         /// <returns></returns>
         private bool WaitForTaskWithTimeout(Task<bool> task, int timeoutMs,string error)
         {
             try
             {
                 // Wait(timeoutMs) returns false on timeout and throws an AggregateException if
                 // the call faulted. Both paths reach the catch and become a TimeoutException with
                 // "异常：" before the inner message. A false answer is returned unchanged for the
                 // caller to handle.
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
                 base.Dispose();
                 throw new TimeoutException($"异常：{e.Message}");
             }
                 
         }
     }
 }
