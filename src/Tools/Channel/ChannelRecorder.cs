/*
 * Passes each stamped value from Input to Output and appends it to a binary file as a record made
 * of an Int64 Unix-millisecond timestamp, an Int32 length and the serialized bytes of Data, the
 * layout ChannelLoader replays. The timestamp is the recording time, not the stamp's BornTime.
 */
using Norvilin.Robobase.Component.Tools.SerializerData.Tools;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Norvilin.Robobase.Component.Tools.Channel
{
    [Serializable]
    public class ChannelRecorder<T> : BaseComponent
    {
        private string _directory;
        private string _fileName;
        private FileStream _fileStream;
        private BinaryWriter _writer;
        /// <summary>
        /// Minimum gap between flushes, measured in differences of Time.GetRealTimeInMilliSeconds;
        /// records written in between stay buffered until a later flush or Dispose.
        /// </summary>
        private const long FlushTimeout = 300;
        private long _lastFlushTime;

        public ChannelRecorder()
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
            if (!Directory.Exists(_directory))
                Directory.CreateDirectory(_directory);
            var path = Path.Combine(_directory, _fileName);
            // FileMode.Create truncates an existing file, so every enable starts a new recording.
            _fileStream = new FileStream(path, FileMode.Create, FileAccess.Write);
            _writer = new BinaryWriter(_fileStream);
        }

        public override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            var data = await Input.ReadAsync(cancellationToken);
            await Output.WriteAsync(data, cancellationToken);
            
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var datagram = BinarySerializeUtils.Serialize(data.Data);
            
            _writer.Write(timestamp);
            // The length prefix lets the reader take exactly this record's bytes before the next
            // timestamp.
            _writer.Write(datagram.Length);
            _writer.Write(datagram);
            // Example: after a flush at 1000, writes at 1200 and 1300 stay buffered, since 300 is
            // not greater than FlushTimeout, and a write at 1301 flushes.
            if (Time.GetRealTimeInMilliSeconds() - _lastFlushTime > FlushTimeout)
            {
                _writer.Flush();
                _lastFlushTime = Time.GetRealTimeInMilliSeconds();
            }
        }

        protected override void OnDisable()
        {
            _writer?.Dispose();
        }

        public InputPort<Stamp<T>> Input = new InputPort<Stamp<T>>();
        public OutputPort<Stamp<T>> Output = new OutputPort<Stamp<T>>();
    }
}
