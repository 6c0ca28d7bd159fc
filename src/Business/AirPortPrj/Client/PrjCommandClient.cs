/*
 * Relays values from the component's input ports to a remote endpoint as JSON over UDP, and turns
 * JSON replies received on a local port into (command, result) pairs on OutputResponse. Each
 * ExecuteAsync call waits on every input port and on one pending receive, then runs only the
 * handler of whichever finishes first. Each handler reads one value from its port and passes it to
 * a SendCmd method, which builds a JObject carrying the protocol and command fields and hands it
 * to SendCmdAsync. OnEnable must run before ExecuteAsync because it creates both UDP clients from
 * the configured properties, and OnDisable closes them. The pending receive is kept in
 * responseTask between calls, so only one receive is outstanding at a time.
 */
using Norvilin.Robobase.Component.Driver.Rtk.DataType;
using Norvilin.Robobase.Component.Tools.FileOperate.DataType;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Text;

namespace Norvilin.Robobase.Component.Business.AirPortPrj.Client
{
    /// <summary>
    /// Each input port maps to exactly one outgoing command, and OutputResponse is the only output;
    /// it is fed solely from datagrams arriving on the response port.
    /// </summary>
    [Serializable]
    public class PrjCommandClient : BaseComponent
    {
        public InputPort<Stamp<double>> InputAvoidDistance = new InputPort<Stamp<double>>();
        public InputPort<Stamp<Trigger>> InputContinue = new InputPort<Stamp<Trigger>>();
        public InputPort<Stamp<Trigger>> InputBackToOrigin = new InputPort<Stamp<Trigger>>();
        public InputPort<Stamp<Trigger>> InputFinishTrigger = new InputPort<Stamp<Trigger>>();
        public InputPort<Stamp<bool>> InputEmergStop = new InputPort<Stamp<bool>>();
        public InputPort<Stamp<double>> InputForward = new InputPort<Stamp<double>>();
        public InputPort<Stamp<bool>> InputPause = new InputPort<Stamp<bool>>();
        public InputPort<Stamp<int>> InputSetInterpolateNum = new InputPort<Stamp<int>>();
        public InputPort<Stamp<bool>> InputSetRtkRefer = new InputPort<Stamp<bool>>();
        public InputPort<Stamp<Vector2[]>> InputSetTargets = new InputPort<Stamp<Vector2[]>>();
        public InputPort<Stamp<Wgs84[]>> InputSetWgs84Targets = new InputPort<Stamp<Wgs84[]>>();
        public InputPort<Stamp<Wgs84[]>> InputSetWholeTarget = new InputPort<Stamp<Wgs84[]>>();
        public InputPort<Stamp<string>> InputFileName = new InputPort<Stamp<string>>();
        public InputPort<Stamp<PathOperation>> InputPathOperation = new InputPort<Stamp<PathOperation>>();
        public InputPort<Stamp<Trigger>> InputRecordKeyTrigger = new InputPort<Stamp<Trigger>>();
        public InputPort<Stamp<bool>> InputRecordSuspendSignal = new InputPort<Stamp<bool>>();
        public InputPort<Stamp<bool>> InputRecordStartSignal = new InputPort<Stamp<bool>>();
        public InputPort<Stamp<Trigger>> InputQueryRtkRefer = new InputPort<Stamp<Trigger>>();
        public InputPort<Stamp<RtkAccount>> InputRtkAccount = new InputPort<Stamp<RtkAccount>>();
        public OutputPort<Stamp<(string command, bool result)>> OutputResponse = new OutputPort<Stamp<(string command, bool result)>>();

        /// <summary>
        /// Bound to response.port in OnEnable and used only for replies; commands go out through
        /// cmdSender, so the two directions use separate sockets.
        /// </summary>
        private UdpClient cmdReceiver;
        private UdpClient cmdSender;
        private IPAddress remoteIPAddress;
        private int remotePort;
        private int responsePort;
        /// <summary>
        /// Holds the receive-and-publish chain that outlives a single ExecuteAsync call; null means
        /// a new receive must be started on the next call.
        /// </summary>
        private Task responseTask;

        /// <summary>
        /// All three properties are required entry values, and OnEnable casts them directly, so a
        /// value of a different type throws InvalidCastException there.
        /// </summary>
        public PrjCommandClient()
        {
            Constraints.Add(new Constraint { PropertyName = "remote.port", PropertyType = typeof(int), Type = ConstraintType.EntryValue, Required = true });
            Constraints.Add(new Constraint { PropertyName = "remote.ip", PropertyType = typeof(IPAddress), Type = ConstraintType.EntryValue, Required = true });
            Constraints.Add(new Constraint { PropertyName = "response.port", PropertyType = typeof(int), Type = ConstraintType.EntryValue, Required = true });
        }

        protected override void OnEnable()
        {
            remotePort = (int)GetProperty("remote.port");
            remoteIPAddress = (IPAddress)GetProperty("remote.ip");
            responsePort = (int)GetProperty("response.port");

            cmdSender = new UdpClient(AddressFamily.InterNetwork);
            // Binds the listening socket to response.port on every local IPv4 address; if that
            // port is already in use, the constructor throws a SocketException and enabling fails.
            cmdReceiver = new UdpClient(responsePort, AddressFamily.InterNetwork);
            // Clearing the field makes the next ExecuteAsync start a receive on the new
            // cmdReceiver instead of reusing a chain tied to a client from an earlier enable.
            responseTask = null;
        }

        protected override void OnDisable()
        {
            // Both clients are closed and disposed; the null-conditional calls let this run even
            // if OnEnable threw before creating them.
            cmdSender?.Close();
            cmdSender?.Dispose();
            cmdReceiver?.Close();
            cmdReceiver?.Dispose();
        }

        public override async Task ExecuteAsync(CancellationToken token)
        {
            // One receive stays pending across rounds: receives in parallel share the client's buffer.
            responseTask ??= cmdReceiver.ReceiveAsync().ContinueWith(t => HandleResponseAsync(t.Result, token)).Unwrap();
            // Every input port's wait task maps to its handler, and the pending receive maps to
            // the block that clears and awaits it; the indexer-style initializer assigns, so two
            // identical task keys would overwrite rather than throw.
            var tasks = new Dictionary<Task, Func<Task>>
            {
                [InputContinue.WaitToReadAsync(token)] = async () => await HandleInputContinueAsync(token),
                [InputBackToOrigin.WaitToReadAsync(token)] = async () => await HandleInputBackToOriginAsync(token),
                [InputFinishTrigger.WaitToReadAsync(token)] = async () => await HandleInputFinishAsync(token),
                [InputEmergStop.WaitToReadAsync(token)] = async () => await HandleEmergStopAsync(token),
                [InputForward.WaitToReadAsync(token)] = async () => await HandleForwardAsync(token),
                [InputPause.WaitToReadAsync(token)] = async () => await HandlePauseAsync(token),
                [InputSetInterpolateNum.WaitToReadAsync(token)] = async () => await HandleSetInterpolateNumAsync(token),
                [InputQueryRtkRefer.WaitToReadAsync(token)] = async () => await HandleQueryRtkReferAsync(token),
                [InputRtkAccount.WaitToReadAsync(token)] = async () => await HandleRtkAccountAsync(token),
                [InputSetRtkRefer.WaitToReadAsync(token)] = async () => await HandleSetRtkReferAsync(token),
                [InputSetTargets.WaitToReadAsync(token)] = async () => await HandleSetTargetsAsync(token),
                [InputSetWgs84Targets.WaitToReadAsync(token)] = async () => await HandleSetWgs84TargetsAsync(token),
                [InputSetWholeTarget.WaitToReadAsync(token)] = async () => await HandleSetWholeTargetAsync(token),
                [InputAvoidDistance.WaitToReadAsync(token)] = async () => await HandleInputAvoidDistanceAsync(token),
                [InputFileName.WaitToReadAsync(token)] = async () => await HandleInputFileName(token),
                [InputPathOperation.WaitToReadAsync(token)] = async () => await HandleInputPathOperation(token),
                [InputRecordKeyTrigger.WaitToReadAsync(token)] = async () => await HandleInputRecordKeyTrigger(token),
                [InputRecordSuspendSignal.WaitToReadAsync(token)] = async () => await HandleInputRecordSuspendSignal(token),
                [InputRecordStartSignal.WaitToReadAsync(token)] = async () => await HandleInputRecordStartSignal(token),
                [responseTask] = async () =>
                {
                    // The field is cleared before awaiting, so the next call starts a fresh
                    // receive whether this one succeeded or faulted.
                    var response = responseTask;
                    responseTask = null;
                    try
                    {
                        // A receive failure shows up here too: t.Result in the continuation
                        // rethrows it as an AggregateException, which faults the unwrapped task.
                        await response;
                    }
                    catch (Exception e) when (!token.IsCancellationRequested)
                    {
                        // A bad response or a failed write is logged, and the next response is still read.
                        Logger.Error(e);
                    }
                }
            };

            // Only the first finished task is handled in this call; wait tasks that lost are
            // dropped, and new ones are made on the next call, so a value still queued on another
            // port is picked up then.
            var task = await Task.WhenAny(tasks.Keys);
            if (tasks.TryGetValue(task, out var f))
            {
                // Exceptions from a port handler, including send failures, are not caught here and
                // leave ExecuteAsync, unlike reply errors, which are only logged.
                await f();
            }
        }

        /// <summary>
        /// Runs inside the ContinueWith continuation, so anything thrown here, such as a
        /// JsonReaderException for a datagram that is not JSON, faults responseTask and is logged
        /// by ExecuteAsync. For example, the datagram {"command":"pause","result":true} is written
        /// as ("pause", true).
        /// </summary>
        private Task HandleResponseAsync(UdpReceiveResult result, CancellationToken token)
        {
            // The reply is decoded as ASCII, matching the encoding SendCmdAsync uses for outgoing
            // commands.
            var jObj = JObject.Parse(Encoding.ASCII.GetString(result.Buffer));
            var cmd = jObj["command"].Value<string>();
            var res = jObj["result"].Value<bool>();

            return OutputResponse.WriteAsync(StampFactory.Make((cmd, res)), token);
        }

        private async Task HandleSetWholeTargetAsync(CancellationToken token)
        {
            // ExecuteAsync calls this only after WaitToReadAsync on this port has completed, so
            // this read is expected to return the value that woke it.
            var data = await InputSetWholeTarget.ReadAsync(token);

            // Shares its payload shape with setWgs84Targets; only the command string differs.
            await SendCmdWgs84TargetsAsync("setWholeTarget", data.Data);
        }

        private async Task HandleSetWgs84TargetsAsync(CancellationToken token)
        {
            var targets = await InputSetWgs84Targets.ReadAsync(token);

            await SendCmdWgs84TargetsAsync("setWgs84Targets", targets.Data);
        }

        private async Task HandleSetTargetsAsync(CancellationToken token)
        {
            var targets = await InputSetTargets.ReadAsync(token);

            await SendCmdSetTargetsAsync(targets.Data);
        }

        private async Task HandleSetRtkReferAsync(CancellationToken token)
        {
            var referCmd = await InputSetRtkRefer.ReadAsync(token);

            await SendCmdSetRtkReferAsync(referCmd.Data);
        }

        private async Task HandleQueryRtkReferAsync(CancellationToken token)
        {
            // The trigger value carries no payload; reading it only takes it off the port so the
            // next wait does not fire again for it.
            var referCmd = await InputQueryRtkRefer.ReadAsync(token);

            await SendCmdQueryRtkReferAsync();
        }

        private async Task HandleSetInterpolateNumAsync(CancellationToken token)
        {
            var data = await InputSetInterpolateNum.ReadAsync(token);

            await SendCmdSetInterpolateNumAsync(data.Data);
        }

        private async Task HandlePauseAsync(CancellationToken token)
        {
            var data = await InputPause.ReadAsync(token);

            await SendCmdPauseAsync(data.Data);
        }

        private async Task HandleForwardAsync(CancellationToken token)
        {
            // The distance is passed on unchanged, with no range check, so negative or zero values
            // reach the remote side as they are.
            var data = await InputForward.ReadAsync(token);
            await SendCmdForwardAsync(data.Data);
        }

        private async Task HandleEmergStopAsync(CancellationToken token)
        {
            var data = await InputEmergStop.ReadAsync(token);
            await SendCmdEmergStopAsync(data.Data);
        }

        private async Task HandleInputContinueAsync(CancellationToken token)
        {
            // The value is discarded; the read consumes the trigger so the same signal is not
            // handled twice.
            Stamp<Trigger> trigger = await InputContinue.ReadAsync(token);
            await SendCmdContinueAsync();
        }

        private async Task HandleInputBackToOriginAsync(CancellationToken token)
        {
            Stamp<Trigger> trigger = await InputBackToOrigin.ReadAsync(token);
            await SendCmdBackToOriginAsync();
        }

        private async Task HandleInputFinishAsync(CancellationToken token)
        {
            Stamp<Trigger> trigger = await InputFinishTrigger.ReadAsync(token);
            await SendCmdFinishAsync();
        }

        private async Task HandleInputAvoidDistanceAsync(CancellationToken token)
        {
            Stamp<double> distance = await InputAvoidDistance.ReadAsync(token);
            await SendCmdAvoidDistanceAsync(distance.Data);
        }

        private async Task HandleInputFileName(CancellationToken token)
        {
            // The file name arrives on the remote side as the loadPath command.
            var fileName = await InputFileName.ReadAsync(token);

            await SendCmdFileNameAsync(fileName.Data);
        }

        private async Task HandleInputPathOperation(CancellationToken token)
        {
            var operate = await InputPathOperation.ReadAsync(token);

            await SendCmdPathOperationAsync(operate.Data);
        }

        private async Task HandleRtkAccountAsync(CancellationToken token)
        {
            var account = await InputRtkAccount.ReadAsync(token);

            await SendCmdRtkAccountAsync(account.Data);
        }

        private async Task HandleInputRecordKeyTrigger(CancellationToken token)
        {
            var trigger = await InputRecordKeyTrigger.ReadAsync(token);

            await SendCmdRecordKeyTriggerAsync();
        }

        private async Task HandleInputRecordSuspendSignal(CancellationToken token)
        {
            var signal = await InputRecordSuspendSignal.ReadAsync(token);

            await SendCmdRecordSuspendSignalAsync(signal.Data);
        }

        private async Task HandleInputRecordStartSignal(CancellationToken token)
        {
            var signal = await InputRecordStartSignal.ReadAsync(token);

            await SendCmdRecordStartSignalAsync(signal.Data);
        }

        /// <summary>
        /// Turns each point into an object with Latitude, Longitude and Altitude keys, in array
        /// order. For example, one point at latitude 30.1, longitude 120.2 and altitude 5 gives a
        /// targets array holding one such object. An empty array sends "targets":[], and a null
        /// array throws in the foreach.
        /// </summary>
        private Task SendCmdWgs84TargetsAsync(string command, Wgs84[] data)
        {
            var jObjArray = new JArray();
            foreach (var t in data)
            {
                var jObj = new JObject
                {
                    ["Latitude"] = t.Latitude,
                    ["Longitude"] = t.Longitude,
                    ["Altitude"] = t.Altitude
                };
                jObjArray.Add(jObj);
            }

            var cmd = new JObject
            {
                ["protocol"] = "robobase1.0",
                ["command"] = command,
                ["targets"] = jObjArray
            };
            // Indented output adds whitespace to the datagram, and the whole JSON must fit in one
            // UDP datagram, so very long target lists can make the send fail.
            string jsonString = cmd.ToString(Formatting.Indented);
            return SendCmdAsync(jsonString);
        }

        /// <summary>
        /// The enable flag uses the same key as pause, emergStop, recordSuspend and recordStart;
        /// the command string alone tells them apart.
        /// </summary>
        private Task SendCmdSetRtkReferAsync(bool enable)
        {
            var jObj = new JObject
            {
                ["protocol"] = "robobase1.0",
                ["command"] = "setRtkRefer",
                ["enable"] = enable
            };
            string jsonString = jObj.ToString(Formatting.Indented);
            return SendCmdAsync(jsonString);
        }

        /// <summary>
        /// Sends only the protocol and command fields; any answer comes back asynchronously through
        /// cmdReceiver and OutputResponse, not as this task's result.
        /// </summary>
        private Task SendCmdQueryRtkReferAsync()
        {
            var jObj = new JObject
            {
                ["protocol"] = "robobase1.0",
                ["command"] = "queryRtkRefer",
            };
            string jsonString = jObj.ToString(Formatting.Indented);
            return SendCmdAsync(jsonString);
        }

        /// <summary>
        /// Vector2 components are floats, so each target becomes an {"X":..,"Y":..} object. For
        /// example, (1.5, -2) gives {"X":1.5,"Y":-2.0} inside targets.
        /// </summary>
        private Task SendCmdSetTargetsAsync(Vector2[] data)
        {
            var jObjArray = new JArray();
            foreach (var t in data)
            {
                var jObj = new JObject
                {
                    ["X"] = t.X,
                    ["Y"] = t.Y
                };
                jObjArray.Add(jObj);
            }

            var cmd = new JObject
            {
                ["protocol"] = "robobase1.0",
                ["command"] = "setTargets",
                ["targets"] = jObjArray
            };
            string jsonString = cmd.ToString(Formatting.Indented);
            return SendCmdAsync(jsonString);
        }

        /// <summary>
        /// The interpolation count is passed through as an integer "num" with no bounds check, so
        /// zero or negative values are sent as they are.
        /// </summary>
        private Task SendCmdSetInterpolateNumAsync(int data)
        {
            var cmd = new JObject
            {
                ["protocol"] = "robobase1.0",
                ["command"] = "setInterpolateNum",
                ["num"] = data
            };
            string jsonString = cmd.ToString(Formatting.Indented);
            return SendCmdAsync(jsonString);
        }

        private Task SendCmdPauseAsync(bool data)
        {
            var cmd = new JObject
            {
                ["protocol"] = "robobase1.0",
                ["command"] = "pause",
                ["enable"] = data
            };
            string jsonString = cmd.ToString(Formatting.Indented);
            return SendCmdAsync(jsonString);
        }

        /// <summary>
        /// forward and avoidDistance both send a double under the key "distance".
        /// </summary>
        private Task SendCmdForwardAsync(double data)
        {
            var cmd = new JObject
            {
                ["protocol"] = "robobase1.0",
                ["command"] = "forward",
                ["distance"] = data
            };
            string jsonString = cmd.ToString(Formatting.Indented);
            return SendCmdAsync(jsonString);
        }

        /// <summary>
        /// The emergency stop is sent as a normal UDP datagram through the same path as every other
        /// command, with the same lack of delivery confirmation beyond a later reply.
        /// </summary>
        private Task SendCmdEmergStopAsync(bool data)
        {
            var cmd = new JObject
            {
                ["protocol"] = "robobase1.0",
                ["command"] = "emergStop",
                ["enable"] = data
            };
            string jsonString = cmd.ToString(Formatting.Indented);
            return SendCmdAsync(jsonString);
        }

        private Task SendCmdContinueAsync()
        {
            var jObj = new JObject
            {
                ["protocol"] = "robobase1.0",
                ["command"] = "continue"
            };
            string jsonString = jObj.ToString(Formatting.Indented);
            return SendCmdAsync(jsonString);
        }

        private Task SendCmdBackToOriginAsync()
        {
            var jObj = new JObject
            {
                ["protocol"] = "robobase1.0",
                ["command"] = "backToOrigin"
            };
            string jsonString = jObj.ToString(Formatting.Indented);
            return SendCmdAsync(jsonString);
        }

        private Task SendCmdFinishAsync()
        {
            var jObj = new JObject
            {
                ["protocol"] = "robobase1.0",
                ["command"] = "finish"
            };
            string jsonString = jObj.ToString(Formatting.Indented);
            return SendCmdAsync(jsonString);
        }

        private Task SendCmdAvoidDistanceAsync(double data)
        {
            var jObj = new JObject
            {
                ["protocol"] = "robobase1.0",
                ["command"] = "avoidDistance",
                ["distance"] = data
            };
            string jsonString = jObj.ToString(Formatting.Indented);
            return SendCmdAsync(jsonString);
        }

        /// <summary>
        /// Every command goes through here; the returned task completes once the datagram is handed
        /// to the socket, not when the remote side receives it.
        /// </summary>
        private Task SendCmdAsync(string jsonString)
        {
            // Encoding.ASCII replaces characters outside ASCII with '?', which affects strings
            // such as file names, path names or account fields.
            var packet = Encoding.ASCII.GetBytes(jsonString);
            // A new endpoint is built on each send from the address and port read in OnEnable, so
            // changed properties take effect only after the next enable.
            return cmdSender.SendAsync(packet, packet.Length,
                new IPEndPoint(remoteIPAddress, remotePort));
        }

        private Task SendCmdFileNameAsync(string data)
        {
            var cmd = new JObject
            {
                ["protocol"] = "robobase1.0",
                ["command"] = "loadPath",
                ["fileName"] = data
            };
            string jsonString = cmd.ToString(Formatting.Indented);
            return SendCmdAsync(jsonString);
        }

        /// <summary>
        /// The operation details are nested under "operate" with PascalCase keys, unlike the
        /// lowercase top-level keys.
        /// </summary>
        private Task SendCmdPathOperationAsync(PathOperation pathOperation)
        {
            var operate = new JObject
            {
                ["Operation"] = pathOperation.Operation.ToString(),
                ["OldName"] = pathOperation.OldName,
                ["NewName"] = pathOperation.NewName,
                ["RemoveAll"] = pathOperation.RemoveAll,
                ["RemoveName"] = pathOperation.RemoveName
            };
            var cmd = new JObject
            {
                ["protocol"] = "robobase1.0",
                ["command"] = "pathOperation",
                ["operate"] = operate,
            };
            string jsonString = cmd.ToString(Formatting.Indented);
            return SendCmdAsync(jsonString);
        }

        /// <summary>
        /// The account fields are nested under "account" in the same way path operations are nested
        /// under "operate".
        /// </summary>
        private Task SendCmdRtkAccountAsync(RtkAccount stampData)
        {
            var account = new JObject
            {
                ["Account"] = stampData.Account,
                ["Password"] = stampData.Password
            };
            var cmd = new JObject
            {
                ["protocol"] = "robobase1.0",
                ["command"] = "rtkAccount",
                ["account"] = account,
            };
            string jsonString = cmd.ToString(Formatting.Indented);
            return SendCmdAsync(jsonString);
        }

        /// <summary>
        /// This is a bare trigger command with no payload, like continue, backToOrigin and finish.
        /// </summary>
        private Task SendCmdRecordKeyTriggerAsync()
        {
            var jObj = new JObject
            {
                ["protocol"] = "robobase1.0",
                ["command"] = "recordKey"
            };
            string jsonString = jObj.ToString(Formatting.Indented);
            return SendCmdAsync(jsonString);
        }

        private Task SendCmdRecordSuspendSignalAsync(bool data)
        {
            var jObj = new JObject
            {
                ["protocol"] = "robobase1.0",
                ["command"] = "recordSuspend",
                ["enable"] = data
            };
            string jsonString = jObj.ToString(Formatting.Indented);
            return SendCmdAsync(jsonString);
        }

        /// <summary>
        /// Sends the flag value as it arrives on the port, so both true and false produce a
        /// recordStart datagram.
        /// </summary>
        private Task SendCmdRecordStartSignalAsync(bool data)
        {
            var jObj = new JObject
            {
                ["protocol"] = "robobase1.0",
                ["command"] = "recordStart",
                ["enable"] = data
            };
            string jsonString = jObj.ToString(Formatting.Indented);
            return SendCmdAsync(jsonString);
        }
    }
}
