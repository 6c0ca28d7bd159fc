/*
 * Exercises the tool components end to end by describing small component graphs as JSON, running
 * them through a GraphHarness, and checking the JSON-lines files their recorder sinks write. The
 * Part, Port, Sink, Source and Graph helpers build the graph text. Files that feed loaders are
 * written before the run, either as JSON lines by the harness or as timestamped binary packs by
 * WritePacks. A few tests build a component or a Host.Graph directly so they can drive its ports
 * and methods from test code, and WaitUntil polls for a condition where no harness run does the
 * waiting.
 */
using Newtonsoft.Json;
using Norvilin.Robobase.Component.Driver.DataType;
using Norvilin.Robobase.Component.Communication.Udp.DataType;
using Norvilin.Robobase.Component.Tools.Channel.DataType;
using Norvilin.Robobase.Component.Tools.FileOperate.DataType;
using Norvilin.Robobase.Component.Tools.SerializerData.Tools;
using Norvilin.Robobase.Geometry;
using Xunit;

namespace Norvilin.Robobase.Component.Tests
{
    public class ToolsTests
    {
        /// <summary>
        /// Namespace prefix that Part adds to short component type names so the graph JSON can name
        /// tool types briefly.
        /// </summary>
        private const string Ns = "Norvilin.Robobase.Component.Tools.";

        /// <summary>
        /// Builds one component entry; a type such as
        /// "Channel.ChannelLoader&lt;Norvilin...ChannelPack&gt;" gets the prefix because only the
        /// start of the string is checked, so generic arguments must always be written in full.
        /// </summary>
        private static object Part(string id, string type, object properties = null, object[] ports = null, object[] args = null) =>
            new { id, type = type.StartsWith("Norvilin") ? type : Ns + type, properties, ports, args };

        /// <summary>
        /// Describes one dynamic port (name, direction, element type name) for components such as
        /// the packer, unpacker, buffer and N-way serializers, whose ports come from configuration.
        /// </summary>
        private static object Port(string name, bool input, string type) => new { name, input, type };

        /// <summary>
        /// JSON-lines recorder writing everything received on its Input port to a file in the
        /// harness folder; the tests read these files back to check results.
        /// </summary>
        private static object Sink(GraphHarness harness, string id, string type, string file) =>
            Part(id, $"Channel.ChannelJsonRecorder<{type}>", new { Directory = harness.Folder, FileName = file });

        /// <summary>
        /// JSON-lines loader that replays a file written with harness.WriteLines into the graph
        /// through its Output port.
        /// </summary>
        private static object Source(GraphHarness harness, string id, string type, string file) =>
            Part(id, $"Channel.ChannelJsonLoader<{type}>", new { Directory = harness.Folder, FileName = file });

        /// <summary>
        /// Serializes the whole graph; null properties, ports and args are dropped, so parts
        /// without them carry only id and type, and each connection is a pair of
        /// "componentId.PortName" strings from output to input.
        /// </summary>
        private static string Graph(object[] components, params string[][] connections) =>
            JsonConvert.SerializeObject(new { mode = "simulator", seconds = 0, components, connections },
                new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

        [Fact]
        public async Task ChannelsRecordAndPlayBackThroughPackerAndBuffer()
        {
            // One harness per test, so each test uses its own folder for input and output files.
            using var harness = new GraphHarness();
            // Three values that pass through both runs; the second run reads back what the first
            // one recorded.
            harness.WriteLines("in.jsonl", 1.5, 2.5, 3.5);
            // First run: the JSON loader feeds the binary recorder, which forwards to the JSON
            // sink and writes rec.bin; the probe only logs. The lambda is the condition handed to
            // the run, here that all three values reached copy.jsonl.
            await harness.RunAsync(Graph(new[]
                {
                    Source(harness, "jl", "double", "in.jsonl"),
                    Part("probe", "Channel.ChannelProbe<double>", new { level = "Info" }, args: new object[] { 1 }),
                    Part("bin", "Channel.ChannelRecorder<double>", new { Directory = harness.Folder, FileName = "rec.bin" }),
                    Sink(harness, "copy", "double", "copy.jsonl")
                },
                new[] { "jl.Output", "bin.Input" }, new[] { "jl.Output", "probe.Input0" }, new[] { "bin.Output", "copy.Input" }),
                () => harness.ReadLines("copy.jsonl").Length == 3);

            // Second run replays rec.bin, packs the values under the name v, unpacks them, and
            // holds them in a buffer that emits on every 40 ms timer tick, so output lines can
            // repeat.
            await harness.RunAsync(Graph(new[]
                {
                    Part("load", "Channel.ChannelLoader<double>", new { Directory = harness.Folder, FileName = "rec.bin", StartTime = 0 }),
                    Part("pack", "Channel.ChannelNamePacker", ports: new[] { Port("v", true, "double") }),
                    Part("unpack", "Channel.ChannelNameUnPacker", ports: new[] { Port("v", false, "double") }),
                    Part("buf", "Channel.ChannelBufferN", ports: new[] { Port("v", true, "double"), Port("v", false, "double") }),
                    Part("tick", "TimeComponent.TimerTrigger", new { IntervalMs = 40 }),
                    Sink(harness, "out", "double", "out.jsonl")
                },
                new[] { "load.Output", "pack.v" }, new[] { "pack.OutputPortData", "unpack.InputPortData" },
                new[] { "unpack.v", "buf.v" }, new[] { "tick.OutputTrigger", "buf.InputTrigger" }, new[] { "buf.v", "out.Input" }),
                () => harness.ReadLines("out.jsonl").Length >= 6);

            // ReadLines returns JSON tokens, so each line is cast to double.
            var values = harness.ReadLines("out.jsonl").Select(v => (double)v).ToArray();
            Assert.True(values.Length >= 6);
            // The indexed Where drops a value equal to the one before it, collapsing repeats from
            // the buffer ticks: 1.5,1.5,2.5,3.5,3.5,3.5 becomes 1.5,2.5,3.5, which must match the
            // input order.
            Assert.Equal(new[] { 1.5, 2.5, 3.5 }, values.Where((v, i) => i == 0 || v != values[i - 1]));
        }

        [Fact]
        public async Task RecorderRecordsValidatesAndPlaysBackInRealTime()
        {
            // This test builds the graph by hand instead of through RunAsync so it can reach the
            // recorder object and call Record, Stop and Play itself.
            using var harness = new GraphHarness();
            // Recordings for the name "run" are saved under this subfolder and validated from
            // there later.
            var folder = harness.PathOf("rec");
            File.WriteAllText(harness.PathOf("g.json"), Graph(new[]
                {
                    Part("rec", "Record.Recorder<bool>", new { RecordName = "run", SavePath = folder }),
                    Part("beat", "Logical.BoolTrigger", new { delayMs = 100, triggerNum = 5, triggerValue = false }),
                    Sink(harness, "out", "bool", "out.jsonl")
                },
                new[] { "beat.OutputSignal", "rec.Input" }, new[] { "rec.Output", "out.Input" }));
            // Loads the same JSON through Host.Graph so the component instances are reachable by
            // id.
            var graph = Host.Graph.Load(harness.PathOf("g.json"));
            // The id "rec" is the Record.Recorder<bool> declared above, so the cast matches that
            // declaration.
            var recorder = (Tools.Record.Recorder<bool>)graph.Components["rec"];
            // Enabled and recording before the graph starts, so the recording can hold all five
            // beats.
            recorder.Enable = true;
            recorder.Record();
            using var stop = new CancellationTokenSource();
            var run = graph.RunAsync(stop.Token);
            try
            {
                // WaitUntil does not throw on timeout; if fewer than five lines arrive, the
                // assertions below fail instead.
                await WaitUntil(() => harness.ReadLines("out.jsonl").Length == 5);
                recorder.Stop();
                // Validation reads the finished recording back and reports its frame count and
                // first and last timestamps.
                var info = Tools.Record.RecordValidator.Validate("run", folder);
                Assert.Equal(5, info.FrameCount);
                // Five beats 100 ms apart span about 400 ms from first to last; the 250 to 2000
                // range leaves room for scheduling delays.
                Assert.InRange(info.EndTimestamp - info.StartTimestamp, 250, 2000);

                // A bare input port connected beside the graph's sink lets the test read playback
                // frames directly.
                var played = new InputPort<Stamp<bool>>();
                recorder.Output.Connect(played);
                recorder.Play();
                var stamps = new List<Stamp<bool>>();
                using var timeout = new CancellationTokenSource(5000);
                while (stamps.Count < 5) stamps.Add(await played.ReadAsync(timeout.Token));
                Assert.All(stamps, s => Assert.False(s.Data));
                // Playback keeps the recorded pacing: the first and fifth played stamps must again
                // be roughly 400 ms apart, within 200 to 2000 ms.
                Assert.InRange(stamps[4].BornTime - stamps[0].BornTime, 200, 2000);

                // Playing straight after recording closes the recording first, so every frame plays back.
                recorder.Record();
                // A new five second limit for this phase, separate from the one used by the first
                // playback.
                using var again = new CancellationTokenSource(5000);
                for (var i = 0; i < 3; i++)
                {
                    // Frames 100 ms apart: the end of the playback stops the recorder, which drops what is unread.
                    await recorder.Input.WriteAsync(StampFactory.Make(true));
                    // While recording, each written frame also comes out on the output, so reading
                    // it here keeps the played port in step with what was written.
                    await played.ReadAsync(again.Token);
                    await Task.Delay(100);
                }
                // The three true frames were written after the earlier false playback, so reading
                // three true values shows this playback uses the new recording.
                recorder.Play();
                for (var i = 0; i < 3; i++) Assert.True((await played.ReadAsync(again.Token)).Data);
            }
            finally
            {
                // Cancels the graph run even when an assertion fails, and awaiting it lets the run
                // finish before files are touched.
                stop.Cancel();
                await run;
            }
            // Appending one byte after the run changes the data file, so validation must find that
            // its hash no longer matches.
            File.AppendAllText(Path.Combine(folder, "run.data"), "x");
            var error = Assert.Throws<Tools.Record.ValidateFailedException>(() => Tools.Record.RecordValidator.Validate("run", folder));
            Assert.Equal("MD5 not match", error.Message);
        }

        [Fact]
        public async Task FlowLogicRoutesPacedSignalsAndData()
        {
            // Components get their input from one binary pack file, and each output is written to
            // its own JSON-lines file.
            using var harness = new GraphHarness();
            // Timestamp of the first pack, half a second after now; the loader is given the same
            // StartTime.
            var start = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 500;
            // Twelve packs 80 ms apart (the last at start + 880 ms), interleaving a values, b
            // values, diagnostics and a switching signal in a fixed order that the expected
            // results below rely on.
            WritePacks(harness.PathOf("flow.bin"), start, 80, ("a", 1), ("b", 101), ("diag", new Diagnostics(true)), ("sig", true),
                ("a", 2), ("b", 102), ("diag", new Diagnostics(true)), ("sig", false), ("a", 3), ("b", 103),
                ("diag", new Diagnostics(false, DriverErrorCode.SomeError, "x")), ("a", 4));
            // Keys are file stems and values are the minimum line counts the run waits for; the
            // keys are also the names the assertions read.
            var counts = new Dictionary<string, int> { ["a"] = 4, ["s"] = 3, ["b"] = 9, ["y"] = 3, ["w"] = 2, ["t"] = 2, ["d"] = 2, ["and"] = 3 };
            // The unpacker splits packs by port name into typed outputs a, b, sig and diag, and
            // each logic component below feeds its own sink.
            await harness.RunAsync(Graph(new[]
                {
                    Part("src", "Channel.ChannelLoader<Norvilin.Robobase.Component.Tools.Channel.DataType.ChannelPack>",
                        new { Directory = harness.Folder, FileName = "flow.bin", StartTime = start }),
                    Part("un", "Channel.ChannelNameUnPacker", ports: new[] { Port("a", false, "int"), Port("b", false, "int"),
                        Port("sig", false, "bool"), Port("diag", false, "Norvilin.Robobase.Component.Driver.DataType.Diagnostics") }),
                    Part("no", "Logical.NOSwitch<int>"), Part("nc", "Logical.NCSwitch<int>"), Part("m4", "Logical.Four2OneMerger<int>"),
                    Part("pt", "Logical.Passthrough<int>"), Part("sp", "Logical.SpdtSwitch<int>", new { DefaultSwitch = 2 }),
                    Part("m2", "Logical.Merger<int>"), Part("bt", "Logical.BoolTranslator<int,int>"), Part("rv", "Logical.BooleanReverser"),
                    Part("mn", "Logical.MergerN<bool>", args: new object[] { 2 }), Part("sy", "Logical.Synthesizer<int,int>"),
                    Part("w3", "Logical.WhenAll3<int,int,bool>"), Part("tt", "Logical.TriggerTranslator<bool>"),
                    Part("ds", "Logical.DiagnosticSwitch<int>"), Part("and", "Logical.DiagnosticAND", args: new object[] { 2 }),
                    Sink(harness, "ra", "int", "a.jsonl"), Sink(harness, "rs", "int", "s.jsonl"), Sink(harness, "rb", "bool", "b.jsonl"),
                    Sink(harness, "ry", "System.ValueTuple<int,int>", "y.jsonl"), Sink(harness, "rw", "bool", "w.jsonl"),
                    Sink(harness, "rt", "Norvilin.Robobase.Trigger", "t.jsonl"), Sink(harness, "rd", "int", "d.jsonl"),
                    Sink(harness, "rand", "Norvilin.Robobase.Component.Driver.DataType.Diagnostics", "and.jsonl")
                },
                new[] { "src.Output", "un.InputPortData" },
                new[] { "un.a", "no.Input" }, new[] { "un.sig", "no.InputSignal" }, new[] { "un.a", "nc.Input" }, new[] { "un.sig", "nc.InputSignal" },
                new[] { "no.Output", "m4.Input1" }, new[] { "nc.Output", "m4.Input4" }, new[] { "m4.Output", "pt.Input" }, new[] { "pt.Output", "ra.Input" },
                new[] { "un.a", "sp.Input1" }, new[] { "un.b", "sp.Input2" }, new[] { "un.sig", "sp.InputSignal" }, new[] { "sp.Output", "m2.Input1" },
                new[] { "m2.Output", "rs.Input" },
                new[] { "un.a", "bt.InputTrue" }, new[] { "un.b", "bt.InputFalse" }, new[] { "un.sig", "rv.Input" },
                new[] { "bt.OutputBoolean", "mn.Input0" }, new[] { "rv.Output", "mn.Input1" }, new[] { "mn.Output", "rb.Input" },
                new[] { "un.a", "sy.Input1" }, new[] { "un.b", "sy.Input2" }, new[] { "sy.Output", "ry.Input" },
                new[] { "un.a", "w3.Input1" }, new[] { "un.b", "w3.Input2" }, new[] { "un.sig", "w3.Input3" }, new[] { "w3.Output3", "rw.Input" },
                new[] { "un.sig", "tt.Input" }, new[] { "tt.Output", "rt.Input" },
                new[] { "un.a", "ds.Input" }, new[] { "un.diag", "ds.InputSignal" }, new[] { "ds.Output", "rd.Input" },
                new[] { "un.diag", "and.Input0" }, new[] { "ds.OuputSignal", "and.Input1" }, new[] { "and.Output", "rand.Input" }),
                () => counts.All(c => harness.ReadLines(c.Key + ".jsonl").Length >= c.Value));

            // Local readers for the sink files; Bools can take one field from each object, as it
            // does for Success on the diagnostics.
            int[] Ints(string name) => harness.ReadLines(name + ".jsonl").Select(t => (int)t).ToArray();
            bool[] Bools(string name, string field = null) =>
                harness.ReadLines(name + ".jsonl").Select(t => (bool)(field == null ? t : t[field])).ToArray();
            // The NO and NC switches share the signal, and every a value comes out of the merger
            // once, whichever switch passed it.
            Assert.Equal(new[] { 1, 2, 3, 4 }, Ints("a"));
            // SPDT starts on input 2: a1 is dropped and b101 passes; after sig true a2 passes and
            // b102 is dropped; after sig false b103 passes and a3 and a4 are dropped.
            Assert.Equal(new[] { 101, 2, 103 }, Ints("s"));
            // a values map to true, b values to false, and each sig arrives reversed, merged in
            // arrival order: a1,b101,!true,a2,b102,!false,a3,b103,a4.
            Assert.Equal(new[] { true, false, false, true, false, true, true, false, true }, Bools("b"));
            // The synthesizer pairs a and b in order, so a4 has no partner and no fourth pair is
            // written.
            Assert.Equal(new[] { "1,101", "2,102", "3,103" }, harness.ReadLines("y.jsonl").Select(t => $"{t["Item1"]},{t["Item2"]}"));
            // WhenAll3 emits once a, b and sig have all arrived, giving sig true and then sig
            // false; a3 and b103 have no sig after them, so nothing more is emitted.
            Assert.Equal(new[] { true, false }, Bools("w"));
            // Each sig value becomes one trigger, whatever its value.
            Assert.Equal(2, harness.ReadLines("t.jsonl").Length);
            // a1 arrives before any diagnostic and is dropped; a2 and a3 follow successful
            // diagnostics and pass; a4 follows the failed one and is blocked.
            Assert.Equal(new[] { 2, 3 }, Ints("d"));
            // Only the Success flag of each combined diagnostic is compared.
            Assert.Equal(new[] { false, true, false }, Bools("and", "Success"));
        }

        [Fact]
        public async Task WhenAll3PortDefaultStandsInAndMustMatchPortType()
        {
            // Built directly, outside any graph, so its ports can be written and configured from
            // test code.
            var whenAll = new Tools.Logical.WhenAll3<int, int, bool>();
            // The Default property stands in for a value on Input3, which is never written here.
            whenAll.Input3.SetProperty("Default", true);
            var output = new InputPort<Stamp<bool>>();
            whenAll.Output3.Connect(output);
            whenAll.Enable = true;
            try
            {
                await whenAll.Input1.WriteAsync(StampFactory.Make(1));
                await whenAll.Input2.WriteAsync(StampFactory.Make(2));
                using var timeout = new CancellationTokenSource(5000);
                // Only Input1 and Input2 received data, so the true on Output3 must come from the
                // default.
                Assert.True((await output.ReadAsync(timeout.Token)).Data);
            }
            finally
            {
                // Disabled in finally so the component stops even if the read times out.
                whenAll.Enable = false;
            }
            var mismatched = new Tools.Logical.WhenAll3<int, int, bool>();
            // A double default on an int port; SetProperty does not throw, so the type check
            // happens later.
            mismatched.Input1.SetProperty("Default", 1.5);
            // Enabling is where the mismatch between the default and the port type is rejected.
            Assert.Throws<ArgumentException>(() => mismatched.Enable = true);
        }

        [Fact]
        public async Task TimingLimitsRateKeepsLatestAndReportsLostLink()
        {
            // Three independent subgraphs share one run: a trigger rate limiter, a value limiter
            // fed all at once, and a connection monitor.
            using var harness = new GraphHarness();
            // Five values the loader replays in quick succession into the 300 ms limiter.
            harness.WriteLines("in.jsonl", 1, 2, 3, 4, 5);
            await harness.RunAsync(Graph(new[]
                {
                    Part("tick", "TimeComponent.TimerTrigger", new { IntervalMs = 50 }),
                    Part("lim", "TimeComponent.SpeedLimiter<Norvilin.Robobase.Trigger>", new { OutputIntervalMs = 250 }),
                    Sink(harness, "rraw", "Norvilin.Robobase.Trigger", "raw.jsonl"), Sink(harness, "rlim", "Norvilin.Robobase.Trigger", "lim.jsonl"),
                    Source(harness, "jl", "int", "in.jsonl"),
                    Part("last", "TimeComponent.SpeedLimiter<int>", new { OutputIntervalMs = 300 }), Sink(harness, "rlast", "int", "last.jsonl"),
                    Part("cm", "TimeComponent.ConnectMonitor<bool>", new { TimeoutMs = 300 }),
                    Part("beat", "Logical.BoolTrigger", new { delayMs = 50, triggerNum = 3, triggerValue = true }),
                    Sink(harness, "rconn", "bool", "conn.jsonl")
                },
                new[] { "tick.OutputTrigger", "lim.Input" }, new[] { "tick.OutputTrigger", "rraw.Input" }, new[] { "lim.Output", "rlim.Input" },
                new[] { "jl.Output", "last.Input" }, new[] { "last.Output", "rlast.Input" },
                new[] { "beat.OutputSignal", "cm.Input" }, new[] { "cm.OutputConnectSignal", "rconn.Input" }),
                () => harness.ReadLines("conn.jsonl").Length == 2 && harness.ReadLines("lim.jsonl").Length >= 2);

            // The monitor reports the link up while beats arrive and lost once 300 ms pass after
            // the last of the three beats, 50 ms apart.
            Assert.Equal(new[] { true, false }, harness.ReadLines("conn.jsonl").Select(t => (bool)t));
            // All five values arrive within one 300 ms output interval, and only the latest, 5,
            // comes out.
            Assert.Equal(new[] { 5 }, harness.ReadLines("last.jsonl").Select(t => (int)t));
            // 50 ms ticks against a 250 ms output interval give about five raw triggers per
            // limited one; requiring more than twice leaves margin for timing.
            Assert.True(harness.ReadLines("raw.jsonl").Length > 2 * harness.ReadLines("lim.jsonl").Length);

            // A timer task that outlasts the interval is not started again before it ends.
            var slow = new SlowTimer();
            // The 10 ms interval is far shorter than SlowTimer's 50 ms task, so overlapping runs
            // would show up in MostRunning.
            slow.SetProperty("IntervalMs", 10);
            slow.Enable = true;
            await Task.Delay(300);
            slow.Enable = false;
            // Over 300 ms of 10 ms ticks, no more than one task was ever running at once.
            Assert.Equal(1, slow.MostRunning);
        }

        /// <summary>
        /// Timer whose task takes 50 ms and records the highest number of tasks that were running
        /// at the same time.
        /// </summary>
        private class SlowTimer : Tools.TimeComponent.BaseTimerComponent
        {
            /// <summary>
            /// Tasks currently running, changed only through Interlocked.
            /// </summary>
            private int _running;
            public int MostRunning;

            protected override async Task TimerTaskAsync(CancellationToken cancellationToken)
            {
                // Increment returns the count including this task, so two overlapping tasks would
                // record 2.
                MostRunning = Math.Max(MostRunning, Interlocked.Increment(ref _running));
                await Task.Delay(50);
                Interlocked.Decrement(ref _running);
            }
        }

        [Fact]
        public async Task SerializersRoundTripThroughSplitPackagesJsonAndGzip()
        {
            // Poses go through a binary, package, JSON and compressed JSON chain in series, while
            // a double and a string cross a separate two-port binary link.
            using var harness = new GraphHarness();
            // Two poses, one with a negative coordinate, must come out of the chain unchanged.
            harness.WriteLines("poses.jsonl", new Pose2D(1, 2, 0.5), new Pose2D(3, -4, 1));
            harness.WriteLines("d.jsonl", 2.5);
            harness.WriteLines("s.jsonl", "hi");
            // Binary output is split into packages of at most 64 bytes and rejoined by the
            // combiner, which waits up to 2000 ms for the rest of a package.
            await harness.RunAsync(Graph(new[]
                {
                    Source(harness, "jp", "Norvilin.Robobase.Geometry.Pose2D", "poses.jsonl"),
                    Part("bs", "SerializerData.BinarySerializer<Norvilin.Robobase.Geometry.Pose2D>"),
                    Part("split", "SerializerData.BinaryPackageSplit", new { maxPackageSize = 64 }),
                    Part("comb", "SerializerData.BinaryPackageCombiner", new { timeoutMs = 2000 }),
                    Part("bd", "SerializerData.BinaryDeserializer<Norvilin.Robobase.Geometry.Pose2D>"),
                    Part("js", "JsonSerializer.JsonSerializer<Norvilin.Robobase.Geometry.Pose2D>"),
                    Part("jd", "JsonSerializer.JsonDeserializer<Norvilin.Robobase.Geometry.Pose2D>"),
                    Part("jcs", "JsonSerializer.JsonCompressSerializer<Norvilin.Robobase.Geometry.Pose2D>"),
                    Part("jcd", "JsonSerializer.JsonCompressDeserializer<Norvilin.Robobase.Geometry.Pose2D>"),
                    Sink(harness, "rp", "Norvilin.Robobase.Geometry.Pose2D", "poses.out.jsonl"),
                    Source(harness, "jd2", "double", "d.jsonl"), Source(harness, "js2", "string", "s.jsonl"),
                    Part("bsn", "SerializerData.BinarySerializerN", ports: new[] { Port("d", true, "double"), Port("s", true, "string") }),
                    Part("bdn", "SerializerData.BinaryDeserializeN", ports: new[] { Port("d", false, "double"), Port("s", false, "string") }),
                    Sink(harness, "rd", "double", "d.out.jsonl"), Sink(harness, "rs", "string", "s.out.jsonl")
                },
                new[] { "jp.Output", "bs.Input" }, new[] { "bs.Output", "split.InputData" }, new[] { "split.OutputPackage", "comb.InputPackage" },
                new[] { "comb.OutputData", "bd.Input" }, new[] { "bd.Output", "js.Input" }, new[] { "js.Output", "jd.Input" },
                new[] { "jd.Output", "jcs.Input" }, new[] { "jcs.Output", "jcd.Input" }, new[] { "jcd.Output", "rp.Input" },
                new[] { "jd2.Output", "bsn.d" }, new[] { "js2.Output", "bsn.s" }, new[] { "bsn.OutputBinary", "bdn.InputBinary" },
                new[] { "bdn.d", "rd.Input" }, new[] { "bdn.s", "rs.Input" }),
                () => harness.ReadLines("poses.out.jsonl").Length == 2 && harness.ReadLines("d.out.jsonl").Length == 1 &&
                      harness.ReadLines("s.out.jsonl").Length == 1);

            // Each output line is turned back into a Pose2D so whole values can be compared.
            var poses = harness.ReadLines("poses.out.jsonl").Select(t => t.ToObject<Pose2D>()).ToArray();
            Assert.Equal(new Pose2D(1, 2, 0.5), poses[0]);
            Assert.Equal(new Pose2D(3, -4, 1), poses[1]);
            // The double and the string keep their values after being packed together by name and
            // unpacked into separate ports.
            Assert.Equal(2.5, (double)harness.ReadLines("d.out.jsonl")[0]);
            Assert.Equal("hi", (string)harness.ReadLines("s.out.jsonl")[0]);
        }

        [Fact]
        public async Task PackageCombinerReportsCorruptAndIncompletePackages()
        {
            using var harness = new GraphHarness();
            // First of two declared packets for Id 7; the second is never sent, so the message
            // cannot complete.
            var first = new UdpPacket { Id = 7, TotalPackets = 2, TotalLength = 8, CurrentPacketNumber = 0, DataLength = 4, Data = new byte[4] }.ToBytes();
            // Cloned so flipping a byte does not change the valid copy written after it.
            var corrupt = (byte[])first.Clone();
            // XOR with 0xFF inverts every bit of byte 2.
            corrupt[2] ^= 0xFF;
            // The corrupt copy arrives first, then the valid first packet.
            harness.WriteLines("packages.jsonl", corrupt, first);
            await harness.RunAsync(Graph(new[]
                {
                    Source(harness, "jl", "byte[]", "packages.jsonl"),
                    Part("comb", "SerializerData.BinaryPackageCombiner", new { timeoutMs = 200 }),
                    Sink(harness, "re", "Norvilin.Robobase.Component.Tools.SerializerData.BinaryCombinerErrorEventArgs", "errors.jsonl")
                },
                new[] { "jl.Output", "comb.InputPackage" }, new[] { "comb.OutputError", "re.Input" }),
                () => harness.ReadLines("errors.jsonl").Length == 2);

            // The corrupt packet is reported as a CRC failure with PacketId -1, and the incomplete
            // Id 7 message times out after 200 ms; ErrorType is stored as an integer and cast to
            // the enum to show its name.
            Assert.Equal(new[] { "-1 CrcCheckFailed", "7 Timeout" },
                harness.ReadLines("errors.jsonl").Select(t => $"{t["PacketId"]} {(Tools.SerializerData.UdpCombinerErrorType)(int)t["ErrorType"]}"));
        }

        [Fact]
        public async Task FolderOperatorScansRenamesAndRemovesFiles()
        {
            using var harness = new GraphHarness();
            // The files sit under data/paths in the harness folder, while the component is
            // configured with only "paths".
            var folder = Path.Combine(harness.Folder, "data", "paths");
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            // Four .txt files, one of them in a subfolder, and one .log file that the .txt filter
            // must leave alone.
            foreach (var name in new[] { "a.txt", "c.txt", "d.txt", "e.log", "sub/f.txt" })
                File.WriteAllText(Path.Combine(folder, name), name);
            // Three scans bracket a rename, a single removal and a removal of all, so three file
            // lists are expected.
            harness.WriteLines("ops.jsonl", PathOperation.CreateScanOperation(), PathOperation.CreateRenameOperation("a.txt", "d.txt"),
                PathOperation.CreateRemoveSingleOperation("c.txt"), PathOperation.CreateScanOperation(),
                PathOperation.CreateRemoveAllOperation(), PathOperation.CreateScanOperation());
            await harness.RunAsync(Graph(new[]
                {
                    Source(harness, "jl", "Norvilin.Robobase.Component.Tools.FileOperate.DataType.PathOperation", "ops.jsonl"),
                    Part("fo", "FileOperate.FolderOperator", new { FolderLocation = "paths", FileExtension = ".txt" }),
                    Sink(harness, "rf", "Norvilin.Robobase.Component.Tools.FileOperate.DataType.FileList", "lists.jsonl")
                },
                new[] { "jl.Output", "fo.InputPathOperation" }, new[] { "fo.OutputFileList", "rf.Input" }),
                () => harness.ReadLines("lists.jsonl").Length == 3);

            // Each list is sorted before joining, so the order of scanned files does not matter.
            var lists = harness.ReadLines("lists.jsonl").Select(t => string.Join(",", t["Files"].Select(f => (string)f).Order())).ToArray();
            // Scans include the subfolder and skip e.log. Renaming a.txt onto the existing d.txt
            // and removing c.txt leaves d.txt and sub/f.txt, and removing all leaves an empty
            // list.
            Assert.Equal(new[] { "a.txt,c.txt,d.txt,sub/f.txt", "d.txt,sub/f.txt", "" }, lists);
            // On disk, removal of all .txt files, including the one in the subfolder, leaves only
            // e.log.
            Assert.Equal(new[] { "e.log" }, Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Select(Path.GetFileName));
        }

        [Fact]
        public async Task TrackBiasEvaluatorMeasuresLateralOffsetFromPath()
        {
            using var harness = new GraphHarness();
            // Eleven poses along the x axis from 0 to 10 with y = 0, so lateral offset is the
            // absolute y value.
            var path = Enumerable.Range(0, 11).Select(i => new Pose2D(i, 0, 0)).ToArray();
            // Timestamp of the first pack, 300 ms ahead, passed to the loader as its StartTime.
            var start = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 300;
            // The path comes first, then three poses 20 ms apart with y 0.5, -0.25 and 0.125, and
            // then the finish trigger.
            WritePacks(harness.PathOf("track.bin"), start, 20, ("path", path), ("pose", new Pose2D(1, 0.5, 0)),
                ("pose", new Pose2D(2, -0.25, 0)), ("pose", new Pose2D(3, 0.125, 0)), ("finish", new Trigger()));
            await harness.RunAsync(Graph(new[]
                {
                    Part("src", "Channel.ChannelLoader<Norvilin.Robobase.Component.Tools.Channel.DataType.ChannelPack>",
                        new { Directory = harness.Folder, FileName = "track.bin", StartTime = start }),
                    Part("un", "Channel.ChannelNameUnPacker", ports: new[] { Port("path", false, "Norvilin.Robobase.Geometry.Pose2D[]"),
                        Port("pose", false, "Norvilin.Robobase.Geometry.Pose2D"), Port("finish", false, "Norvilin.Robobase.Trigger") }),
                    Part("eval", "TrackTestModule.TrackBiasEvaluator"),
                    Sink(harness, "rb", "double", "bias.jsonl"),
                    Sink(harness, "rs", "Norvilin.Robobase.Component.Tools.TrackTestModule.TrackBiasStatistic", "stat.jsonl")
                },
                new[] { "src.Output", "un.InputPortData" }, new[] { "un.path", "eval.InputTargetPath" }, new[] { "un.pose", "eval.InputCurrentPose" },
                new[] { "un.finish", "eval.InputFinishTrigger" }, new[] { "eval.OutputBias", "rb.Input" }, new[] { "eval.OutputStatisticResult", "rs.Input" }),
                () => harness.ReadLines("stat.jsonl").Length == 1);

            // Bias is the unsigned distance from the path, so -0.25 is reported as 0.25; rounding
            // to six places absorbs floating point noise.
            Assert.Equal(new[] { 0.5, 0.25, 0.125 }, harness.ReadLines("bias.jsonl").Select(t => Math.Round((double)t, 6)));
            var statistic = harness.ReadLines("stat.jsonl")[0];
            // The average is (0.5 + 0.25 + 0.125) / 3 = 0.875 / 3, about 0.2917.
            Assert.Equal(0.875 / 3, (double)statistic["AverageBias"], 6);
            Assert.Equal(0.5, (double)statistic["MaxBias"], 6);
            Assert.Equal(0.125, (double)statistic["MinBias"], 6);
            // The statistic holds all three poses received before the finish trigger.
            Assert.Equal(3, statistic["CurrentPose"].Count());
        }

        /// <summary>
        /// Writes records a ChannelLoader can replay: a long timestamp (start + i * stepMs), an int
        /// length, then the serialized ChannelPack bytes.
        /// </summary>
        private static void WritePacks(string path, long start, int stepMs, params (string Name, object Data)[] packs)
        {
            // Disposing the writer at the end of the method flushes and closes the file before the
            // graph reads it.
            using var writer = new BinaryWriter(File.Create(path));
            for (var i = 0; i < packs.Length; i++)
            {
                // The port name in the pack is what the unpacker uses to pick the output port.
                var bytes = BinarySerializeUtils.Serialize(new ChannelPack { PortName = packs[i].Name, Data = packs[i].Data });
                // With start S and stepMs 80, the fourth pack (i = 3) gets timestamp S + 240.
                writer.Write(start + i * stepMs);
                writer.Write(bytes.Length);
                writer.Write(bytes);
            }
        }

        /// <summary>
        /// Polls every 20 ms until the condition holds or timeoutMs passes, and returns without
        /// throwing either way.
        /// </summary>
        private static async Task WaitUntil(Func<bool> done, int timeoutMs = 8000)
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            while (!done() && watch.ElapsedMilliseconds < timeoutMs) await Task.Delay(20);
        }
    }
}
