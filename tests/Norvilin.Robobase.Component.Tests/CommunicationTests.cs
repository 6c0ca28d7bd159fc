/*
 * Runs end-to-end checks of the communication components. Four tests write a component graph as
 * JSON, feed it from files the harness writes, and run it until a condition over recorder files
 * holds, then assert on the recorded lines. The other two drive the byte-stream builder, parser
 * and CRC validators directly. The graphs cover UDP lines, device finding and heartbeats, JSON
 * decoding and replies, serial transfer over a socat pseudo-terminal pair, and a CAN driver with
 * no device behind it. Loader components replay JSON lines from a file, and recorder components
 * write each input as one JSON line.
 */
using System.Diagnostics;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Norvilin.Robobase.Component.Communication.ByteStream;
using Norvilin.Robobase.Component.Communication.ByteStream.Tools;
using Xunit;

namespace Norvilin.Robobase.Component.Tests
{
    public class CommunicationTests
    {
        /// <summary>
        /// Graphs name component types by full name as strings, so every type in the JSON starts
        /// with this prefix.
        /// </summary>
        private const string Ns = "Norvilin.Robobase.Component.";
        /// <summary>
        /// Loader and Recorder are generic, and the graphs append "&lt;T&gt;" to these names to
        /// choose the element type, e.g. Recorder + "&lt;bool&gt;".
        /// </summary>
        private const string Loader = Ns + "Tools.Channel.ChannelJsonLoader";
        private const string Recorder = Ns + "Tools.Channel.ChannelJsonRecorder";

        /// <summary>
        /// Builds one loader or recorder entry bound to a file in the harness folder. The folder
        /// goes through JsonConvert so it lands as a quoted, escaped JSON string, while the file
        /// name is pasted in raw and must need no escaping. In a $$ raw string, doubled braces
        /// interpolate and single braces stay literal JSON.
        /// </summary>
        private static string Io(GraphHarness harness, string id, string type, string file) =>
            $$"""{ "id": "{{id}}", "type": "{{type}}", "properties": { "Directory": {{JsonConvert.SerializeObject(harness.Folder)}}, "FileName": "{{file}}" } }""";

        [Fact]
        public async Task UdpLinesAndHeartbeatsReachTheDeviceTheFinderSelects()
        {
            using var harness = new GraphHarness();
            // The loader replays these two strings in order into the UDP sender, which targets the
            // receiver's port.
            harness.WriteLines("lines.jsonl", "hello", "robot 2");
            // Two routes reach port 47311: loaded lines go straight through the sender, while
            // heartbeats go through deviceSender only to the device the finder selects. The finder
            // broadcasts and listens on the same local port 47312 and selects type Chassis, which
            // is its own device type, so it can find this machine.
            var graph = $$"""
                { "components": [
                    { "id": "receiver", "type": "{{Ns}}Communication.Udp.UdpReceiver",
                      "properties": { "listenPort": 47311, "outputType": "System.String" } },
                    {{Io(harness, "received", Recorder + "<string>", "received.jsonl")}},
                    {{Io(harness, "lines", Loader + "<string>", "lines.jsonl")}},
                    { "id": "sender", "type": "{{Ns}}Communication.Udp.UdpSender", "properties": { "remoteAddress": "127.0.0.1", "remotePort": 47311 } },
                    { "id": "finder", "type": "{{Ns}}Communication.UdpDeviceFinder",
                      "properties": { "device.info": { "DeviceType": "Chassis", "DeviceId": 1, "DeviceName": "robot-1" },
                                      "broad.ip": "127.0.0.1", "broad.remote.port": 47312, "broad.local.port": 47312,
                                      "device.select.type": "Chassis" } },
                    { "id": "beat", "type": "{{Ns}}Communication.Udp.UdpHeartGenerator",
                      "properties": { "deviceInfo": { "DeviceType": "Controller", "DeviceId": 7, "DeviceName": "panel" }, "intervalMs": 200 } },
                    { "id": "deviceSender", "type": "{{Ns}}Communication.Udp.UdpDeviceSender", "properties": { "remotePort": 47311 } } ],
                  "connections": [
                    [ "receiver.OutputString", "received.Input" ], [ "lines.Output", "sender.StringInputPort" ],
                    [ "finder.OutputSelectedDevice", "deviceSender.InputDeviceStatus" ],
                    [ "beat.OutputHeartPackage", "deviceSender.InputByteArray" ] ] }
                """;
            // Stops once more than two lines are recorded, which is the two loaded strings plus at
            // least one heartbeat.
            await harness.RunAsync(graph, () => harness.ReadLines("received.jsonl").Length > 2);

            // The lines go out at once; heartbeats follow only after the finder has selected this machine.
            var received = harness.ReadLines("received.jsonl").Select(t => (string)t).ToArray();
            // Only the first two entries are compared, since further heartbeats may arrive before
            // the graph stops.
            Assert.Equal(new[] { "hello", "robot 2" }, received[..2]);
            var beat = JObject.Parse(received[2]);
            // The name is "panel", taken from the heart generator's deviceInfo and not from the
            // finder's "robot-1", so the packet carries the generator's identity.
            Assert.Equal("panel", (string)beat["DeviceInfo"]["DeviceName"]);
        }

        [Fact]
        public async Task JsonDecoderPicksPointedValuesAndEncoderRepliesForTheSender()
        {
            using var harness = new GraphHarness();
            // Three requests test the decoder's filters. The first passes protocol and schema
            // checks, the second has the wrong protocol and no position, and the third is not JSON
            // at all.
            harness.WriteLines("requests.jsonl",
                """{"protocol":"robobase1.0","command":"go","data":{"speed":1.5},"position":{"Latitude":31.5,"Longitude":121.25,"Altitude":4.0}}""",
                """{"protocol":"other","command":"stop","data":{"speed":2.5}}""",
                "not json");
            // A failed diagnostic with one error; the encoder reports its message in the reply.
            harness.WriteLines("diagnostics.jsonl", new { Success = false, ErrorInfos = new[] { new { Code = 100, Message = "link down" } } });
            // Serialising the raw schema text turns it into a JSON string literal, so the
            // JsonSchema property holds the schema as a string rather than an object.
            var schema = JsonConvert.SerializeObject("""{"type":"object","required":["position"]}""");
            // The decoder declares three output ports, each with a dotted JsonPointer. Only
            // commandValue has a field check and only positionValue has a schema, so each request
            // reaches a different subset of ports.
            var graph = $$"""
                { "components": [
                    {{Io(harness, "speed", Recorder + "<double>", "speed.jsonl")}},
                    {{Io(harness, "success", Recorder + "<bool>", "success.jsonl")}},
                    {{Io(harness, "reply", Recorder + "<string>", "reply.jsonl")}},
                    {{Io(harness, "position", Recorder + "<string>", "position.jsonl")}},
                    { "id": "toJson", "type": "{{Ns}}Communication.Json.JsonTransformer<{{Ns}}Driver.Rtk.DataType.Wgs84>" },
                    { "id": "encoder", "type": "{{Ns}}Communication.Json.JsonEncoder" },
                    {{Io(harness, "diagnostics", Loader + "<" + Ns + "Driver.DataType.Diagnostics>", "diagnostics.jsonl")}},
                    { "id": "decoder", "type": "{{Ns}}Communication.Json.JsonDecoder", "ports": [
                        { "name": "speedValue", "type": "double", "properties": { "JsonPointer": "data.speed" } },
                        { "name": "commandValue", "type": "string",
                          "properties": { "JsonPointer": "command", "SimpleValidateField": "protocol", "SimpleValidateValue": "robobase1.0" } },
                        { "name": "positionValue", "type": "{{Ns}}Driver.Rtk.DataType.Wgs84",
                          "properties": { "JsonPointer": "position", "JsonSchema": {{schema}} } } ] },
                    { "id": "receiver", "type": "{{Ns}}Business.AirPortPrj.UdpReceiverArch", "properties": { "listenPort": 47314 } },
                    {{Io(harness, "requests", Loader + "<string>", "requests.jsonl")}},
                    { "id": "sender", "type": "{{Ns}}Communication.Udp.UdpSender", "properties": { "remoteAddress": "127.0.0.1", "remotePort": 47314 } } ],
                  "connections": [
                    [ "requests.Output", "sender.StringInputPort" ],
                    [ "receiver.OutputString", "decoder.Input" ], [ "receiver.OutputRemoteIpAddress", "decoder.InputIPAddress" ],
                    [ "decoder.speedValue", "speed.Input" ], [ "decoder.OutputDecodeSuccess", "success.Input" ],
                    [ "decoder.commandValue", "encoder.InputCommand" ], [ "decoder.OutputIPAddress", "encoder.InputIPAddress" ],
                    [ "diagnostics.Output", "encoder.InputDiagnostic" ], [ "encoder.OutputString", "reply.Input" ],
                    [ "decoder.positionValue", "toJson.Input" ], [ "toJson.Output", "position.Input" ] ] }
                """;
            // Waits for one success flag per request and a single reply.
            await harness.RunAsync(graph, () => harness.ReadLines("success.jsonl").Length == 3 && harness.ReadLines("reply.jsonl").Length == 1);

            // The speed port has no filter, so the second request's 2.5 is decoded even though its
            // protocol differs; the non-JSON line yields nothing.
            Assert.Equal(new[] { 1.5, 2.5 }, harness.ReadLines("speed.jsonl").Select(t => (double)t));
            // The success flag is per message and reflects parsing only: the second request counts
            // as decoded although its command was filtered out, and only "not json" gives false.
            Assert.Equal(new[] { true, true, false }, harness.ReadLines("success.jsonl").Select(t => (bool)t));
            // Single() also checks that exactly one reply went out, since only the first request's
            // command passes the protocol check.
            var reply = JObject.Parse((string)harness.ReadLines("reply.jsonl").Single());
            Assert.Equal("go", (string)reply["command"]);
            Assert.False((bool)reply["result"]);
            // The reply's message carries the loaded diagnostic text, and result is false because
            // Success was false.
            Assert.Contains("link down", (string)reply["message"]);
            // Only the first request has the position the schema requires. The transformer's JSON
            // includes a "$type" field naming the Wgs84 type.
            var position = JObject.Parse((string)harness.ReadLines("position.jsonl").Single());
            Assert.Equal(121.25, (double)position["Longitude"]);
            Assert.Contains("Wgs84", (string)position["$type"]);
        }

        /// <summary>
        /// Five validators with different check lengths; later tests rely on this order when
        /// comparing check values.
        /// </summary>
        private static readonly ICrcValidator[] Validators =
        {
            new Crc8Validator(0x00, 0x07, 0x00), new Crc8TableLdValidator(), new Crc16CcittFalseValidator(),
            new Crc16ModbusValidator(), new CrcXorValidator(0x5A)
        };

        [Fact]
        public void ByteStreamFramesSurviveNoiseAndSplitsWithEveryCrc()
        {
            // Every validator is tried with one- and two-byte length fields, counting either the
            // total frame or not, giving 5 × 4 = 20 builder and parser pairs.
            foreach (var validator in Validators)
            foreach (var (lengthSize, total) in new[] { (1, false), (2, false), (1, true), (2, true) })
            {
                // CrcFieldSize follows the validator, so the rule always reserves as many check
                // bytes as the validator produces.
                var rule = new ByteStreamRule
                {
                    Head = 0xAA, LengthFieldSize = lengthSize, MaxLength = 64, IsTotalLength = total,
                    CrcStartIndex = 1, CrcFieldSize = validator.CrcLength
                };
                var builder = new ByteStreamBuilder(rule, validator);
                var parser = new ByteStreamParser(rule, validator, 256);
                // Two noise bytes precede the frames, so the parser must search for the 0xAA head
                // before the first frame.
                var stream = new byte[] { 0x00, 0x13 }.Concat(builder.Build(new byte[] { 1, 2, 3 }))
                    .Concat(builder.Build(Encoding.ASCII.GetBytes("robot"))).ToArray();
                var frames = new List<byte[]>();
                // Five-byte chunks split frames across several notifications, so Process must keep
                // partial frames buffered between calls.
                foreach (var chunk in stream.Chunk(5))
                {
                    Assert.Equal(ByteStreamPackerError.Success, parser.NotifyReceived(chunk));
                    frames.AddRange(parser.Process().Select(r => r.Item1));
                }
                // The payloads come back in order: bytes 1,2,3 and the ASCII bytes of "robot" in
                // hex.
                Assert.Equal(new[] { "010203", "726F626F74" }, frames.Select(Convert.ToHexString));
            }

            // A stray head whose length runs past the buffer is skipped even with no maximum length set.
            var open = new ByteStreamRule { Head = 0xAA, LengthFieldSize = 2, CrcStartIndex = 1, CrcFieldSize = 1 };
            // This rule sets no MaxLength, so there is no upper bound to reject a bogus length
            // field with.
            var xor = new CrcXorValidator(0x5A);
            // Capacity 16 is small, so a length that cannot fit must be dropped rather than waited
            // on.
            var small = new ByteStreamParser(open, xor, 16);
            // Three stray bytes starting with the head come before a real one-byte frame.
            small.NotifyReceived(new byte[] { 0xAA, 0x00, 0x01 }.Concat(new ByteStreamBuilder(open, xor).Build(new byte[] { 7 })).ToArray());
            // Single() requires exactly one good frame; the stray head must yield nothing.
            Assert.Equal("07", Convert.ToHexString(small.Process().Single().Item1));
        }

        [Fact]
        public void CrcValidatorsGiveStandardCheckValuesAndParserReportsCorruptFrames()
        {
            // The ASCII string "123456789" is the usual CRC check input.
            var check = Encoding.ASCII.GetBytes("123456789");
            // Each validator's check value is compared in Validators order, with one- or two-byte
            // results.
            Assert.Equal(new[] { "F4", "C3", "B129", "374B", "6B" }, Validators.Select(v => Convert.ToHexString(v.ComputeCrc(check))));

            // Uses the test kit's default rule with the two-byte Modbus check on both the builder
            // and parser sides.
            var rule = ByteStreamRuleTestKit.CreateDefault();
            var builder = new ByteStreamBuilder(rule, new Crc16ModbusValidator());
            var parser = new ByteStreamParser(rule, new Crc16ModbusValidator());
            var bad = builder.Build(new byte[] { 9, 9 });
            // Flips one byte inside the first frame so its check no longer matches.
            bad[3] ^= 0xFF;
            parser.NotifyReceived(bad.Concat(builder.Build(new byte[] { 4, 5, 6 })).ToArray());
            // The good frame is listed first and the CRC failure last.
            var results = parser.Process().ToArray();
            Assert.Equal("040506", Convert.ToHexString(results[0].Item1));
            Assert.Equal(ByteStreamPackerError.CrcFailure, results.Last().Item2);
            // The same rule paired with the one-byte table validator is refused in the
            // constructor, not at parse time.
            Assert.Throws<ArgumentException>(() => new ByteStreamParser(rule, new Crc8TableLdValidator()));
        }

        [Fact]
        public async Task SerialDriversCarryRelayFramesOverAPtyPair()
        {
            using var harness = new GraphHarness();
            string a = harness.PathOf("ttyA"), b = harness.PathOf("ttyB");
            // socat links two raw pseudo-terminals at the paths a and b, so the two serial drivers
            // see a connected pair. It is started before the graph, which expects the ports to
            // exist.
            using var socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={a} pty,raw,echo=0,link={b}")
            {
                RedirectStandardError = true
            });
            try
            {
                // Waits up to five seconds for socat to create both links. Past that the test goes
                // on and the drivers will fail to open.
                var watch = Stopwatch.StartNew();
                while (!(File.Exists(a) && File.Exists(b)) && watch.ElapsedMilliseconds < 5000)
                    await Task.Delay(20);
                // Two relay commands; the encoder frames each one before it crosses the pty pair.
                harness.WriteLines("relay.jsonl", new { Address = 2, IsOn = true }, new { Address = 3, IsOn = false });
                var graph = $$"""
                    { "components": [
                        {{Io(harness, "relay", Loader + "<" + Ns + "Driver.SerialRelay.DataType.RelayOutputControl>", "relay.jsonl")}},
                        { "id": "encoder", "type": "{{Ns}}Driver.SerialRelay.SerialRelayEncoder" },
                        { "id": "near", "type": "{{Ns}}Communication.SerialDriver", "properties": { "port": "{{a}}", "baud": 115200, "reconnectMs": 200 } },
                        { "id": "far", "type": "{{Ns}}Communication.SerialDriver", "properties": { "port": "{{b}}", "baud": 115200 } },
                        { "id": "extracter", "type": "{{Ns}}Driver.SerialRelay.SerialRelayExtracter" },
                        {{Io(harness, "frames", Recorder + "<byte[]>", "frames.jsonl")}},
                        {{Io(harness, "connected", Recorder + "<bool>", "connected.jsonl")}} ],
                      "connections": [
                        [ "relay.Output", "encoder.InputRelayControl" ], [ "encoder.OutputByteArray", "near.ByteInputPort" ],
                        [ "far.ByteOutputPort", "extracter.InputByteArray" ], [ "extracter.OutputFrame", "frames.Input" ],
                        [ "near.OutputConnectSignal", "connected.Input" ] ] }
                    """;
                // Once both frames are through, the pair goes away and the near driver must say so.
                await harness.RunAsync(graph, () =>
                {
                    // When both frames have arrived, socat is killed to break the link, and the
                    // near driver, which reconnects every 200 ms, should then report false.
                    if (harness.ReadLines("frames.jsonl").Length == 2 && !socat.HasExited) socat.Kill();
                    return harness.ReadLines("connected.jsonl").Length == 2;
                });
            }
            finally
            {
                // Makes sure socat is gone even if the run threw before the kill in the condition.
                if (!socat.HasExited) socat.Kill();
            }

            // Exactly one connect followed by one disconnect.
            Assert.Equal(new[] { true, false }, harness.ReadLines("connected.jsonl").Select(t => (bool)t));
            // Json.NET stores byte[] as Base64 strings, so each frame is decoded before comparing
            // hex.
            Assert.Equal(new[] { "050002FF00", "0500030000" },
                harness.ReadLines("frames.jsonl").Select(t => Convert.ToHexString(Convert.FromBase64String((string)t))));
        }

        [Fact]
        public async Task CanDriverReportsThatItCannotOpenASocket()
        {
            using var harness = new GraphHarness();
            var graph = $$"""
                { "components": [
                    { "id": "can", "type": "{{Ns}}Communication.Can.CanDriver", "properties": { "Device": 7 } },
                    {{Io(harness, "connected", Recorder + "<bool>", "connected.jsonl")}} ],
                  "connections": [ [ "can.OutputConnected", "connected.Input" ] ] }
                """;
            // start and allocated are written by the condition lambda and read after the run.
            long start = 0, allocated = 0;
            var idle = new Stopwatch();
            await harness.RunAsync(graph, () =>
            {
                // The idle window starts when the single false connection report appears. Before
                // that, ElapsedMilliseconds stays 0 and the condition returns false.
                if (!idle.IsRunning && harness.ReadLines("connected.jsonl").Length == 1)
                {
                    start = GC.GetTotalAllocatedBytes();
                    idle.Start();
                }
                if (idle.ElapsedMilliseconds < 500) return false;
                // GC.GetTotalAllocatedBytes counts every thread in the process, so the harness and
                // recorders share this 500 ms budget with the driver.
                allocated = GC.GetTotalAllocatedBytes() - start;
                return true;
            });

            // Single() also checks that the failure is reported once, not repeated.
            Assert.False((bool)harness.ReadLines("connected.jsonl").Single());
            // Without a device the driver waits on its input rather than spinning.
            Assert.InRange(allocated, 0, 20_000_000);
        }
    }
}
