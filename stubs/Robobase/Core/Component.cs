// Stand-in of the Robobase host SDK and runtime: components, groups, properties with "{key}"
// placeholders, simulator and hardware modes, and the execution loop.
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Norvilin.Robobase
{
    public enum RunMode
    {
        Simulator,
        Hardware
    }

    [Serializable]
    public abstract class BaseComponent : IDisposable
    {
        private static int _count;
        private static readonly Regex Placeholder = new Regex(@"^\{([^{}]+)\}$");

        /// <summary>The mode the host runs in; components flagged for the other mode stay off.</summary>
        public static RunMode Mode { get; set; } = RunMode.Simulator;

        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>();
        private readonly Dictionary<string, object> _resolved = new Dictionary<string, object>();
        private IComponentLogger _logger;
        private bool _enabled;
        // Set while OnEnable runs; cleared when the component turns itself off there.
        private bool _enabling;
        private Task _loop;
        private TaskCompletionSource<bool> _resume;
        private CancellationTokenSource _round;
        private readonly ManualResetEventSlim _idle = new ManualResetEventSlim(true);
        private static readonly AsyncLocal<BaseComponent> Running = new AsyncLocal<BaseComponent>();

        protected CancellationTokenSource _globalTokenSource;
        protected readonly List<BasePort> _inputPorts = new List<BasePort>();
        protected readonly List<BasePort> _outputPorts = new List<BasePort>();

        protected BaseComponent()
        {
            Id = GetType().Name.Split('`')[0] + "#" + Interlocked.Increment(ref _count);
            CollectPorts();
        }

        protected BaseComponent(IComponentLogger logger) : this() => _logger = logger;

        protected BaseComponent(IComponentLogger logger, string id) : this(logger) => Id = id;

        public string Id { get; set; }
        public bool IsRequireSimulator { get; set; }
        public bool IsRequireHardware { get; set; }
        public List<Constraint> Constraints { get; } = new List<Constraint>();
        /// <summary>The group this component was added to, if any.</summary>
        public GroupComponent Parent { get; internal set; }

        protected IComponentLogger Logger => _logger ??= new global::TestKit.NLogComponentLogger(Id);

        public IReadOnlyList<BasePort> InputPorts
        {
            get { CollectPorts(); return _inputPorts; }
        }

        public IReadOnlyList<BasePort> OutputPorts
        {
            get { CollectPorts(); return _outputPorts; }
        }

        /// <summary>Whether this component takes part in the current mode.</summary>
        public bool IsInMode => !(IsRequireSimulator && Mode != RunMode.Simulator) &&
                                !(IsRequireHardware && Mode != RunMode.Hardware);

        public bool Enable
        {
            get => _enabled;
            set
            {
                if (_enabling && !value) _enabling = false;
                if (value == _enabled) return;
                if (value) EnableCore();
                else DisableCore();
            }
        }

        public void SetProperty(string name, object value) => _properties[name] = value;

        public object GetProperty(string name)
        {
            if (_resolved.TryGetValue(name, out var value)) return value;
            return _properties.TryGetValue(name, out value) ? value : null;
        }

        public T GetProperty<T>(string name) => (T)GetProperty(name);

        /// <summary>The value as it was set, before placeholders are resolved.</summary>
        internal bool TryGetRawProperty(string name, out object value) => _properties.TryGetValue(name, out value);

        protected void RegisterInputPort(BasePort port) => AddPort(_inputPorts, port, null);
        protected void RegisterOutputPort(BasePort port) => AddPort(_outputPorts, port, null);
        protected void RegisterInputPort<T>(InputPort<Stamp<T>> port) => AddPort(_inputPorts, port, null);
        protected void RegisterOutputPort<T>(OutputPort<Stamp<T>> port) => AddPort(_outputPorts, port, null);

        /// <summary>Adds ports beyond the declared ones, such as the parameterized ports of a decoder.</summary>
        public void AddInputPort(BasePort port) => AddPort(_inputPorts, port, null);
        public void AddOutputPort(BasePort port) => AddPort(_outputPorts, port, null);

        public void AddOutputPort<T>(IEnumerable<OutputPort<Stamp<T>>> ports)
        {
            foreach (var port in ports) AddPort(_outputPorts, port, null);
        }

        private static void AddPort(List<BasePort> ports, BasePort port, string name)
        {
            if (port == null) return;
            port.Name ??= name ?? port.Id;
            if (!ports.Contains(port)) ports.Add(port);
        }

        /// <summary>Picks up the public port fields and properties the class declares.</summary>
        private void CollectPorts()
        {
            const BindingFlags flags = BindingFlags.Public | BindingFlags.Instance;
            foreach (var field in GetType().GetFields(flags).Where(f => typeof(BasePort).IsAssignableFrom(f.FieldType)))
                AddDeclared(field.Name, field.GetValue(this) as BasePort);
            foreach (var property in GetType().GetProperties(flags).Where(p =>
                         typeof(BasePort).IsAssignableFrom(p.PropertyType) && p.GetIndexParameters().Length == 0))
                AddDeclared(property.Name, property.GetValue(this) as BasePort);
        }

        private void AddDeclared(string name, BasePort port)
        {
            if (port == null) return;
            port.Name ??= name;
            AddPort(port.IsInput ? _inputPorts : _outputPorts, port, null);
        }

        protected virtual void OnEnable()
        {
        }

        protected virtual void OnDisable()
        {
        }

        public virtual Task ExecuteAsync(CancellationToken token) => Task.Delay(Timeout.Infinite, token);

        protected virtual void EnableCore()
        {
            if (!IsInMode) return;
            ResolveProperties();
            CollectPorts();
            _globalTokenSource = new CancellationTokenSource();
            _enabling = true;
            try
            {
                OnEnable();
            }
            catch (Exception e)
            {
                _enabling = false;
                Logger.Error($"{Id}: enable failed: {e.Message}");
                _globalTokenSource?.Cancel();
                throw;
            }
            if (!_enabling)
            {
                _globalTokenSource.Cancel();
                return;
            }
            _enabling = false;
            _enabled = true;
            var token = _globalTokenSource.Token;
            _loop = Task.Run(() => RunAsync(token));
        }

        protected virtual void DisableCore()
        {
            _enabled = false;
            _globalTokenSource?.Cancel();
            _resume?.TrySetResult(true);
            try
            {
                _loop?.Wait(TimeSpan.FromMilliseconds(500));
            }
            catch (AggregateException)
            {
            }
            OnDisable();
        }

        private async Task RunAsync(CancellationToken token)
        {
            Running.Value = this;
            var round = _round = CancellationTokenSource.CreateLinkedTokenSource(token);
            while (!token.IsCancellationRequested)
            {
                var resume = _resume;
                if (resume != null) await resume.Task;
                if (token.IsCancellationRequested) break;
                // A round that ends without waiting (a polling loop) does not hold its thread: the
                // next round queues behind the other components' work.
                await Task.Yield();
                if (round.IsCancellationRequested) round = _round = CancellationTokenSource.CreateLinkedTokenSource(token);
                _idle.Reset();
                try
                {
                    if (Volatile.Read(ref _resume) == null) await ExecuteAsync(round.Token);
                }
                catch (Exception) when (token.IsCancellationRequested)
                {
                    break;
                }
                catch (OperationCanceledException) when (round.IsCancellationRequested)
                {
                }
                catch (Exception e)
                {
                    Logger.Error($"{Id}: {e}");
                    break;
                }
                finally
                {
                    _idle.Set();
                }
            }
        }

        /// <summary>
        /// Cancels the running round and holds the execution loop until Resume; called from outside
        /// the loop, it returns once the round has ended.
        /// </summary>
        public void Pause()
        {
            Interlocked.CompareExchange(ref _resume, new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously), null);
            _round?.Cancel();
            if (Running.Value != this) _idle.Wait(TimeSpan.FromSeconds(2));
        }

        public void Resume() => Interlocked.Exchange(ref _resume, null)?.TrySetResult(true);

        /// <summary>
        /// Replaces each "{key}" value by the nearest enclosing group's property "key", else the user
        /// data, and converts every value to the type its constraint names.
        /// </summary>
        private void ResolveProperties()
        {
            _resolved.Clear();
            foreach (var pair in _properties)
                _resolved[pair.Key] = Resolve(pair.Value, Parent);
            foreach (var constraint in Constraints.Where(c => c.PropertyName != null && !c.IsPortProperty))
            {
                if (_resolved.TryGetValue(constraint.PropertyName, out var value) && value != null)
                {
                    if (constraint.PropertyType != null)
                        _resolved[constraint.PropertyName] = ConvertTo(value, constraint.PropertyType, constraint.PropertyName);
                }
                else if (constraint.Required)
                {
                    throw new InvalidOperationException(
                        $"Component {Id}: required property '{constraint.PropertyName}' is missing");
                }
            }
        }

        private object Resolve(object value, GroupComponent scope)
        {
            if (value is not string text) return value;
            var match = Placeholder.Match(text);
            if (!match.Success) return value;
            var key = match.Groups[1].Value;
            for (var group = scope; group != null; group = group.Parent)
                if (group.TryGetRawProperty(key, out var groupValue))
                    return Resolve(groupValue, group.Parent);
            var userValue = UserDataManager.Instance.UserData.GetUserData(key);
            if (userValue == null)
                throw new InvalidOperationException($"Component {Id}: no value for placeholder '{text}'");
            return userValue;
        }

        private object ConvertTo(object value, System.Type type, string name)
        {
            var target = Nullable.GetUnderlyingType(type) ?? type;
            try
            {
                if (target.IsInstanceOfType(value)) return value;
                if (value is JToken token) return FromJson(token, target);
                if (target.IsEnum)
                    return value is string s ? Enum.Parse(target, s, true) : Enum.ToObject(target, value);
                if (value is string address && target == typeof(System.Net.IPAddress))
                    return System.Net.IPAddress.Parse(address);
                if (value is string typeName && target == typeof(System.Type))
                    return System.Type.GetType(typeName, true);
                if (value is string text && target != typeof(string))
                {
                    if (target.IsPrimitive || target == typeof(decimal))
                        return System.Convert.ChangeType(text, target, CultureInfo.InvariantCulture);
                    return text.TrimStart().StartsWith('{') || text.TrimStart().StartsWith('[')
                        ? FromJson(JToken.Parse(text), target)
                        : new JValue(text).ToObject(target);
                }
                if (value is IConvertible && (target.IsPrimitive || target == typeof(decimal) || target == typeof(string)))
                    return System.Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
                return JToken.FromObject(value).ToObject(target);
            }
            catch (Exception e) when (e is not InvalidOperationException)
            {
                throw new InvalidOperationException(
                    $"Component {Id}: property '{name}' value '{value}' is not a {type.Name}", e);
            }
        }

        /// <summary>An object from JSON; a class with several constructors and no parameterless one is filled in member by member.</summary>
        private static object FromJson(JToken token, System.Type target)
        {
            if (token is not JObject || !target.IsClass || target.GetConstructor(System.Type.EmptyTypes) != null ||
                target.GetConstructors().Length < 2)
                return token.ToObject(target);
            var value = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(target);
            using var reader = token.CreateReader();
            Newtonsoft.Json.JsonSerializer.CreateDefault().Populate(reader, value);
            return value;
        }

        public virtual void Dispose()
        {
            if (_enabled) DisableCore();
            _globalTokenSource?.Dispose();
            _globalTokenSource = null;
        }
    }

    /// <summary>A component made of other components; enabling it enables them.</summary>
    [Serializable]
    public class GroupComponent : BaseComponent
    {
        protected readonly List<BaseComponent> _components = new List<BaseComponent>();

        public GroupComponent()
        {
        }

        public GroupComponent(IComponentLogger logger) : base(logger)
        {
        }

        public GroupComponent(IComponentLogger logger, string id) : base(logger, id)
        {
        }

        public IReadOnlyList<BaseComponent> Components => _components;

        public void Add(BaseComponent component)
        {
            component.Parent = this;
            if (!_components.Contains(component)) _components.Add(component);
        }

        protected override void EnableCore()
        {
            if (!IsInMode) return;
            base.EnableCore();
            if (!Enable) return;
            var started = new List<BaseComponent>();
            try
            {
                foreach (var component in _components.ToArray())
                {
                    if (component.Parent != this) component.Parent = this;
                    component.Enable = true;
                    started.Add(component);
                }
            }
            catch
            {
                foreach (var component in started) component.Enable = false;
                base.DisableCore();
                throw;
            }
        }

        protected override void DisableCore()
        {
            foreach (var component in Enumerable.Reverse(_components)) component.Enable = false;
            base.DisableCore();
        }
    }
}
