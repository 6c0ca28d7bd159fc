/*
 * Parses one stamp of raw UTF-8 JSON bytes into a T on each call, using the shared settings, and
 * emits the result. No decompression is applied, so it reads JsonSerializer's format rather than
 * the compressed one.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using Norvilin.Robobase.Component;
using Newtonsoft.Json;

namespace Norvilin.Robobase.Component.Tools.JsonSerializer
{
    [Serializable()]
    public class JsonDeserializer<T>:BaseComponent
    {
       public InputPort<Stamp<byte[]>> Input= new InputPort<Stamp<byte[]>>();
       public OutputPort<Stamp<T>> Output= new OutputPort<Stamp<T>>();

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var recStamp = await Input.ReadAsync(token);
            var recBytes = recStamp.Data;
            var jsonString = Encoding.UTF8.GetString(recBytes);
            var jsonData = JsonConvert.DeserializeObject<T>(jsonString, JsonSerializerUtils.Settings);
            // The outgoing stamp comes from StampFactory.Make, so recStamp.BornTime is not carried
            // across.
            Stamp<T> outputStamp = StampFactory.Make(jsonData);
            await Output.WriteAsync(outputStamp,token);
        }
    }
}
