  /*
   * Listens on a UDP port for JSON driver reports and republishes each report's diagnostics on the
   * output that matches its driver type. OnEnable reads listen.port and binds the socket, so it
   * must run before ExecuteAsync. Each ExecuteAsync call awaits one datagram, resolves its type
   * against a fixed list and writes at most one stamped value. Datagrams that are not JSON
   * objects, or that carry no recognised $type, are dropped; parse and write errors surface
   * through the awaited task.
   */
  using System;
  using System.Collections.Generic;
  using System.Net.Sockets;
  using System.Text;
  using System.Threading;
  using System.Threading.Tasks;
  using Norvilin.Robobase.Component.Driver.DataType;
  using Newtonsoft.Json;
  using Newtonsoft.Json.Linq;

  namespace Norvilin.Robobase.Component.Business.AirPortPrj.Client
  {
      [Serializable]
      public class PrjDriverDiagClient : BaseComponent
      {
          public readonly OutputPort<Stamp<Diagnostics>> OutputChassisDiag = new OutputPort<Stamp<Diagnostics>>();
          public readonly OutputPort<Stamp<Diagnostics>> OutputRtkDiag = new OutputPort<Stamp<Diagnostics>>();
          public readonly OutputPort<Stamp<Diagnostics>> OutputFLidarDiag = new OutputPort<Stamp<Diagnostics>>();
          public readonly OutputPort<Stamp<Diagnostics>> OutputRLidarDiag = new OutputPort<Stamp<Diagnostics>>();
          public readonly OutputPort<Stamp<Diagnostics>> OutputG29Diag = new OutputPort<Stamp<Diagnostics>>();
          public readonly OutputPort<Stamp<Diagnostics>> OutputMk12Diag = new OutputPort<Stamp<Diagnostics>>();
          public readonly OutputPort<Stamp<Diagnostics>> OutputPantilDiag = new OutputPort<Stamp<Diagnostics>>();

          private UdpClient driverReportReceiver;
          private int driverReportPort;

          /// <summary>
          /// With TypeNameHandling.None the serializer ignores $type. ResolveReportType picks the
          /// type from ReportTypes instead, so only listed types are ever created.
          /// </summary>
          private readonly JsonSerializerSettings settings = new JsonSerializerSettings
          {
              TypeNameHandling = TypeNameHandling.None
          };

          private static readonly Type[] ReportTypes = { typeof(DriverReport) };

          /// <summary>
          /// Expects $type as "FullName, AssemblyName". For "A.B.DriverReport, Asm", the trimmed
          /// parts "A.B.DriverReport" and "Asm" must equal a known type's FullName and simple
          /// assembly name. A missing or non-string $type, or one without a comma, gives null, and
          /// any parts after a second comma are ignored.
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

          public PrjDriverDiagClient()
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
              driverReportPort = (int) GetProperty("listen.port");

              driverReportReceiver = new UdpClient(driverReportPort, AddressFamily.InterNetwork);
          }

          protected override void OnDisable()
          {
              // The null-conditional calls let OnDisable run even if OnEnable never created the
              // socket.
              driverReportReceiver?.Close();
              driverReportReceiver?.Dispose();
          }

          public override async Task ExecuteAsync(CancellationToken token)
          {
              // The dictionary pairs the receive-and-handle chain with a no-op follow-up. Because
              // t.Result rethrows a failed receive, socket errors reach the catch below just as
              // handler errors do.
              var tasks = new Dictionary<Task, Func<Task>>
              {
                  {
                      driverReportReceiver.ReceiveAsync().ContinueWith(t => HandleDriverReportAsync(t.Result, token)).Unwrap(),
                      async () => { }
                  }
              };

              var task = await Task.WhenAny(tasks.Keys);
              try
              {
                  // Once cancellation is requested the filter fails, so the exception leaves
                  // ExecuteAsync instead of being logged.
                  await task;
              }
              catch (Exception e) when (!token.IsCancellationRequested)
              {
                  // A bad datagram or a failed write is logged, and the next datagram is still read.
                  Logger.Error(e);
              }

              if (tasks.TryGetValue(task, out var func)) await func();
          }

          private Task HandleDriverReportAsync(UdpReceiveResult result, CancellationToken token)
          {
              // ASCII decoding turns non-ASCII bytes into '?'. Malformed JSON throws, while valid
              // JSON that is not an object gives null and is dropped.
              var json = JToken.Parse(Encoding.ASCII.GetString(result.Buffer)) as JObject;
              var reportType = json == null ? null : ResolveReportType(json, ReportTypes);

              if (reportType == null)
                  return Task.CompletedTask;

              var obj = json.ToObject(reportType, JsonSerializer.Create(settings));

              // Only an exact DriverReport passes; a subclass is rejected.
              if (obj == null || obj.GetType() != typeof(DriverReport))
                  return Task.CompletedTask;

              var driverReport = obj as DriverReport;

              if (driverReport == null)
                  return Task.CompletedTask;

              // An unlisted driver type throws, and ExecuteAsync logs that exception unless
              // cancellation is under way.
              switch (driverReport.Type)
              {
                  case DriverType.Chassis:
                      return OutputChassisDiag.WriteAsync(StampFactory.Make(driverReport.Diagnostics), token);
                  case DriverType.Rtk:
                      return OutputRtkDiag.WriteAsync(StampFactory.Make(driverReport.Diagnostics), token);
                  case DriverType.FLidar:
                      return OutputFLidarDiag.WriteAsync(StampFactory.Make(driverReport.Diagnostics), token);
                  case DriverType.RLidar:
                      return OutputRLidarDiag.WriteAsync(StampFactory.Make(driverReport.Diagnostics), token);
                  case DriverType.G29:
                      return OutputG29Diag.WriteAsync(StampFactory.Make(driverReport.Diagnostics), token);
                  case DriverType.Mk12:
                      return OutputMk12Diag.WriteAsync(StampFactory.Make(driverReport.Diagnostics), token);
                  case DriverType.Pantil:
                      return OutputPantilDiag.WriteAsync(StampFactory.Make(driverReport.Diagnostics), token);
                  default:
                      throw new ArgumentOutOfRangeException();
              }
          }
      }
  }
