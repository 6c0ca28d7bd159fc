/*
 * Passes each stamped value from Input to Output unchanged and appends its Data as one JSON line
 * to a file, the format ChannelJsonLoader reads back. The stamp itself is not written, so a replay
 * gets new stamps.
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
    public class ChannelJsonRecorder<T> : BaseComponent
    {
        private string _directory;
        private string _fileName;
        private StreamWriter _writer;

        public ChannelJsonRecorder()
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
            // Creates the folder if needed; the file is then opened with append set to false, so
            // each enable starts the file empty.
            if (!Directory.Exists(_directory))
                Directory.CreateDirectory(_directory);
            string path = Path.Combine(_directory, _fileName);
            _writer = new StreamWriter(path, false, Encoding.UTF8);
        }

        public override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            var data = await Input.ReadAsync(cancellationToken);
            // The value is forwarded before it is written, so an exception from serialization or
            // the file still leaves it delivered downstream.
            await Output.WriteAsync(data, cancellationToken);

            string jsonLine = JsonConvert.SerializeObject(data.Data);
            await _writer.WriteLineAsync(jsonLine);
            // Flushing after each line keeps the file complete up to the last value even if
            // OnDisable never runs.
            await _writer.FlushAsync(); 
        }

        protected override void OnDisable()
        {
            _writer?.Dispose();
        }

        public InputPort<Stamp<T>> Input = new InputPort<Stamp<T>>();
        public OutputPort<Stamp<T>> Output = new OutputPort<Stamp<T>>();
    }
}
