// The start: a console stand-in of the Robobase host. It loads a graph file (components, their
// properties and extra ports, and connections), enables it in simulator or hardware mode, runs it
// for the given seconds or until Ctrl-C, then disables everything.
using System.Reflection;
using Newtonsoft.Json.Linq;
using Norvilin.Robobase;

namespace Norvilin.Robobase.Host
{
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: robobase-host <graph.json>");
                return 2;
            }
            try
            {
                var graph = Graph.Load(args[0]);
                using var stop = new CancellationTokenSource();
                Console.CancelKeyPress += (_, e) =>
                {
                    e.Cancel = true;
                    stop.Cancel();
                };
                await graph.RunAsync(stop.Token);
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"error: {e.Message}");
                return 1;
            }
        }
    }

    /// <summary>A loaded graph: its components in file order, connected and ready to enable.</summary>
    public class Graph
    {
        private readonly Dictionary<string, BaseComponent> _components = new Dictionary<string, BaseComponent>();

        public double Seconds { get; private set; }
        public IReadOnlyDictionary<string, BaseComponent> Components => _components;

        public static Graph Load(string path)
        {
            var json = JObject.Parse(File.ReadAllText(path));
            var graph = new Graph { Seconds = json.Value<double?>("seconds") ?? 0 };
            BaseComponent.Mode = Enum.Parse<RunMode>(json.Value<string>("mode") ?? "simulator", true);
            var userData = json.Value<string>("userdata");
            if (userData != null) UserDataManager.Instance.Load(Path.GetFullPath(userData));

            foreach (var item in json["components"] ?? new JArray())
                graph.AddComponent((JObject)item);
            foreach (var connection in json["connections"] ?? new JArray())
                graph.Connect((string)connection[0], (string)connection[1]);
            return graph;
        }

        private void AddComponent(JObject item)
        {
            var id = (string)item["id"] ?? throw new InvalidDataException("a component has no id");
            var type = TypeNames.Resolve((string)item["type"]);
            if (!typeof(BaseComponent).IsAssignableFrom(type))
                throw new InvalidDataException($"{id}: {type} is not a component");
            var component = Create(type, id, (JArray)item["args"] ?? new JArray());
            component.Id = id;
            foreach (var property in (JObject)item["properties"] ?? new JObject())
                component.SetProperty(property.Key, ToValue(property.Value));
            foreach (JObject spec in item["ports"] ?? new JArray())
                AddPort(component, spec);
            _components.Add(id, component);
        }

        /// <summary>Calls the constructor that takes the "args" given; a logger argument is made here.</summary>
        private static BaseComponent Create(System.Type type, string id, JArray args)
        {
            foreach (var constructor in type.GetConstructors())
            {
                var parameters = constructor.GetParameters();
                var rest = parameters.SkipWhile(p => p.ParameterType == typeof(IComponentLogger)).ToArray();
                if (rest.Length != args.Count) continue;
                var values = parameters.Take(parameters.Length - rest.Length)
                    .Select(_ => (object)new global::TestKit.NLogComponentLogger(id))
                    .Concat(rest.Select((p, i) => args[i].ToObject(p.ParameterType)));
                return (BaseComponent)constructor.Invoke(values.ToArray());
            }
            throw new InvalidDataException($"{id}: {type.Name} has no constructor for {args.Count} argument(s)");
        }

        /// <summary>An extra port: { "name", "input": true|false, "type", "properties" }.</summary>
        private static void AddPort(BaseComponent component, JObject spec)
        {
            var stamp = typeof(Stamp<>).MakeGenericType(TypeNames.Resolve((string)spec["type"]));
            var input = spec.Value<bool?>("input") ?? false;
            var port = (BasePort)Activator.CreateInstance((input ? typeof(InputPort<>) : typeof(OutputPort<>)).MakeGenericType(stamp));
            port.Name = (string)spec["name"];
            foreach (var property in (JObject)spec["properties"] ?? new JObject())
                port.SetProperty(property.Key, ToValue(property.Value));
            if (input) component.AddInputPort(port);
            else component.AddOutputPort(port);
        }

        private static object ToValue(JToken token) => token.Type switch
        {
            JTokenType.Integer => (long)token is >= int.MinValue and <= int.MaxValue ? (int)token : (long)token,
            JTokenType.Float => (double)token,
            JTokenType.String => (string)token,
            JTokenType.Boolean => (bool)token,
            JTokenType.Null => null,
            _ => token
        };

        private BasePort FindPort(string reference, bool output)
        {
            var dot = reference.IndexOf('.');
            if (dot < 0 || !_components.TryGetValue(reference[..dot], out var component))
                throw new InvalidDataException($"no component for port '{reference}'");
            var name = reference[(dot + 1)..];
            var member = component.GetType().GetMember(name, BindingFlags.Public | BindingFlags.Instance).FirstOrDefault();
            var port = member switch
            {
                FieldInfo field => field.GetValue(component) as BasePort,
                PropertyInfo property => property.GetValue(component) as BasePort,
                _ => (output ? component.OutputPorts : component.InputPorts).FirstOrDefault(p => p.Name == name)
            };
            return port ?? throw new InvalidDataException($"no port '{reference}'");
        }

        private void Connect(string from, string to)
        {
            var output = FindPort(from, true);
            var input = FindPort(to, false);
            var connect = output.GetType().GetMethod("Connect");
            if (connect == null || !connect.GetParameters()[0].ParameterType.IsInstanceOfType(input))
                throw new InvalidDataException($"cannot connect {from} ({output.GetType().Name}) to {to} ({input.GetType().Name})");
            connect.Invoke(output, new object[] { input });
        }

        /// <summary>Enables every component, waits for the graph's seconds or the token, then disables all.</summary>
        public async Task RunAsync(CancellationToken token)
        {
            var enabled = new List<BaseComponent>();
            try
            {
                foreach (var component in _components.Values)
                {
                    component.Enable = true;
                    enabled.Add(component);
                }
                try
                {
                    await Task.Delay(Seconds > 0 ? TimeSpan.FromSeconds(Seconds) : Timeout.InfiniteTimeSpan, token);
                }
                catch (OperationCanceledException)
                {
                }
            }
            finally
            {
                for (var i = enabled.Count - 1; i >= 0; i--)
                    enabled[i].Enable = false;
            }
        }
    }

    /// <summary>Finds types by full name across the loaded assemblies, with generic arguments in &lt;&gt; and [] arrays.</summary>
    public static class TypeNames
    {
        private static readonly Dictionary<string, System.Type> Aliases = new Dictionary<string, System.Type>
        {
            ["bool"] = typeof(bool), ["byte"] = typeof(byte), ["int"] = typeof(int), ["long"] = typeof(long),
            ["float"] = typeof(float), ["double"] = typeof(double), ["string"] = typeof(string)
        };

        public static System.Type Resolve(string name)
        {
            var position = 0;
            var type = Parse(name.Replace(" ", ""), ref position);
            if (position != name.Replace(" ", "").Length) throw new InvalidDataException($"bad type name '{name}'");
            return type;
        }

        private static System.Type Parse(string text, ref int position)
        {
            var start = position;
            while (position < text.Length && !"<>,[".Contains(text[position])) position++;
            var name = text[start..position];
            var arguments = new List<System.Type>();
            if (position < text.Length && text[position] == '<')
            {
                do
                {
                    position++;
                    arguments.Add(Parse(text, ref position));
                } while (text[position] == ',');
                position++;
            }
            var type = arguments.Count == 0 ? Find(name) : Find($"{name}`{arguments.Count}").MakeGenericType(arguments.ToArray());
            while (position + 1 < text.Length && text[position] == '[' && text[position + 1] == ']')
            {
                type = type.MakeArrayType();
                position += 2;
            }
            return type;
        }

        private static System.Type Find(string name)
        {
            if (Aliases.TryGetValue(name, out var alias)) return alias;
            var assemblies = AppDomain.CurrentDomain.GetAssemblies()
                .Prepend(typeof(Norvilin.Robobase.Component.Tools.Channel.ChannelJsonLoader<>).Assembly);
            return assemblies.Select(a => a.GetType(name)).FirstOrDefault(t => t != null)
                   ?? System.Type.GetType(name)
                   ?? throw new InvalidDataException($"unknown type '{name}'");
        }
    }
}
