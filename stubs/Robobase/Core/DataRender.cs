// Stand-in of the Robobase host's display: a render logs each value it receives as a JSON line.
using Newtonsoft.Json;

namespace Norvilin.Robobase
{
    public class DataRender<T> : BaseComponent
    {
        public InputPort<Stamp<T>> Input = new InputPort<Stamp<T>>();

        public DataRender(string group, string name, bool visible, bool isArray)
        {
            Group = group;
            Label = name;
            Visible = visible;
            IsArray = isArray;
        }

        public string Group { get; }
        public string Label { get; }
        public bool Visible { get; }
        public bool IsArray { get; }

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var stamp = await Input.ReadAsync(token);
            Logger.Info($"render {Group}/{Label} {JsonConvert.SerializeObject(stamp.Data)}");
        }
    }

    public static class DataRenderFactory
    {
        public static DataRender<T> Make<T>(string group, string name, bool visible = true, bool isArray = false) =>
            new DataRender<T>(group, name, visible, isArray);
    }
}
