using Norvilin.Robobase.Host;
using Xunit;

namespace Norvilin.Robobase.Component.Tests
{
    public class HostTests
    {
        [Fact]
        public async Task ExampleGraphConvertsWgs84LinesToEnu()
        {
            using var harness = new GraphHarness();
            var root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
            var graph = File.ReadAllText(Path.Combine(root, "examples/wgs84-to-enu.graph.json"))
                .Replace("\"examples\"", System.Text.Json.JsonSerializer.Serialize(Path.Combine(root, "examples")))
                .Replace("\"out\"", System.Text.Json.JsonSerializer.Serialize(harness.Folder));
            await harness.RunAsync(graph, () => harness.ReadLines("enu.jsonl").Length == 3);
            var enu = harness.ReadLines("enu.jsonl");
            Assert.Equal(3, enu.Length);
            Assert.Equal(0, (double)enu[0]["E"], 6);
            Assert.InRange((double)enu[1]["N"], 99.0, 101.0);
            Assert.InRange((double)enu[2]["E"], 103.0, 106.0);
            Assert.Equal(2.5, (double)enu[2]["U"], 6);
        }

        [Fact]
        public void MissingRequiredPropertyNamesComponentAndProperty()
        {
            using var harness = new GraphHarness();
            var file = harness.PathOf("bad.graph.json");
            File.WriteAllText(file, """
                { "components": [ { "id": "rec", "type": "Norvilin.Robobase.Component.Tools.Channel.ChannelJsonRecorder<double>",
                                    "properties": { "FileName": "x.jsonl" } } ] }
                """);
            var graph = Graph.Load(file);
            var error = Assert.Throws<InvalidOperationException>(() => graph.Components["rec"].Enable = true);
            Assert.Contains("rec", error.Message);
            Assert.Contains("Directory", error.Message);
        }

        [Fact]
        public void PlaceholderResolvesFromEnclosingGroupBeforeUserData()
        {
            var outer = new GroupComponent();
            var group = new GroupComponent();
            var inner = new GroupComponent();
            var leaf = new Norvilin.Robobase.Component.Tools.Logical.SpdtSwitch<int>();
            outer.SetProperty("fallback", "2");
            group.SetProperty("switch", "{fallback}");
            inner.Add(leaf);
            group.Add(inner);
            outer.Add(group);
            leaf.SetProperty("DefaultSwitch", "{switch}");
            outer.Enable = true;
            try
            {
                Assert.Equal(2, leaf.GetProperty("DefaultSwitch"));
            }
            finally
            {
                outer.Enable = false;
            }
        }
    }
}
