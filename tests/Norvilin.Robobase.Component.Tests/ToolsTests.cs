using Newtonsoft.Json;
using Xunit;

namespace Norvilin.Robobase.Component.Tests
{
    public class ToolsTests
    {
        private const string Ns = "Norvilin.Robobase.Component.Tools.";

        private static object Part(string id, string type, object properties = null, object[] ports = null, object[] args = null) =>
            new { id, type = type.StartsWith("Norvilin") ? type : Ns + type, properties, ports, args };

        private static object Port(string name, bool input, string type) => new { name, input, type };

        private static object Sink(GraphHarness harness, string id, string type, string file) =>
            Part(id, $"Channel.ChannelJsonRecorder<{type}>", new { Directory = harness.Folder, FileName = file });

        private static object Source(GraphHarness harness, string id, string type, string file) =>
            Part(id, $"Channel.ChannelJsonLoader<{type}>", new { Directory = harness.Folder, FileName = file });

        private static string Graph(object[] components, params string[][] connections) =>
            JsonConvert.SerializeObject(new { mode = "simulator", seconds = 0, components, connections },
                new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

        [Fact]
        public async Task ChannelsRecordAndPlayBackThroughPackerAndBuffer()
        {
            using var harness = new GraphHarness();
            harness.WriteLines("in.jsonl", 1.5, 2.5, 3.5);
            await harness.RunAsync(Graph(new[]
                {
                    Source(harness, "jl", "double", "in.jsonl"),
                    Part("probe", "Channel.ChannelProbe<double>", new { level = "Info" }, args: new object[] { 1 }),
                    Part("bin", "Channel.ChannelRecorder<double>", new { Directory = harness.Folder, FileName = "rec.bin" }),
                    Sink(harness, "copy", "double", "copy.jsonl")
                },
                new[] { "jl.Output", "bin.Input" }, new[] { "jl.Output", "probe.Input0" }, new[] { "bin.Output", "copy.Input" }),
                () => harness.ReadLines("copy.jsonl").Length == 3);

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

            var values = harness.ReadLines("out.jsonl").Select(v => (double)v).ToArray();
            Assert.True(values.Length >= 6);
            Assert.Equal(new[] { 1.5, 2.5, 3.5 }, values.Where((v, i) => i == 0 || v != values[i - 1]));
        }

        [Fact]
        public async Task RecorderRecordsValidatesAndPlaysBackInRealTime()
        {
            using var harness = new GraphHarness();
            var folder = harness.PathOf("rec");
            File.WriteAllText(harness.PathOf("g.json"), Graph(new[]
                {
                    Part("rec", "Record.Recorder<bool>", new { RecordName = "run", SavePath = folder }),
                    Part("beat", "Logical.BoolTrigger", new { delayMs = 100, triggerNum = 5, triggerValue = false }),
                    Sink(harness, "out", "bool", "out.jsonl")
                },
                new[] { "beat.OutputSignal", "rec.Input" }, new[] { "rec.Output", "out.Input" }));
            var graph = Host.Graph.Load(harness.PathOf("g.json"));
            var recorder = (Tools.Record.Recorder<bool>)graph.Components["rec"];
            recorder.Enable = true;
            recorder.Record();
            using var stop = new CancellationTokenSource();
            var run = graph.RunAsync(stop.Token);
            try
            {
                await WaitUntil(() => harness.ReadLines("out.jsonl").Length == 5);
                recorder.Stop();
                var info = Tools.Record.RecordValidator.Validate("run", folder);
                Assert.Equal(5, info.FrameCount);
                Assert.InRange(info.EndTimestamp - info.StartTimestamp, 250, 2000);

                var played = new InputPort<Stamp<bool>>();
                recorder.Output.Connect(played);
                recorder.Play();
                var stamps = new List<Stamp<bool>>();
                using var timeout = new CancellationTokenSource(5000);
                while (stamps.Count < 5) stamps.Add(await played.ReadAsync(timeout.Token));
                Assert.All(stamps, s => Assert.False(s.Data));
                Assert.InRange(stamps[4].BornTime - stamps[0].BornTime, 200, 2000);
            }
            finally
            {
                stop.Cancel();
                await run;
            }
            File.AppendAllText(Path.Combine(folder, "run.data"), "x");
            var error = Assert.Throws<Tools.Record.ValidateFailedException>(() => Tools.Record.RecordValidator.Validate("run", folder));
            Assert.Equal("MD5 not match", error.Message);
        }

        private static async Task WaitUntil(Func<bool> done, int timeoutMs = 8000)
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            while (!done() && watch.ElapsedMilliseconds < timeoutMs) await Task.Delay(20);
        }
    }
}
