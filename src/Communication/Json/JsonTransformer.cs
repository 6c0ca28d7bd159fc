/*
 * Serializes each incoming value to JSON text, handling one input item per execution. The output
 * stamp keeps the input's BornTime so the text stays tied to when the data was produced.
 */
using Newtonsoft.Json;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Norvilin.Robobase.Component.Communication.Json
{
    [Serializable]
    public class JsonTransformer<T> : BaseComponent
    {
        public InputPort<Stamp<T>> Input = new InputPort<Stamp<T>>();

        /// <summary>
        ///     组件的输出.
        /// </summary>
        public OutputPort<Stamp<string>> Output = new OutputPort<Stamp<string>>();

        /// <summary>
        /// TypeNameHandling.Objects makes Json.NET add a "$type" property naming the .NET type to
        /// every serialized object. A reader using matching settings can then rebuild the exact
        /// type. Primitive values and arrays get no such property.
        /// </summary>
        private JsonSerializerSettings settings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.Objects
        };

        /// <summary>
        ///     组件的执行代码.
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        public override async Task ExecuteAsync(CancellationToken token)
        {
            var stamp = await Input.ReadAsync(token);
            var json= JsonConvert.SerializeObject(stamp.Data, settings);

            await Output.WriteAsync(new Stamp<string>
            {
                BornTime = stamp.BornTime,
                Data = json
            }, token);
        }
    }
}
