using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Norvilin.Robobase.Component.Tests
{
    public class BusinessTests
    {
        private const string Ns = "Norvilin.Robobase.Component.";
        private const string Loader = Ns + "Tools.Channel.ChannelJsonLoader";
        private const string Recorder = Ns + "Tools.Channel.ChannelJsonRecorder";
        private const string Diagnostics = Ns + "Driver.DataType.Diagnostics";
        private const string Airport = Ns + "Business.AirPortPrj.";

        private static string Io(GraphHarness harness, string id, string type, string file) =>
            $$"""{ "id": "{{id}}", "type": "{{type}}", "properties": { "Directory": {{JsonConvert.SerializeObject(harness.Folder)}}, "FileName": "{{file}}" } }""";

        [Fact]
        public async Task AirportCommandsFromTheClientReachTheRobotAndAreAnswered()
        {
            using var harness = new GraphHarness();
            harness.WriteLines("healthy.jsonl", new { Success = true });
            harness.WriteLines("targets.jsonl", (object)new[] { new { X = 1.0, Y = 2.0 }, new { X = 3.5, Y = -1.0 } });
            harness.WriteLines("pause.jsonl", true);
            harness.WriteLines("forward.jsonl", 2.5);
            var graph = $$"""
                { "components": [
                    { "id": "server", "type": "{{Airport}}Server.PrjAirportInterface", "properties": { "request.port": 47601, "response.port": 47602 } },
                    {{Io(harness, "rtkDiag", Loader + "<" + Diagnostics + ">", "healthy.jsonl")}},
                    {{Io(harness, "chassisDiag", Loader + "<" + Diagnostics + ">", "healthy.jsonl")}},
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
            await harness.RunAsync(graph, () => harness.ReadLines("responses.jsonl").Length == 3);

            var responses = harness.ReadLines("responses.jsonl");
            Assert.Equal(new[] { "forward", "pause", "setTargets" }, responses.Select(r => (string)r["Item1"]).OrderBy(c => c));
            Assert.All(responses, r => Assert.True((bool)r["Item2"]));
            var targets = harness.ReadLines("targetsOut.jsonl").Single();
            Assert.Equal(new[] { 1.0, 3.5 }, targets.Select(t => (double)t["X"]));
            Assert.Equal(new[] { 2.0, -1.0 }, targets.Select(t => (double)t["Y"]));
            Assert.True((bool)harness.ReadLines("pauseOut.jsonl").Single());
            Assert.Equal(2.5, (double)harness.ReadLines("forwardOut.jsonl").Single());
        }

        [Fact]
        public async Task AirportInterfaceIgnoresMalformedCommandsAndRefusesMotionWhileTheChassisFails()
        {
            using var harness = new GraphHarness();
            harness.WriteLines("healthy.jsonl", new { Success = true });
            harness.WriteLines("fault.jsonl", new { Success = false, ErrorInfos = new[] { new { Code = 301, Message = "emergency pressed" } } });
            harness.WriteLines("requests.jsonl", "not json",
                """{"protocol":"robobase1.0","command":"setTargets","targets":[{"X":1,"Y":1}]}""");
            var graph = $$"""
                { "components": [
                    { "id": "server", "type": "{{Airport}}Server.PrjAirportInterface", "properties": { "request.port": 47603, "response.port": 47604 } },
                    {{Io(harness, "rtkDiag", Loader + "<" + Diagnostics + ">", "healthy.jsonl")}},
                    {{Io(harness, "chassisDiag", Loader + "<" + Diagnostics + ">", "fault.jsonl")}},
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
            await harness.RunAsync(graph, () => harness.ReadLines("replies.jsonl").Length > 0);
            await Task.Delay(300);

            // The malformed request gets no reply; the refused one names the fault and moves nothing.
            var reply = JObject.Parse((string)harness.ReadLines("replies.jsonl").Single());
            Assert.Equal("setTargets", (string)reply["command"]);
            Assert.False((bool)reply["result"]);
            Assert.Contains("emergency pressed", (string)reply["message"]);
            Assert.Empty(harness.ReadLines("targetsOut.jsonl"));
        }

        [Fact]
        public async Task AirportReportsReachTheirClientsRebuilt()
        {
            using var harness = new GraphHarness();
            harness.WriteLines("gpgga.jsonl", new { Latitude = 39.84, Longitude = 116.32, FixQuality = 4, NumberOfSatellites = 21 });
            harness.WriteLines("healthy.jsonl", new { Success = true });
            harness.WriteLines("fault.jsonl", new { Success = false, ErrorInfos = new[] { new { Code = 301, Message = "emergency pressed" } } });
            // Long enough to be split into several packages.
            var route = Enumerable.Range(0, 60).Select(i => new { Position = new { X = i * 0.5, Y = i * 0.25 }, Direction = 0.1 * i }).ToArray();
            harness.WriteLines("path.jsonl", new { Path = route });
            var path = Ns + "Algorithm.PathRecordAndLoad.DataType.RecordPath";
            var gpgga = Ns + "Driver.Rtk.DataType.Gpgga";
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
                    {{Io(harness, "rtkOut", Recorder + "<" + Diagnostics + ">", "rtkOut.jsonl")}},
                    {{Io(harness, "chassisOut", Recorder + "<" + Diagnostics + ">", "chassisOut.jsonl")}},
                    {{Io(harness, "pathOut", Recorder + "<" + path + ">", "pathOut.jsonl")}},
                    {{Io(harness, "gpgga", Loader + "<" + gpgga + ">", "gpgga.jsonl")}},
                    {{Io(harness, "rtkDiag", Loader + "<" + Diagnostics + ">", "healthy.jsonl")}},
                    {{Io(harness, "chassisDiag", Loader + "<" + Diagnostics + ">", "fault.jsonl")}},
                    {{Io(harness, "path", Loader + "<" + path + ">", "path.jsonl")}} ],
                  "connections": [
                    [ "gpgga.Output", "toJson.Input" ], [ "toJson.Output", "infoReporter.InputJsonGpgga" ],
                    [ "infoClient.OutputReportGpgga", "gpggaOut.Input" ],
                    [ "rtkDiag.Output", "diagReporter.InputRtkDiagnostic" ], [ "chassisDiag.Output", "diagReporter.InputChassisDiagnostic" ],
                    [ "diagClient.OutputRtkDiag", "rtkOut.Input" ], [ "diagClient.OutputChassisDiag", "chassisOut.Input" ],
                    [ "path.Output", "longReporter.InputRecordPath" ], [ "longClient.OutputRecordPath", "pathOut.Input" ] ] }
                """;
            string[] outputs = { "gpggaOut.jsonl", "rtkOut.jsonl", "chassisOut.jsonl", "pathOut.jsonl" };
            await harness.RunAsync(graph, () => outputs.All(f => harness.ReadLines(f).Length > 0));

            var fix = harness.ReadLines("gpggaOut.jsonl").Single();
            Assert.Equal(116.32, (double)fix["Longitude"]);
            Assert.Equal(21, (int)fix["NumberOfSatellites"]);
            Assert.True((bool)harness.ReadLines("rtkOut.jsonl").Single()["Success"]);
            var fault = harness.ReadLines("chassisOut.jsonl").Single();
            Assert.False((bool)fault["Success"]);
            Assert.Equal("emergency pressed", (string)fault["ErrorInfos"][0]["Message"]);
            var poses = harness.ReadLines("pathOut.jsonl").Single()["Path"];
            Assert.Equal(60, poses.Count());
            Assert.Equal(29.5, (double)poses[59]["Position"]["X"]);
            Assert.Equal(5.9, (double)poses[59]["Direction"], 9);
        }
    }
}
