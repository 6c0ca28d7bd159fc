using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Norvilin.Robobase.Host;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Norvilin.Robobase.Component.Tests
{
    /// <summary>Runs a graph through the start's own loader, in a fresh temporary folder.</summary>
    public sealed class GraphHarness : IDisposable
    {
        public GraphHarness()
        {
            Folder = Directory.CreateTempSubdirectory("robobase-test-").FullName;
            Environment.SetEnvironmentVariable("ROBOBASE_DATA", Path.Combine(Folder, "data"));
        }

        public string Folder { get; }

        public string PathOf(string name) => Path.Combine(Folder, name);

        public void WriteLines(string name, params object[] items) =>
            File.WriteAllLines(PathOf(name), items.Select(item => JsonConvert.SerializeObject(item)));

        public JToken[] ReadLines(string name) => File.Exists(PathOf(name))
            ? File.ReadAllLines(PathOf(name)).Where(l => l.Trim('\uFEFF').Length > 0).Select(l => JToken.Parse(l.Trim('\uFEFF'))).ToArray()
            : Array.Empty<JToken>();

        /// <summary>Loads the graph (an anonymous object or JSON text), enables it, waits until done or the timeout, then disables it.</summary>
        public async Task<Graph> RunAsync(object graph, Func<bool> done, int timeoutMs = 10000)
        {
            var file = PathOf("test.graph.json");
            File.WriteAllText(file, graph as string ?? JsonConvert.SerializeObject(graph));
            var loaded = Graph.Load(file);
            using var stop = new CancellationTokenSource();
            var run = loaded.RunAsync(stop.Token);
            var watch = System.Diagnostics.Stopwatch.StartNew();
            while (!done() && watch.ElapsedMilliseconds < timeoutMs && !run.IsCompleted)
                await Task.Delay(50);
            stop.Cancel();
            await run;
            return loaded;
        }

        /// <summary>An input port that receives what the output port sends.</summary>
        public static InputPort<Stamp<T>> Listen<T>(OutputPort<Stamp<T>> output)
        {
            var input = new InputPort<Stamp<T>>();
            output.Connect(input);
            return input;
        }

        /// <summary>The next value on the port, failing after 5 s.</summary>
        public static async Task<T> NextAsync<T>(InputPort<Stamp<T>> port)
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            return (await port.ReadAsync(timeout.Token)).Data;
        }

        public void Dispose()
        {
            try
            {
                Directory.Delete(Folder, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
