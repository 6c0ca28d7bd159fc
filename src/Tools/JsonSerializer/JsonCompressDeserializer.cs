/*
 * Turns one gzip-compressed UTF-8 JSON byte stamp into a stamp of T on each call, reversing what
 * JsonCompressSerializer produces. The bytes are fully decompressed into memory and decoded. They
 * are then parsed with the shared JsonSerializerUtils.Settings, so any $type hints written on the
 * serializing side are resolved the same way.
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
    public class JsonCompressDeserializer<T> : BaseComponent
    {
        public InputPort<Stamp<byte[]>> Input = new InputPort<Stamp<byte[]>>();
        public OutputPort<Stamp<T>> Output = new OutputPort<Stamp<T>>();

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var recStamp = await Input.ReadAsync(token);
            var recBytes = recStamp.Data;
            byte[] buffer;
            using (var sourceStream = new MemoryStream(recBytes))
            {
                using (var gStream = new GZipStream(sourceStream, CompressionMode.Decompress))
                {
                    using (var outputStream = new MemoryStream())
                    {
                        // The decompressed size is not known ahead of time, so the data is copied
                        // into a growable MemoryStream and then flattened to an array.
                        await gStream.CopyToAsync(outputStream);
                        buffer = outputStream.ToArray();
                    }
                }
            }
            var jsonString = System.Text.Encoding.UTF8.GetString(buffer);
            // A JSON literal null gives default(T). Bytes that are not valid gzip, or text that is
            // not valid JSON for T, throw out of ExecuteAsync.
            var jsonData = JsonConvert.DeserializeObject<T>(jsonString, JsonSerializerUtils.Settings);
            // StampFactory.Make builds the outgoing stamp, so the incoming BornTime is not copied
            // here.
            Stamp<T> outputStamp = StampFactory.Make(jsonData);
            await Output.WriteAsync(outputStamp, token);
        }
    }
}
