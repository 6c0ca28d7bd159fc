/*
 * Plays back a binary recording made by ChannelRecorder, emitting each record at the same offset
 * from StartTime that it had from the first record. Each record is an Int64 millisecond timestamp,
 * an Int32 byte length and that many bytes deserialized to T. OnEnable reads the first timestamp
 * as the time origin and rewinds, and one ExecuteAsync call then streams the whole file, sleeping
 * before each record as needed.
 */
using Norvilin.Robobase.Component.Tools.SerializerData.Tools;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Norvilin.Robobase.Component.Tools.Channel
{
    [Serializable]
    public class ChannelLoader<T> : BaseComponent
    {
        private string _directory;
        private string _fileName;
        private FileStream _fileStream;
        private BinaryReader _reader;
        private long _startTime;
        private long _timeOffset;

        public ChannelLoader()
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
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Enter,
                PropertyName = "StartTime",
                PropertyType = typeof(long),
                Required = true
            });
        }

        protected override void OnEnable()
        {
            _fileName = (string)GetProperty("FileName");
            _directory = (string)GetProperty("Directory");
            _startTime = (long)GetProperty("StartTime");

            // A missing folder or file leaves _fileStream null, and ExecuteAsync then returns
            // without output instead of failing.
            if (!Directory.Exists(_directory))
            {
                return;
            }

            var path = Path.Combine(_directory, _fileName);
            if (!File.Exists(path))
            {
                return;
            }

            _fileStream = new FileStream(path, FileMode.Open, FileAccess.Read);
            _reader = new BinaryReader(_fileStream);

            // An empty file keeps _timeOffset at 0 and the read loop never runs.
            if (_fileStream.Length <= 0)
            {
                return;
            }

            _timeOffset = _reader.ReadInt64();
            // Rewinding puts the first record back in front of the reader so it is also emitted.
            _fileStream.Seek(0, SeekOrigin.Begin);
        }

        public override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            if (_fileStream == null || _reader == null)
            {
                return;
            }

            while (_fileStream.Position < _fileStream.Length && !cancellationToken.IsCancellationRequested)
            {
                try
                {
                    var timestamp = _reader.ReadInt64();
                    var dataLength = _reader.ReadInt32();
                    var datagram = _reader.ReadBytes(dataLength);
                    var data = BinarySerializeUtils.Deserialize<T>(datagram);
                    
                    var delta = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - _startTime;
                    // Example: the first record is at 1000 (the offset) and StartTime is 5000. A
                    // record at 1500 is due 500 ms after start; if now is 5300, delta is 300 and
                    // the loop waits 200 ms. A record already late (wait of 0 or less) is sent at
                    // once.
                    var wait = timestamp - _timeOffset - delta;
                    if (wait > 0)
                    {
                        await Task.Delay((int)wait, cancellationToken);
                    }

                    // BornTime keeps the recorded timestamp rather than the replay time.
                    var stamp = new Stamp<T>() { Data = data, BornTime = timestamp };

                    await Output.WriteAsync(stamp, cancellationToken);
                }
                catch (EndOfStreamException)
                {
                    // A record cut off by the end of the file ends playback quietly.
                    return;
                }
                catch (Exception ex)
                {
                    // Any other failure, including cancellation during Task.Delay or WriteAsync,
                    // is logged and ends playback.
                    Logger.Error(ex);
                    return;
                }
            }
        }

        protected override void OnDisable()
        {
            _reader?.Dispose();
        }

        public OutputPort<Stamp<T>> Output = new OutputPort<Stamp<T>>();
    }
}
