/*
 * Serializes one T stamp to JSON on each call, using the shared settings. The JSON is UTF-8
 * encoded and gzip-compressed, and the bytes are forwarded with the input's BornTime so that
 * JsonCompressDeserializer can reverse the process.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using System.IO;
using System.IO.Compression;
using Norvilin.Robobase.Component;
using Newtonsoft.Json;

namespace Norvilin.Robobase.Component.Tools.JsonSerializer
{
    [Serializable()]
    public class JsonCompressSerializer<T> : BaseComponent
    {
        public InputPort<Stamp<T>> Input = new InputPort<Stamp<T>>();
        public OutputPort<Stamp<byte[]>> Output = new OutputPort<Stamp<byte[]>>();

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var recStamp = await Input.ReadAsync(token);
            var jsonString = JsonConvert.SerializeObject(recStamp.Data, JsonSerializerUtils.Settings);
            var bytes = Encoding.UTF8.GetBytes(jsonString);
            byte[] outputBytes;
            using (var outputStream = new MemoryStream())
            {
                using (var gStream = new GZipStream(outputStream, CompressionMode.Compress))
                    await gStream.WriteAsync(bytes, 0, bytes.Length,token);
                // The GZipStream has to be disposed before ToArray, because disposal writes the
                // final compressed block and the gzip trailer. Disposing it also closes
                // outputStream, but MemoryStream.ToArray still works on a closed stream.
                outputBytes = outputStream.ToArray();
            }
            Stamp<byte[]> outputStamp=new Stamp<byte[]>() { BornTime = recStamp.BornTime, Data = outputBytes };
            await Output.WriteAsync(outputStamp, token);
        }
    }
}
