/*
 * Serializes one T stamp per call to uncompressed UTF-8 JSON bytes with
 * JsonSerializerUtils.Settings. It keeps the input's BornTime in the byte stamp, and
 * JsonDeserializer reads this format back.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.Component;
using Newtonsoft.Json;
using Newtonsoft.Json.Bson;
using System.Text;

namespace Norvilin.Robobase.Component.Tools.JsonSerializer
{
    [Serializable()]
    public class JsonSerializer<T>:BaseComponent
    {
       public InputPort<Stamp<T>> Input=new InputPort<Stamp<T>>();
       public OutputPort<Stamp<byte[]>> Output = new OutputPort<Stamp<byte[]>>();

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var recStamp = await Input.ReadAsync(token);
            // A null Data serializes to the text null, which deserializes back to default(T).
            var jsonString = JsonConvert.SerializeObject(recStamp.Data, JsonSerializerUtils.Settings);
            var jsonBytes = Encoding.UTF8.GetBytes(jsonString);
            var outputStamp = new Stamp<byte[]>() { BornTime = recStamp.BornTime, Data = jsonBytes };
            await Output.WriteAsync(outputStamp,token);
        }
    }
}
