/*
 * Replays a text file of one JSON document per line, the format ChannelJsonRecorder writes, by
 * deserializing one line into T per ExecuteAsync call and sending it out with a fresh stamp.
 * OnEnable opens the file and OnDisable closes it, so ExecuteAsync relies on OnEnable having run.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Norvilin.Robobase.Component.Tools.Channel
{
    [Serializable]
    public class ChannelJsonLoader<T> : BaseComponent
    {
        private string _directory;
        private string _fileName;
        private StreamReader _reader;

        public ChannelJsonLoader()
        {
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Enter,
                PropertyName = "FileName",
                PropertyType = typeof(string),
                Required = true
            });
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Enter,
                PropertyName = "Directory",
                PropertyType = typeof(string),
                Required = true
            });
        }
        protected override void OnEnable()
        {
            _fileName = (string)GetProperty("FileName");
            _directory = (string)GetProperty("Directory");
            var path = Path.Combine(_directory, _fileName);
            // A missing file makes enabling fail with a FileNotFoundException that carries the
            // combined path.
            if (!System.IO.File.Exists(path))
                throw new FileNotFoundException("无法找到指定文件: " + path);

            _reader = new StreamReader(path, Encoding.UTF8);
        }

        public override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            string line = await _reader.ReadLineAsync();
            if (line == null)
            {
                // At end of file the call parks until cancellation instead of returning at once,
                // so repeated calls do not spin; on cancellation Task.Delay throws
                // TaskCanceledException.
                await Task.Delay(Timeout.InfiniteTimeSpan, cancellationToken);
                return;
            }
            T data = JsonConvert.DeserializeObject<T>(line);
            await Output.WriteAsync(StampFactory.Make(data), cancellationToken);
        }

        protected override void OnDisable()
        {
            _reader?.Dispose();
        }

        public OutputPort<Stamp<T>> Output = new OutputPort<Stamp<T>>();
    }
}
