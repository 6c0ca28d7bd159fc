/*
 * Integration tests that load component graphs from JSON and check the business components end to
 * end: airport command and report links over loopback UDP, the airport path manager, handcart
 * route recording, loading and tracking, the remote-control sender and receiver pairs, and the
 * Dorberio relay logic. The first four tests describe the graph as a JSON string in which file
 * loaders, filled beforehand with WriteLines, feed the inputs and file recorders write the
 * outputs. RunAsync runs each such graph until a condition on those recorded files holds, and the
 * assertions then read the files back with ReadLines. The other tests write a small graph file,
 * load it with Graph.Load, take components from graph.Components, write their input ports directly
 * and read outputs tapped with Listen through NextAsync. Each of these starts graph.RunAsync and
 * cancels and awaits it in a finally block. Every test uses its own UDP port numbers.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Norvilin.Robobase.Component.Algorithm.LidarDetection.DataType;
using Norvilin.Robobase.Component.Algorithm.PathRecordAndLoad.DataType;
using Norvilin.Robobase.Component.Business.AirPortPrj;
using Norvilin.Robobase.Component.Business.Dorberio;
using Norvilin.Robobase.Component.Business.HandCart;
using Norvilin.Robobase.Component.Business.WellanixRemoteCtrl;
using Norvilin.Robobase.Component.Communication.Udp.DataType;
using Norvilin.Robobase.Component.Driver.DataType;
using Norvilin.Robobase.Component.Driver.SerialRelay.DataType;
using Norvilin.Robobase.Geometry;
using Norvilin.Robobase.Host;
using Xunit;
using static Norvilin.Robobase.Component.Tests.GraphHarness;

namespace Norvilin.Robobase.Component.Tests
{
    public class BusinessTests
    {
        /// <summary>
        /// Namespace prefix for the fully qualified type names that the graph JSON uses in its
        /// "type" fields.
        /// </summary>
        private const string Ns = "Norvilin.Robobase.Component.";
        /// <summary>
        /// Generic type name, closed in the JSON as Loader + "&lt;T&gt;"; it is used as a source
        /// whose file the test fills with WriteLines before the run.
        /// </summary>
        private const string Loader = Ns + "Tools.Channel.ChannelJsonLoader";
        /// <summary>
        /// Generic type name, closed as Recorder + "&lt;T&gt;"; it is used as a sink whose file the
        /// assertions read back with ReadLines.
        /// </summary>
        private const string Recorder = Ns + "Tools.Channel.ChannelJsonRecorder";
        private const string DiagnosticsType = Ns + "Driver.DataType.Diagnostics";
        private const string Airport = Ns + "Business.AirPortPrj.";

        /// <summary>
        /// Builds one component entry for a loader or recorder. Through $$ the double braces
        /// interpolate and single braces stay literal JSON. Only harness.Folder goes through
        /// SerializeObject, which quotes it and escapes backslashes in the path. The id, type and
        /// file are inserted raw, so they must not contain quotes.
        /// </summary>
        private static string Io(GraphHarness harness, string id, string type, string file) =>
            $$"""{ "id": "{{id}}", "type": "{{type}}", "properties": { "Directory": {{JsonConvert.SerializeObject(harness.Folder)}}, "FileName": "{{file}}" } }""";

        [Fact]
        public async Task AirportCommandsFromTheClientReachTheRobotAndAreAnswered()
        {
            // The client sends commands over UDP to the server's request port, the server answers
            // on the response port where the client listens, and the server's command outputs are
            // recorded.
            using var harness = new GraphHarness();
            // Healthy RTK and chassis diagnostics; the malformed-command test shows that a failing
            // chassis makes the server refuse setTargets.
            harness.WriteLines("healthy.jsonl", new { Success = true });
            // The cast to object makes the array one value, written as one line holding a
            // Vector2[]. Without it the array would bind to the params list of WriteLines, which
            // the malformed-command test uses to write two lines.
            harness.WriteLines("targets.jsonl", (object)new[] { new { X = 1.0, Y = 2.0 }, new { X = 3.5, Y = -1.0 } });
            harness.WriteLines("pause.jsonl", true);
            harness.WriteLines("forward.jsonl", 2.5);
            var graph = $$"""
                { "components": [
                    { "id": "server", "type": "{{Airport}}Server.PrjAirportInterface", "properties": { "request.port": 47601, "response.port": 47602 } },
                    {{Io(harness, "rtkDiag", Loader + "<" + DiagnosticsType + ">", "healthy.jsonl")}},
                    {{Io(harness, "chassisDiag", Loader + "<" + DiagnosticsType + ">", "healthy.jsonl")}},
                    {{Io(harness, "targetsOut", Recorder + "<System.Numerics.Vector2[]>", "targetsOut.jsonl")}},
                    {{Io(harness, "pauseOut", Recorder + "<bool>", "pauseOut.jsonl")}},
                    {{Io(harness, "forwardOut", Recorder + "<double>", "forwardOut.jsonl")}},
                    {{Io(harness, "responses", Recorder + "<System.ValueTuple<string,bool>>", "responses.jsonl")}},
                    { "id": "client", "type": "{{Airport}}Client.PrjCommandClient",
                      "properties": { "remote.port": 47601, "remote.ip": "127.0.0.1", "response.port": 47602 } },
                    {{Io(harness, "targets", Loader + "<System.Numerics.Vector2[]>", "targets.jsonl")}},
                    {{Io(harness, "pause", Loader + "<bool>", "pause.jsonl")}},
                    {{Io(harness, "forward", Loader + "<double>", "forward.jsonl")}} ],
                  "connections": [
                    [ "rtkDiag.Output", "server.InputRtkDiag" ], [ "chassisDiag.Output", "server.InputChassisDiag" ],
                    [ "server.OutputSetTargets", "targetsOut.Input" ], [ "server.OutputPause", "pauseOut.Input" ],
                    [ "server.OutputForward", "forwardOut.Input" ], [ "client.OutputResponse", "responses.Input" ],
                    [ "targets.Output", "client.InputSetTargets" ], [ "pause.Output", "client.InputPause" ],
                    [ "forward.Output", "client.InputForward" ] ] }
                """;
            // Three responses are expected, one for each loaded command: targets, pause and
            // forward.
            await harness.RunAsync(graph, () => harness.ReadLines("responses.jsonl").Length == 3);

            var responses = harness.ReadLines("responses.jsonl");
            // The three loaders feed the client independently, so the responses are sorted before
            // comparing and their arrival order is not asserted.
            Assert.Equal(new[] { "forward", "pause", "setTargets" }, responses.Select(r => (string)r["Item1"]).OrderBy(c => c));
            // Item2 of each (string, bool) response is the success flag, and it must be true for
            // all three.
            Assert.All(responses, r => Assert.True((bool)r["Item2"]));
            // Single: the two targets arrive as one recorded array and not as two separate lines.
            var targets = harness.ReadLines("targetsOut.jsonl").Single();
            Assert.Equal(new[] { 1.0, 3.5 }, targets.Select(t => (double)t["X"]));
            Assert.Equal(new[] { 2.0, -1.0 }, targets.Select(t => (double)t["Y"]));
            // The pause line, written as true, must reach pauseOut unchanged; the forward value
            // 2.5 is checked the same way on the next line.
            Assert.True((bool)harness.ReadLines("pauseOut.jsonl").Single());
            Assert.Equal(2.5, (double)harness.ReadLines("forwardOut.jsonl").Single());
        }

        [Fact]
        public async Task AirportClientSendsTheRtkReferenceSwitchAsGiven()
        {
            // Only the client is used here. A raw UdpReceiver listens on the client's remote port,
            // 47605, and records each command it gets as text.
            using var harness = new GraphHarness();
            harness.WriteLines("refer.jsonl", false);
            var graph = $$"""
                { "components": [
                    { "id": "client", "type": "{{Airport}}Client.PrjCommandClient",
                      "properties": { "remote.port": 47605, "remote.ip": "127.0.0.1", "response.port": 47606 } },
                    { "id": "robot", "type": "{{Ns}}Communication.Udp.UdpReceiver", "properties": { "listenPort": 47605, "outputType": "System.String" } },
                    {{Io(harness, "commands", Recorder + "<string>", "commands.jsonl")}},
                    {{Io(harness, "refer", Loader + "<bool>", "refer.jsonl")}} ],
                  "connections": [ [ "refer.Output", "client.InputSetRtkRefer" ], [ "robot.OutputString", "commands.Input" ] ] }
                """;
            // Waits for the first command to be recorded; Single below then also checks that only
            // one was sent.
            await harness.RunAsync(graph, () => harness.ReadLines("commands.jsonl").Length > 0);

            // The recorder stores the UDP payload as a JSON string line, so the string is parsed
            // again to reach its fields.
            var command = JObject.Parse((string)harness.ReadLines("commands.jsonl").Single());
            Assert.Equal("setRtkRefer", (string)command["command"]);
            // The loaded false must appear as the "enable" field of a setRtkRefer command.
            Assert.False((bool)command["enable"]);
        }

        [Fact]
        public async Task AirportInterfaceIgnoresMalformedCommandsAndRefusesMotionWhileTheChassisFails()
        {
            // The client is replaced here by a raw UdpSender and a raw UdpReceiver, so the test
            // can send text that is not JSON and read the server's reply text.
            using var harness = new GraphHarness();
            harness.WriteLines("healthy.jsonl", new { Success = true });
            // The chassis reports failure with code 301, and its message is expected to appear in
            // the refusal.
            harness.WriteLines("fault.jsonl", new { Success = false, ErrorInfos = new[] { new { Code = 301, Message = "emergency pressed" } } });
            // Two request lines: one that is not JSON, then a well-formed setTargets with one
            // target at (1, 1).
            harness.WriteLines("requests.jsonl", "not json",
                """{"protocol":"robobase1.0","command":"setTargets","targets":[{"X":1,"Y":1}]}""");
            var graph = $$"""
                { "components": [
                    { "id": "server", "type": "{{Airport}}Server.PrjAirportInterface", "properties": { "request.port": 47603, "response.port": 47604 } },
                    {{Io(harness, "rtkDiag", Loader + "<" + DiagnosticsType + ">", "healthy.jsonl")}},
                    {{Io(harness, "chassisDiag", Loader + "<" + DiagnosticsType + ">", "fault.jsonl")}},
                    {{Io(harness, "targetsOut", Recorder + "<System.Numerics.Vector2[]>", "targetsOut.jsonl")}},
                    {{Io(harness, "replies", Recorder + "<string>", "replies.jsonl")}},
                    { "id": "receiver", "type": "{{Ns}}Communication.Udp.UdpReceiver", "properties": { "listenPort": 47604, "outputType": "System.String" } },
                    { "id": "sender", "type": "{{Ns}}Communication.Udp.UdpSender", "properties": { "remoteAddress": "127.0.0.1", "remotePort": 47603 } },
                    {{Io(harness, "requests", Loader + "<string>", "requests.jsonl")}} ],
                  "connections": [
                    [ "rtkDiag.Output", "server.InputRtkDiag" ], [ "chassisDiag.Output", "server.InputChassisDiag" ],
                    [ "server.OutputSetTargets", "targetsOut.Input" ], [ "receiver.OutputString", "replies.Input" ],
                    [ "requests.Output", "sender.StringInputPort" ] ] }
                """;
            // The first reply is the refusal; the extra 300 ms gives a reply to the malformed line
            // time to be recorded, if one were sent, before Single asserts there is exactly one.
            await harness.RunAsync(graph, () => harness.ReadLines("replies.jsonl").Length > 0);
            await Task.Delay(300);

            // The malformed request gets no reply; the refused one names the fault and moves nothing.
            var reply = JObject.Parse((string)harness.ReadLines("replies.jsonl").Single());
            Assert.Equal("setTargets", (string)reply["command"]);
            // result false together with the fault message shows that the command was refused
            // because of the chassis diagnostics.
            Assert.False((bool)reply["result"]);
            Assert.Contains("emergency pressed", (string)reply["message"]);
            // A refused setTargets must not reach OutputSetTargets.
            Assert.Empty(harness.ReadLines("targetsOut.jsonl"));
        }

        [Fact]
        public async Task AirportReportsReachTheirClientsRebuilt()
        {
            // Three reporter and client pairs on ports 47611 to 47613, each checked for data
            // rebuilt on the receiving side.
            using var harness = new GraphHarness();
            // A GPGGA fix with distinct values, so that the longitude and satellite count can be
            // checked after the round trip.
            harness.WriteLines("gpgga.jsonl", new { Latitude = 39.84, Longitude = 116.32, FixQuality = 4, NumberOfSatellites = 21 });
            harness.WriteLines("healthy.jsonl", new { Success = true });
            // A failing chassis diagnostic with code 301, so that ErrorInfos must also survive the
            // trip.
            harness.WriteLines("fault.jsonl", new { Success = false, ErrorInfos = new[] { new { Code = 301, Message = "emergency pressed" } } });
            // Long enough to be split into several packages.
            var route = Enumerable.Range(0, 60).Select(i => new { Position = new { X = i * 0.5, Y = i * 0.25 }, Direction = 0.1 * i }).ToArray();
            harness.WriteLines("path.jsonl", new { Path = route });
            var path = Ns + "Algorithm.PathRecordAndLoad.DataType.RecordPath";
            var gpgga = Ns + "Driver.Rtk.DataType.Gpgga";
            // The GPGGA goes through a JsonTransformer first because the info reporter takes it on
            // a JSON input. The long-data client waits up to 2000 ms, per listen.timeout.
            var graph = $$"""
                { "components": [
                    { "id": "infoReporter", "type": "{{Airport}}Server.PrjInfoReporter", "properties": { "report.ip": "127.0.0.1", "report.port": 47611 } },
                    { "id": "infoClient", "type": "{{Airport}}Client.PrjInfoClient", "properties": { "listen.port": 47611 } },
                    { "id": "diagReporter", "type": "{{Airport}}Server.PrjDriverDiagReporter", "properties": { "report.ip": "127.0.0.1", "report.port": 47612 } },
                    { "id": "diagClient", "type": "{{Airport}}Client.PrjDriverDiagClient", "properties": { "listen.port": 47612 } },
                    { "id": "longReporter", "type": "{{Airport}}Server.PrjLongDataReporter", "properties": { "report.ip": "127.0.0.1", "report.port": 47613 } },
                    { "id": "longClient", "type": "{{Airport}}Client.PrjLongDataClient", "properties": { "listen.port": 47613, "listen.timeout": 2000 } },
                    { "id": "toJson", "type": "{{Ns}}Communication.Json.JsonTransformer<{{gpgga}}>" },
                    {{Io(harness, "gpggaOut", Recorder + "<" + gpgga + ">", "gpggaOut.jsonl")}},
                    {{Io(harness, "rtkOut", Recorder + "<" + DiagnosticsType + ">", "rtkOut.jsonl")}},
                    {{Io(harness, "chassisOut", Recorder + "<" + DiagnosticsType + ">", "chassisOut.jsonl")}},
                    {{Io(harness, "pathOut", Recorder + "<" + path + ">", "pathOut.jsonl")}},
                    {{Io(harness, "gpgga", Loader + "<" + gpgga + ">", "gpgga.jsonl")}},
                    {{Io(harness, "rtkDiag", Loader + "<" + DiagnosticsType + ">", "healthy.jsonl")}},
                    {{Io(harness, "chassisDiag", Loader + "<" + DiagnosticsType + ">", "fault.jsonl")}},
                    {{Io(harness, "path", Loader + "<" + path + ">", "path.jsonl")}} ],
                  "connections": [
                    [ "gpgga.Output", "toJson.Input" ], [ "toJson.Output", "infoReporter.InputJsonGpgga" ],
                    [ "infoClient.OutputReportGpgga", "gpggaOut.Input" ],
                    [ "rtkDiag.Output", "diagReporter.InputRtkDiagnostic" ], [ "chassisDiag.Output", "diagReporter.InputChassisDiagnostic" ],
                    [ "diagClient.OutputRtkDiag", "rtkOut.Input" ], [ "diagClient.OutputChassisDiag", "chassisOut.Input" ],
                    [ "path.Output", "longReporter.InputRecordPath" ], [ "longClient.OutputRecordPath", "pathOut.Input" ] ] }
                """;
            string[] outputs = { "gpggaOut.jsonl", "rtkOut.jsonl", "chassisOut.jsonl", "pathOut.jsonl" };
            // Runs until each of the four clients has produced at least one output.
            await harness.RunAsync(graph, () => outputs.All(f => harness.ReadLines(f).Length > 0));

            var fix = harness.ReadLines("gpggaOut.jsonl").Single();
            Assert.Equal(116.32, (double)fix["Longitude"]);
            Assert.Equal(21, (int)fix["NumberOfSatellites"]);
            Assert.True((bool)harness.ReadLines("rtkOut.jsonl").Single()["Success"]);
            var fault = harness.ReadLines("chassisOut.jsonl").Single();
            Assert.False((bool)fault["Success"]);
            Assert.Equal("emergency pressed", (string)fault["ErrorInfos"][0]["Message"]);
            // All 60 poses must come back as one path, in order, however many packages they were
            // split into.
            var poses = harness.ReadLines("pathOut.jsonl").Single()["Path"];
            Assert.Equal(60, poses.Count());
            Assert.Equal(29.5, (double)poses[59]["Position"]["X"]);
            // 0.1 * 59 is not exactly 5.9 in floating point, so the comparison uses 9 decimal
            // places.
            Assert.Equal(5.9, (double)poses[59]["Direction"], 9);
        }

        /// <summary>
        /// Anonymous shape matching the JSON of a Pose2D (Position with X and Y, plus Direction),
        /// so a loader can read it as a Pose2D.
        /// </summary>
        private static object Pose(double x, double y, double direction) => new { Position = new { X = x, Y = y }, Direction = direction };

        [Fact]
        public async Task AirportPathManagerHandsOutTheInterpolatedTargetsSegmentBySegment()
        {
            using var harness = new GraphHarness();
            // Targets (0,0), (1,0) and (1,1), with the last one facing π/2: two 1 m segments that
            // meet at the corner (1,0).
            harness.WriteLines("targets.jsonl", (object)new[] { Pose(0, 0, 0), Pose(1, 0, 0), Pose(1, 1, Math.PI / 2) });
            var poses = "Norvilin.Robobase.Geometry.Pose2D[]";
            // A TimerTrigger sends a continue signal every 200 ms. The manager's next-target index
            // goes through a TrackStatusReporter, whose messages are recorded.
            var graph = $$"""
                { "components": [
                    { "id": "manager", "type": "{{Airport}}AirportPrjPathManager" },
                    { "id": "status", "type": "{{Airport}}PathManager.TrackStatusReporter" },
                    {{Io(harness, "paths", Recorder + "<" + poses + ">", "paths.jsonl")}},
                    {{Io(harness, "messages", Recorder + "<" + Airport + "DataType.TrackingMessage>", "messages.jsonl")}},
                    {{Io(harness, "signals", Recorder + "<bool>", "signals.jsonl")}},
                    {{Io(harness, "targets", Loader + "<" + poses + ">", "targets.jsonl")}},
                    { "id": "continue", "type": "{{Ns}}Tools.TimeComponent.TimerTrigger", "properties": { "IntervalMs": 200 } } ],
                  "connections": [
                    [ "targets.Output", "manager.InputTargetPoses" ], [ "continue.OutputTrigger", "manager.InputContinueSignal" ],
                    [ "manager.OutputLocalPath", "paths.Input" ], [ "manager.OutputTrackSignal", "signals.Input" ],
                    [ "manager.OutputNextIndex", "status.InputNextIndex" ], [ "status.OutputTrackMessage", "messages.Input" ] ] }
                """;
            // Waits for two status messages and then 500 ms more, so that any extra path would be
            // recorded before the count of two is asserted.
            await harness.RunAsync(graph, () => harness.ReadLines("messages.jsonl").Length == 2);
            await Task.Delay(500);

            // 0.05 m spacing (path.intervalDistance): 21 poses per 1 m segment, sharing the corner; an open path stops at its end.
            var paths = harness.ReadLines("paths.jsonl");
            Assert.Equal(2, paths.Length);
            Assert.All(paths, p => Assert.Equal(21, p.Count()));
            // Pose 10 of the first segment is 10 × 0.05 = 0.5 m along the X axis.
            Assert.Equal(0.5, (double)paths[0][10]["Position"]["X"], 5);
            // The second segment starts at the shared corner (1,0) and its pose 20 ends at Y =
            // 1.0.
            Assert.Equal(1.0, (double)paths[1][0]["Position"]["X"], 5);
            Assert.Equal(1.0, (double)paths[1][20]["Position"]["Y"], 5);
            // One status message for each segment, with the next index moving from 1 to 2.
            Assert.Equal(new[] { 1, 2 }, harness.ReadLines("messages.jsonl").Select(m => (int)m["NextPointIndex"]));
            Assert.All(harness.ReadLines("signals.jsonl"), s => Assert.True((bool)s));
        }

        [Fact]
        public async Task AirportPathManagerAvoidsSidewaysReturnsToOriginAndFinishResets()
        {
            // A one-component graph, so the test can write the manager's inputs directly and tap
            // its outputs.
            using var harness = new GraphHarness();
            var file = harness.PathOf("manager.graph.json");
            File.WriteAllText(file, JsonConvert.SerializeObject(new
            {
                components = new[] { new { id = "manager", type = Airport + "AirportPrjPathManager" } }
            }));
            var graph = Graph.Load(file);
            var manager = (AirportPrjPathManager)graph.Components["manager"];
            // Listen taps the outputs before the graph starts, so no path or signal sent after the
            // start is missed.
            var paths = Listen(manager.OutputLocalPath);
            var signals = Listen(manager.OutputTrackSignal);
            using var stop = new CancellationTokenSource();
            var run = graph.RunAsync(stop.Token);
            try
            {
                // Targets from (0,0) to (4,0), with the robot midway at (2,0) and facing along +X.
                await manager.InputTargetPoses.WriteAsync(StampFactory.Make(new[] { new Pose2D(0, 0, 0), new Pose2D(4, 0, 0) }));
                await manager.InputCurPose.WriteAsync(StampFactory.Make(new Pose2D(2, 0, 0)));
                // Gives the targets and pose time to be taken in before the avoid request that
                // depends on them.
                await Task.Delay(200);
                // A quarter circle to the left (path.avoidRadius 1 m), then 0.5 m straight on.
                await manager.InputAvoidDistance.WriteAsync(StampFactory.Make(0.5));
                var avoid = await NextAsync(paths);
                // 32 poses on the arc plus 10 straight ones, since 0.5 m at 0.05 m spacing is 10
                // poses.
                Assert.Equal(32 + 10, avoid.Length);
                Assert.True(avoid[0].DistanceTo(new Pose2D(2, 0)) < 1e-6);
                // Turning left from (2,0) at radius 1 about the centre (2,1) ends at (3,1) facing
                // +Y, and 0.5 m straight on reaches (3,1.5).
                Assert.True(avoid[^1].DistanceTo(new Pose2D(3, 1.5)) < 1e-4);
                AssertDrivesForward(avoid);

                // The robot is placed at the end of the avoidance path, facing π/2, before
                // returning.
                await manager.InputCurPose.WriteAsync(StampFactory.Make(new Pose2D(3, 1.5, Math.PI / 2)));
                await Task.Delay(200);
                await manager.InputBackToOriginTrigger.WriteAsync(StampFactory.Make(new Trigger()));
                // The return path runs from the current pose back to the first target, (0,0), and
                // must also be driven forwards.
                var back = await NextAsync(paths);
                Assert.True(back[0].DistanceTo(new Pose2D(3, 1.5)) < 1e-4);
                Assert.True(back[^1].DistanceTo(new Pose2D(0, 0)) < 1e-6);
                AssertDrivesForward(back);
                // The two track signals read so far must both be true.
                Assert.True(await NextAsync(signals) && await NextAsync(signals));

                // Finish drops the targets and the origin: later continue and back requests give nothing.
                await manager.InputTargetPoses.WriteAsync(StampFactory.Make(new[] { new Pose2D(0, 0, 0), new Pose2D(4, 0, 0) }));
                await Task.Delay(200);
                await manager.InputFinishTrigger.WriteAsync(StampFactory.Make(new Trigger()));
                // Finish sends a false track signal.
                Assert.False(await NextAsync(signals));
                await manager.InputContinueSignal.WriteAsync(StampFactory.Make(new Trigger()));
                await manager.InputBackToOriginTrigger.WriteAsync(StampFactory.Make(new Trigger()));
                await Task.Delay(300);
                // No path may be sent after finish, even though a continue and a back-to-origin
                // request were written.
                Assert.False(paths.TryRead(out _));
            }
            finally
            {
                // Cancelling and awaiting the run stops the graph even when an assertion above has
                // thrown.
                stop.Cancel();
                await run;
            }
        }

        [Fact]
        public async Task HandcartRouteIsRecordedLoadedAndTrackedToArrival()
        {
            using var harness = new GraphHarness();
            var file = harness.PathOf("handcart.graph.json");
            // The loader's output feeds the tracker's path input; the recorder stands alone.
            File.WriteAllText(file, JsonConvert.SerializeObject(new
            {
                components = new[]
                {
                    new { id = "record", type = Ns + "Business.HandCart.HandCartPathRecord" },
                    new { id = "load", type = Ns + "Business.HandCart.HandCartPathLoader" },
                    new { id = "track", type = Ns + "Business.HandCart.HandcartTrackManager" }
                },
                connections = new[] { new[] { "load.OutputTrackPath", "track.InputTrackPath" } }
            }));
            var graph = Graph.Load(file);
            var record = (HandCartPathRecord)graph.Components["record"];
            var load = (HandCartPathLoader)graph.Components["load"];
            var track = (HandcartTrackManager)graph.Components["track"];
            var reports = Listen(record.OutputRecordReport);
            var recorded = Listen(record.OutputRecordPose);
            var location = Listen(record.OutputRecordPathLocation);
            var loaded = Listen(load.OutputTrackPath);
            var globalPath = Listen(track.OutputGlobalPath);
            var signals = Listen(track.OutputTrackSignal);
            var messages = Listen(track.OutputTrackMessage);
            // A four-pose route that ends with a turn to π/4, so directions are checked as well as
            // positions.
            Pose2D[] route = { new Pose2D(0, 0, 0), new Pose2D(0.5, 0, 0), new Pose2D(1, 0, 0), new Pose2D(1.5, 0.5, Math.PI / 4) };
            using var stop = new CancellationTokenSource();
            var run = graph.RunAsync(stop.Token);
            try
            {
                // Naming the route starts recording; the test waits for the report before sending
                // poses.
                await record.InputRecordPathName.WriteAsync(StampFactory.Make("cart.json"));
                await NextAsync(reports);
                // Each pose is awaited on the record echo before the next is sent, so all four are
                // stored in order.
                foreach (var pose in route)
                {
                    await record.InputCurPose.WriteAsync(StampFactory.Make(pose));
                    await NextAsync(recorded);
                }
                await record.InputRecordStopTrigger.WriteAsync(StampFactory.Make(new Trigger()));
                // Stopping saves the route and reports its file location, which must exist on
                // disk.
                Assert.True(File.Exists(await NextAsync(location)));

                await load.InputPathName.WriteAsync(StampFactory.Make("cart.json"));
                // Loading by name yields a TrackPath carrying that name.
                Assert.Equal("cart.json", (await NextAsync(loaded)).Name);
                // An unknown name is dropped; the known one starts tracking its route.
                await track.InputPathName.WriteAsync(StampFactory.Make("other.json"));
                await track.InputPathName.WriteAsync(StampFactory.Make("cart.json"));
                var path = await NextAsync(globalPath);
                // The tracked path must match the recorded route pose for pose, within 1e-3 m in
                // position and to 6 decimal places in direction.
                Assert.Equal(route.Length, path.Length);
                for (var i = 0; i < route.Length; i++)
                {
                    Assert.True(route[i].DistanceTo(path[i]) < 1e-3, $"pose {i}: {path[i]}");
                    Assert.Equal(route[i].Direction, path[i].Direction, 6);
                }
                // Starting to track sends a true signal and a message that names the path and has
                // IsTracking set.
                Assert.True(await NextAsync(signals));
                var message = await NextAsync(messages);
                Assert.Equal("cart.json", message.PathName);
                Assert.True(message.IsTracking);

                // A progress of 0.6 produces a message; it is read and discarded so the next read
                // is the arrival message.
                await track.InputProgress.WriteAsync(StampFactory.Make(0.6));
                await NextAsync(messages);
                await track.InputArrivalTrigger.WriteAsync(StampFactory.Make(new Trigger()));
                // Arrival ends tracking: the signal is false, the message has only IsArrival set,
                // and the last progress, 0.6, is kept.
                Assert.False(await NextAsync(signals));
                message = await NextAsync(messages);
                Assert.True(message.IsArrival);
                Assert.False(message.IsTracking || message.IsError);
                Assert.Equal(0.6, message.Progress);
            }
            finally
            {
                stop.Cancel();
                await run;
            }
        }

        [Fact]
        public async Task RemoteControlSendersReachTheirReceivers()
        {
            using var harness = new GraphHarness();
            var remote = Ns + "Business.WellanixRemoteCtrl.";
            // Each receiver and sender is configured with a single port property. A Dictionary is
            // used because the keys contain dots, which anonymous member names cannot.
            object Pair(string id, string type, string key, int port) =>
                new { id, type = remote + type, properties = new Dictionary<string, object> { [key] = port } };
            var file = harness.PathOf("remote.graph.json");
            File.WriteAllText(file, JsonConvert.SerializeObject(new
            {
                components = new[]
                {
                    Pair("infoIn", "RemoteRobotInfoReceiver", "remote.info.listen.port", 47621),
                    Pair("infoOut", "RemoteRobotInfoSender", "remote.info.send.port", 47621),
                    Pair("configIn", "RemoteRobotConfigReceiver", "remote.config.listen.port", 47622),
                    Pair("configOut", "RemoteRobotConfigSender", "remote.config.send.port", 47622),
                    Pair("largeIn", "RemoteLargeDataReceiver", "remote.large.listen.port", 47623),
                    Pair("largeOut", "RemoteLargeDataSender", "remote.large.send.port", 47623),
                    Pair("cmdIn", "RemoteTrackCmdReceiver", "remote.trackcmd.listen.port", 47624),
                    Pair("cmdOut", "RemoteTrackCmdSender", "remote.trackcmd.send.port", 47624),
                    Pair("msgIn", "RemoteTrackMsgReceiver", "remote.trackmsg.listen.port", 47625),
                    Pair("msgOut", "RemoteTrackMsgSender", "remote.trackmsg.send.port", 47625)
                }
            }));
            var graph = Graph.Load(file);
            // Casting through object lets one helper return any component type.
            T Get<T>(string id) => (T)(object)graph.Components[id];
            var infoIn = Get<RemoteRobotInfoReceiver>("infoIn");
            var infoOut = Get<RemoteRobotInfoSender>("infoOut");
            var configOut = Get<RemoteRobotConfigSender>("configOut");
            var largeOut = Get<RemoteLargeDataSender>("largeOut");
            var cmdOut = Get<RemoteTrackCmdSender>("cmdOut");
            var msgOut = Get<RemoteTrackMsgSender>("msgOut");
            var rtkDiagnostic = Listen(infoIn.OutputRtkDiagnostic);
            var pose = Listen(infoIn.OutputCurrentPose);
            var boundary = Listen(Get<RemoteRobotConfigReceiver>("configIn").OutputMpcBoundaryLeft);
            var lidar = Listen(Get<RemoteLargeDataReceiver>("largeIn").OutputFrontLidar);
            var trackName = Listen(Get<RemoteTrackCmdReceiver>("cmdIn").OutputTrackPathName);
            var trackPath = Listen(Get<RemoteTrackMsgReceiver>("msgIn").OutputTrackPath);
            var trackMessage = Listen(Get<RemoteTrackMsgReceiver>("msgIn").OutputTrackingMessage);
            // A connected station at the loopback address; writing it to each sender's connect
            // input makes that sender send to this machine.
            var station = StampFactory.Make(new UdpDeviceStatus
            {
                UdpDeviceInfo = new UdpDeviceInfo { IpAddress = System.Net.IPAddress.Loopback }, IsOnline = true
            });
            // A 300-pose lidar scan and a 200-pose route, large payloads for the large-data and
            // track-message pairs.
            var scan = Enumerable.Range(0, 300).Select(i => new Pose2D(i * 0.01, -i * 0.02, i * 0.001)).ToArray();
            var route = Enumerable.Range(0, 200).Select(i => new Pose2D(i * 0.1, 0, 0)).ToArray();
            using var stop = new CancellationTokenSource();
            var run = graph.RunAsync(stop.Token);
            try
            {
                // Diagnostics sent before the station connects are buffered and replayed on connection.
                await infoOut.InputRtkDiagnostic.WriteAsync(StampFactory.Make(new Diagnostics(false, DriverErrorCode.SerialConnectError, "no fix")));
                // All five senders are connected with the same station status.
                foreach (var sender in new[] { infoOut.InputConnectDevice, configOut.InputConnectDevice, largeOut.InputConnectDevice,
                             cmdOut.InputConnectDevice, msgOut.InputConnectDevice })
                    await sender.WriteAsync(station);
                // The buffered RTK diagnostic arrives with its "no fix" message once the info
                // sender connects.
                Assert.Equal("no fix", (await NextAsync(rtkDiagnostic)).ErrorInfos.Single().Message);
                // Gives the connections time to settle before the live values are sent.
                await Task.Delay(300);

                await infoOut.InputCurrentPose.WriteAsync(StampFactory.Make(new Pose2D(2, 3, 0.5)));
                await configOut.InputMpcBoundaryLeft.WriteAsync(StampFactory.Make(1.25));
                await largeOut.InputFrontLidar.WriteAsync(StampFactory.Make(scan));
                await cmdOut.InputTrackPathName.WriteAsync(StampFactory.Make("route.json"));
                // The track path keeps key indices 0 and 199, the first and last poses of the
                // route.
                await msgOut.InputTrackPath.WriteAsync(StampFactory.Make(new TrackPath("route.json", new PathKeyPoints(route, new[] { 0, 199 }))));
                // Reset with the route name and then a progress of 0.25; the receiving side must
                // report IsTracking and the same progress.
                var message = new HandcartTrackMessage();
                message.Reset("route.json");
                message.Progress = 0.25;
                await msgOut.InputTrackingMessage.WriteAsync(StampFactory.Make(message));

                Assert.Equal(new Pose2D(2, 3, 0.5), await NextAsync(pose));
                Assert.Equal(1.25, await NextAsync(boundary));
                // Each value must come back equal on its receiver, including the full 300-pose
                // scan and the 200-pose route.
                Assert.Equal(scan, await NextAsync(lidar));
                Assert.Equal("route.json", await NextAsync(trackName));
                var path = await NextAsync(trackPath);
                Assert.Equal("route.json", path.Name);
                Assert.Equal(route, path.PathKey.Path);
                Assert.Equal(new[] { 0, 199 }, path.PathKey.KeyIndex);
                var received = await NextAsync(trackMessage);
                Assert.True(received.IsTracking);
                Assert.Equal(0.25, received.Progress);
            }
            finally
            {
                stop.Cancel();
                await run;
            }
        }

        [Fact]
        public async Task DorberioSwitchesRelaysOnSteadyObstaclesAndRunsOnlyWithHealthyLidar()
        {
            using var harness = new GraphHarness();
            var file = harness.PathOf("dorberio.graph.json");
            File.WriteAllText(file, JsonConvert.SerializeObject(new
            {
                components = new[]
                {
                    new { id = "control", type = Ns + "Business.Dorberio.DorberioObstacleControl",
                          properties = new { FoundObstacleThreshold = 3, LostObstacleThreshold = 2 } }
                }
            }));
            var graph = Graph.Load(file);
            var control = (DorberioObstacleControl)graph.Components["control"];
            var queries = Listen(control.OutputRelayQuery);
            var relays = Listen(control.OutputRelayControl);
            // One obstacle of two points ahead of the robot, sent as the content of every frame
            // that has an obstacle.
            var seen = new[] { new Obstacle(new[] { new Pose2D(1, 0), new Pose2D(1.2, 0.2) }) };
            async Task FramesAsync(int count, Obstacle[] obstacles)
            {
                for (var i = 0; i < count; i++)
                    await control.InputFrontObstacles.WriteAsync(StampFactory.Make(obstacles));
            }
            using var stop = new CancellationTokenSource();
            var run = graph.RunAsync(stop.Token);
            try
            {
                // The lidar reports healthy first, since the control runs only with a healthy
                // lidar.
                await control.InputLidarDiagnostics.WriteAsync(StampFactory.Make(new Diagnostics(true)));
                await control.InputSerialConnect.WriteAsync(StampFactory.Make(true));
                // The relay board is polled only once the serial link is up.
                var query = await NextAsync(queries);
                // The poll reads 6 relay outputs from address 0, matching the six values of
                // RelayOutputStatus.
                Assert.Equal((0, 6), (query.StartAddress, query.Number));

                // The third frame in a row with an obstacle switches the front relay on, again each frame until it reports on.
                await FramesAsync(4, seen);
                // Frames 3 and 4 each send front relay on, because no status has yet reported it
                // on.
                Assert.Equal((FrontRelay, true), Of(await NextAsync(relays)));
                Assert.Equal((FrontRelay, true), Of(await NextAsync(relays)));
                // A status whose first of six outputs is on switches the running relay on.
                await control.InputRelayStatus.WriteAsync(StampFactory.Make(new RelayOutputStatus(true, false, false, false, false, false)));
                Assert.Equal((Running, true), Of(await NextAsync(relays)));
                // Two frames without obstacles reach the lost threshold of 2 and switch the front
                // relay off.
                await FramesAsync(2, Array.Empty<Obstacle>());
                Assert.Equal((FrontRelay, false), Of(await NextAsync(relays)));

                // A failing lidar with the alarm relay on stops the running relay.
                await control.InputLidarDiagnostics.WriteAsync(StampFactory.Make(new Diagnostics(false, DriverErrorCode.LidarConnectError, "lost")));
                // The control takes whichever input wakes it first: let the diagnostics land before the status.
                await Task.Delay(300);
                // This status has the third of six outputs on, which the comment above calls the
                // alarm relay.
                await control.InputRelayStatus.WriteAsync(StampFactory.Make(new RelayOutputStatus(false, false, true, false, false, false)));
                Assert.Equal((Running, false), Of(await NextAsync(relays)));
                // After the running relay is switched off, no further relay command may be queued.
                Assert.False(relays.TryRead(out _));
            }
            finally
            {
                stop.Cancel();
                await run;
            }
        }

        /// <summary>
        /// Relay addresses taken from the control itself, so the assertions follow its constants.
        /// </summary>
        private const ushort FrontRelay = DorberioObstacleControl.FrontRelayAddress;
        private const ushort Running = DorberioObstacleControl.RunningAddress;

        /// <summary>
        /// Reduces a relay command to (address, on) for tuple comparison.
        /// </summary>
        private static (ushort, bool) Of(RelayOutputControl control) => (control.Address, control.IsOn);

        /// <summary>Each pose faces the way the step reaching it goes, so the robot drives the path forwards.</summary>
        private static void AssertDrivesForward(Pose2D[] path)
        {
            // Steps shorter than 1e-3 m are skipped because their heading is undefined. Otherwise
            // the pose direction must be within 0.1 rad of the step's heading after normalising
            // the difference, so a step of (0, 0.05) needs a direction near π/2.
            for (var i = 0; i + 1 < path.Length; i++)
            {
                var step = path[i + 1].Position - path[i].Position;
                if (step.Length() < 1e-3) continue;
                var heading = Math.Atan2(step.Y, step.X);
                Assert.True(Math.Abs(MathExtend.NormalizeRadian(heading - path[i + 1].Direction)) < 0.1,
                    $"pose {i + 1} {path[i + 1]} faces away from the step that reaches it");
            }
        }
    }
}
