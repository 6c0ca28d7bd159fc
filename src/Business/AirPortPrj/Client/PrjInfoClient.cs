  /*
   * Receives JSON status reports over UDP and routes each one, by its exact runtime type, to a
   * dedicated output. The outputs cover GNSS sentences, a WGS84 reference, battery and motion
   * state, lidar detections, tracking messages and progress, and path-recording data. OnEnable
   * binds the listen.port socket, and each ExecuteAsync call awaits one datagram and hands it to
   * HandleReportAsync. The type named in the datagram's $type field is looked up in ReportTypes,
   * deserialized with type-name handling off, and written stamped to one port. Anything
   * unrecognised yields a completed task and no output.
   */
  using System;
  using System.Collections.Generic;
  using System.Net.Sockets;
  using System.Text;
  using System.Threading;
  using System.Threading.Tasks;
  using Norvilin.Robobase.Component.Algorithm.LidarDetection;
  using Norvilin.Robobase.Component.Algorithm.PathRecordAndLoad;
  using Norvilin.Robobase.Component.Algorithm.PathRecordAndLoad.DataType;
  using Norvilin.Robobase.Component.Business.AirPortPrj.DataType;
  using Norvilin.Robobase.Component.Driver.ChassisComponent.Datatype;
  using Norvilin.Robobase.Component.Driver.Rtk.DataType;
  using Norvilin.Robobase.Component.Tools.FileOperate.DataType;
  using Newtonsoft.Json;
  using Newtonsoft.Json.Linq;

  namespace Norvilin.Robobase.Component.Business.AirPortPrj.Client
  {
      [Serializable]
      public class PrjInfoClient : BaseComponent
      {
          public readonly OutputPort<Stamp<Gnhdt>> OutputReportGnths = new OutputPort<Stamp<Gnhdt>>();
          public readonly OutputPort<Stamp<Gpgga>> OutputReportGpgga = new OutputPort<Stamp<Gpgga>>();
          public readonly OutputPort<Stamp<RobotBatteryInfo>> OutputRobotBatteryInfo = new OutputPort<Stamp<RobotBatteryInfo>>();
          public readonly OutputPort<Stamp<RobotAckermanMotion>> OutputRobotMotion = new OutputPort<Stamp<RobotAckermanMotion>>();
          public readonly OutputPort<Stamp<Wgs84>> OutputWgs84Refer = new OutputPort<Stamp<Wgs84>>();

          public readonly OutputPort<Stamp<LidarDetectReport>> OutputLidarDetectReport = new OutputPort<Stamp<LidarDetectReport>>();

          public readonly OutputPort<Stamp<TrackingMessage>> OutputTrackingMessage = new OutputPort<Stamp<TrackingMessage>>();
          public readonly OutputPort<Stamp<TrackingProgress>> OutputTrackingProgress = new OutputPort<Stamp<TrackingProgress>>();

          public readonly OutputPort<Stamp<RecordPose>> OutputRecordPose = new OutputPort<Stamp<RecordPose>>();
          public readonly OutputPort<Stamp<FileList>> OutputPathFileList = new OutputPort<Stamp<FileList>>();
          public readonly OutputPort<Stamp<RecordReport>> OutputRecordReport = new OutputPort<Stamp<RecordReport>>();

          private UdpClient reportReceiver;
          private int reportPort;

          /// <summary>
          /// With TypeNameHandling.None the serializer ignores $type, so only types in ReportTypes
          /// can be produced, as chosen by ResolveReportType.
          /// </summary>
          private readonly JsonSerializerSettings settings = new JsonSerializerSettings
          {
              TypeNameHandling = TypeNameHandling.None
          };

          /// <summary>
          /// Each of the eleven types listed here has a matching branch in HandleReportAsync. A
          /// type added here without a branch would deserialize and then be dropped at the final
          /// return.
          /// </summary>
          private static readonly Type[] ReportTypes =
          {
              typeof(Gpgga), typeof(Gnhdt), typeof(RobotAckermanMotion), typeof(TrackingMessage),
              typeof(TrackingProgress), typeof(RobotBatteryInfo), typeof(LidarDetectReport),
              typeof(RecordPose), typeof(FileList), typeof(RecordReport), typeof(Wgs84)
          };

          /// <summary>
          /// Splits $type at commas, then matches the trimmed first part against FullName and the
          /// trimmed second part against the assembly's simple name. Parts after a second comma are
          /// ignored, and a missing $type, a non-string value or one without a comma returns null.
          /// </summary>
          private static Type ResolveReportType(JObject json, Type[] knownTypes)
          {
              var typeName = (json["$type"] as JValue)?.Value as string;
              if (typeName == null) return null;
              var parts = typeName.Split(',');
              if (parts.Length < 2) return null;
              var name = parts[0].Trim();
              var assembly = parts[1].Trim();
              foreach (var type in knownTypes)
                  if (type.FullName == name && type.Assembly.GetName().Name == assembly)
                      return type;
              return null;
          }

          public PrjInfoClient()
          {
              Constraints.Add(new Constraint
              {
                  PropertyName = "listen.port",
                  PropertyType = typeof(int),
                  Type = ConstraintType.Range,
                  Required = true
              });
          }

          protected override void OnEnable()
          {
              reportPort = (int) GetProperty("listen.port");

              reportReceiver = new UdpClient(reportPort, AddressFamily.InterNetwork);
          }

          protected override void OnDisable()
          {
              reportReceiver?.Close();
              reportReceiver?.Dispose();
          }

          public override async Task ExecuteAsync(CancellationToken token)
          {
              // The receive and the handling are chained into one task. A receive failure rethrown
              // by t.Result and an exception from parsing or writing therefore both land in the
              // catch below; the paired no-op runs after the task finishes.
              var tasks = new Dictionary<Task, Func<Task>>
              {
                  {
                      reportReceiver.ReceiveAsync().ContinueWith(t => HandleReportAsync(t.Result, token)).Unwrap(),
                      async () => { }
                  }
              };

              var task = await Task.WhenAny(tasks.Keys);
              try
              {
                  // Errors raised after cancellation was requested bypass the filter and propagate
                  // to the caller.
                  await task;
              }
              catch (Exception e) when (!token.IsCancellationRequested)
              {
                  // A bad datagram or a failed write is logged, and the next datagram is still read.
                  Logger.Error(e);
              }

              if (tasks.TryGetValue(task, out var func)) await func();
          }

          private Task HandleReportAsync(UdpReceiveResult result, CancellationToken token)
          {
              // ASCII decoding turns any byte above 127 into '?'. Malformed JSON throws here,
              // while valid JSON that is not an object becomes null and is dropped.
              var json = JToken.Parse(Encoding.ASCII.GetString(result.Buffer)) as JObject;
              var reportType = json == null ? null : ResolveReportType(json, ReportTypes);

              if (reportType == null)
                  return Task.CompletedTask;

              var obj = json.ToObject(reportType, JsonSerializer.Create(settings));

              // The comparisons below use GetType() equality, so a subclass of a listed type
              // matches no branch. Their order does not matter, because each type appears only
              // once.
              if (obj == null)
                  return Task.CompletedTask;

              // Example: a datagram whose $type names Gpgga resolves to typeof(Gpgga),
              // deserializes to a Gpgga and is written stamped to OutputReportGpgga. The method
              // returns that write's task, so the caller awaits it.
              if (obj.GetType() == typeof(Gpgga))
                  return OutputReportGpgga.WriteAsync(StampFactory.Make(obj as Gpgga), token);

              if (obj.GetType() == typeof(Gnhdt))
                  return OutputReportGnths.WriteAsync(StampFactory.Make(obj as Gnhdt), token);

              if (obj.GetType() == typeof(RobotAckermanMotion))
                  return OutputRobotMotion.WriteAsync(StampFactory.Make(obj as RobotAckermanMotion), token);

              if (obj.GetType() == typeof(TrackingMessage))
                  return OutputTrackingMessage.WriteAsync(StampFactory.Make(obj as TrackingMessage), token);

              if (obj.GetType() == typeof(TrackingProgress))
                  return OutputTrackingProgress.WriteAsync(StampFactory.Make(obj as TrackingProgress), token); 

              if (obj.GetType() == typeof(RobotBatteryInfo))
                  return OutputRobotBatteryInfo.WriteAsync(StampFactory.Make(obj as RobotBatteryInfo), token);

              if (obj.GetType() == typeof(LidarDetectReport))
                  return OutputLidarDetectReport.WriteAsync(StampFactory.Make(obj as LidarDetectReport), token);

              if (obj.GetType() == typeof(RecordPose))
                  return OutputRecordPose.WriteAsync(StampFactory.Make(obj as RecordPose), token);

              if (obj.GetType() == typeof(FileList))
                  return OutputPathFileList.WriteAsync(StampFactory.Make(obj as FileList), token);

              if (obj.GetType() == typeof(RecordReport))
                  return OutputRecordReport.WriteAsync(StampFactory.Make(obj as RecordReport), token);

              if (obj.GetType() == typeof(Wgs84))
                  return OutputWgs84Refer.WriteAsync(StampFactory.Make(obj as Wgs84), token);

              return Task.CompletedTask;
          }
      }
  }
