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
    }
}
