/*
 * Runs the example graph that turns WGS84 lines into ENU points through GraphHarness, and checks
 * the three points it writes to enu.jsonl.
 */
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
            // Only the exact JSON literals "examples" and "out" are swapped, for absolute paths
            // serialized as quoted, escaped JSON strings, so backslashes in the paths keep the
            // file parseable.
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
    }
}
