/*
 * Sits inline on a stamp stream and runs in one of four modes: it forwards stamps, records them to
 * disk while forwarding, replays a recording, or idles. Record, Play and Stop switch modes through
 * EnterState. EnterState pauses the component, clears both port caches and closes the files of the
 * mode being left; leaving Record also hashes the data file and writes the JSON .info file. It
 * then opens the files for the new mode and resumes. ExecuteAsync runs one step of the current
 * mode per call. A recording is a .data file of concatenated serialized payloads plus a .index
 * file of 20-byte entries that RecordValidator can check.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Norvilin.Robobase.Component.Tools.SerializerData.Tools;
using Newtonsoft.Json;

namespace Norvilin.Robobase.Component.Tools.Record
{
    [Serializable]
    public class Recorder<T> : BaseComponent
    {
        /// <summary>
        /// PassThrough is the first member, so an unset _currentStatus starts in pass-through mode.
        /// </summary>
        private enum Status
        {
            PassThrough,
            Record,
            Play,
            Stop
        }

        /// <summary>
        /// Minimum milliseconds between explicit flushes while recording, so buffered writes reach
        /// disk at most about once a second.
        /// </summary>
        private const long FlushTimeout = 1000L;
        private const Status DefaultStatus = Status.PassThrough;

        private Status _currentStatus;
        private string _dataFilePath;
        private string _indexFilePath;
        private string _infoFilePath;
        private BinaryReader _dataReader;
        private BinaryWriter _dataWriter;
        /// <summary>
        /// Used by both modes: the data file stream is written through _dataWriter while recording,
        /// and is seeked and then read through _dataReader while playing.
        /// </summary>
        private FileStream _fileStream;
        private BinaryReader _indexReader;
        private BinaryWriter _indexWriter;
        /// <summary>
        /// Byte offset in the data file where the next payload starts; each index entry stores it.
        /// </summary>
        private long _fileIndex;
        private long _frameCount;
        private long _lastFlushTime;
        private RecordInfo _recordInfo;
        private string _recordName;
        private string _savePath;
        private Stopwatch _playStopWatch = new Stopwatch();
        /// <summary>
        /// The current clock minus the first played frame's recorded time; adding it maps recorded
        /// timestamps onto the current clock.
        /// </summary>
        private long _timeOffset;

        public InputPort<Stamp<T>> Input = new InputPort<Stamp<T>>();
        public OutputPort<Stamp<T>> Output = new OutputPort<Stamp<T>>();

        public Recorder(IComponentLogger NLogger) : base(NLogger)
        {
            RegisterInputPort(Input);
            RegisterOutputPort(Output);

            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Required,
                PropertyName = "RecordName",
                PropertyType = typeof(string),
                Required = true
            });

            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Required,
                PropertyName = "SavePath",
                PropertyType = typeof(string),
                Required = false
            });
        }

        protected override void OnEnable()
        {
            _recordName = (string) GetProperty("RecordName");
            _savePath = (string) GetProperty("SavePath");
            // When SavePath is absent, the default record folder is used; a given path gets a
            // trailing separator, so /data/rec becomes /data/rec/.
            if (_savePath == null)
            {
                _savePath = Path.GetFullPath(Directory.GetCurrentDirectory() + "/../record/");
            }
            else if (!_savePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                _savePath += Path.DirectorySeparatorChar.ToString();
            }

            // The folder is created up front so that the later FileMode.Create calls do not fail
            // on a missing directory.
            if (!Directory.Exists(_savePath))
            {
                Directory.CreateDirectory(_savePath);
            }

            // All three files share RecordName and differ only by extension, which are the names
            // Validate looks for.
            _dataFilePath = RecordPathUtils.GetFilePath(_recordName + ".data", _savePath);
            _indexFilePath = RecordPathUtils.GetFilePath(_recordName + ".index", _savePath);
            _infoFilePath = RecordPathUtils.GetFilePath(_recordName + ".info", _savePath);
        }

        private async Task ExecPassThroughAsync(CancellationToken token)
        {
            var data = await Input.ReadAsync(token);
            await Output.WriteAsync(data, token);
        }

        private async Task ExecRecordAsync(CancellationToken token)
        {
            var data = await Input.ReadAsync(token);
            // Forwarding happens before serializing and writing, so downstream still receives each
            // stamp even if recording it fails.
            await Output.WriteAsync(data, token);
            var bytes = BinarySerializeUtils.Serialize(data.Data);
            try
            {
                _dataWriter.Write(bytes);
                long time = Time.GetTimeInMilliSeconds();
                // Each index entry holds the write time, not the stamp's BornTime, followed by the
                // offset and the length. With payloads of 100 and 40 bytes, the entries hold
                // offsets 0 and 100.
                _indexWriter.Write(time);
                _indexWriter.Write(_fileIndex);
                _indexWriter.Write(bytes.Length);
                _fileIndex += bytes.Length;
                if (_frameCount == 0)
                {
                    _recordInfo.StartTimestamp = time;
                }

                _recordInfo.EndTimestamp = time;

                _frameCount++;
                _recordInfo.FrameCount = _frameCount;
                if (Time.GetRealTimeInMilliSeconds() - _lastFlushTime > FlushTimeout)
                {
                    _dataWriter.Flush();
                    _indexWriter.Flush();
                    _lastFlushTime = Time.GetRealTimeInMilliSeconds();
                }
            }
            catch (Exception e)
            {
                // A failed write is logged and that frame is missing from the recording, but
                // recording continues.
                Logger.Error(e);
            }
        }

        private async Task ExecPlayAsync(CancellationToken token)
        {
            try
            {
                // Timing starts at the beginning of the step, so the spin wait below also counts
                // the time spent reading, deserializing and writing the output.
                _playStopWatch.Restart();
                long dataReadTime = _indexReader.ReadInt64();
                long index = _indexReader.ReadInt64();
                int length = _indexReader.ReadInt32();
                if (_frameCount == 0)
                {
                    // On the first frame the offset aligns recorded time with now. For example, an
                    // entry at 5000 read at clock 9000 gives offset 4000.
                    _timeOffset = Time.GetTimeInMilliSeconds() - dataReadTime;
                }

                _fileStream.Seek(index, SeekOrigin.Begin);
                byte[] data = _dataReader.ReadBytes(length);
                _frameCount++;
                long currentTime = Time.GetTimeInMilliSeconds();
                // How far this frame's recorded time lies ahead of the replay clock. With offset
                // 4000, entry 5030 and clock 9010, this is 20 ms; when replay is behind it is
                // negative and the spin loop is skipped.
                long waitTime = dataReadTime - (currentTime - _timeOffset);

                var stamp = new Stamp<T>
                {
                    Data = BinarySerializeUtils.Deserialize<T>(data),
                    BornTime = currentTime
                };

                await Output.WriteAsync(stamp, token);

                // Busy-waits, keeping this thread occupied, until waitTime has passed since the
                // step began.
                while (_playStopWatch.Elapsed.Ticks < TimeSpan.FromMilliseconds(waitTime).Ticks)
                {
                    Thread.SpinWait(1);
                }
            }
            catch (EndOfStreamException)
            {
                // Running out of index entries, including hitting a partial final entry, ends
                // playback by switching to Stop, which closes the files.
                Stop();
            }
        }

        public override async Task ExecuteAsync(CancellationToken token)
        {
            // Stop mode returns at once without reading input.
            if (_currentStatus == Status.Stop)
            {
                return;
            }

            if (_currentStatus == Status.PassThrough)
            {
                await ExecPassThroughAsync(token);
                return;
            }

            if (_currentStatus == Status.Record)
            {
                await ExecRecordAsync(token);
                return;
            }

            if (_currentStatus == Status.Play)
            {
                await ExecPlayAsync(token);
                return;
            }
        }

        public void Record()
        {
            EnterState(Status.Record);
        }

        public void Play()
        {
            EnterState(Status.Play);
        }

        public void Stop()
        {
            EnterState(Status.Stop);
        }

        private void EnterState(Status nextStatus)
        {
            Pause();
            Output.CleanCache();
            Input.CleanCache();
            // Leaving a mode closes its files and entering a mode reopens them, so calling Record
            // while already recording finalizes the current recording and starts a new, empty one.
            if (_currentStatus == Status.Play)
            {
                _fileStream.Close();
                _dataReader.Close();
                _indexReader.Close();
            }

            if (_currentStatus == Status.Record)
            {
                _dataWriter.Close();
                _indexWriter.Close();
                _fileStream.Close();
                // The hash is taken after the writers are closed, so it covers every byte they had
                // buffered.
                string md5 = RecordValidator.GetMD5HashFromFile(_dataFilePath);
                _recordInfo.Md5 = md5;
                SerializeRecordInfo(_infoFilePath, _recordInfo);
            }

            if (nextStatus == Status.Record)
            {
                _recordInfo = new RecordInfo();
                // FileMode.Create truncates any existing recording with the same name.
                _fileStream = new FileStream(_dataFilePath, FileMode.Create);
                _dataWriter = new BinaryWriter(_fileStream);
                _indexWriter = new BinaryWriter(File.Open(_indexFilePath, FileMode.Create));
                _fileIndex = 0;
                _frameCount = 0;
                _recordInfo.DataFile = _recordName + ".data";
                _recordInfo.IndexFile = _recordName + ".index";
            }

            if (nextStatus == Status.Play)
            {
                _fileStream = new FileStream(_dataFilePath, FileMode.Open);
                _dataReader = new BinaryReader(_fileStream);
                _indexReader = new BinaryReader(File.Open(_indexFilePath, FileMode.Open));
                // Resetting the frame count makes the first played frame set _timeOffset again.
                _frameCount = 0;
            }

            _currentStatus = nextStatus;
            Resume();
        }

        /// <summary>
        /// Writes RecordInfo as indented JSON, the form RecordValidator reads back.
        /// </summary>
        public static void SerializeRecordInfo(string fileName, RecordInfo record)
        {
            string json = JsonConvert.SerializeObject(record, Formatting.Indented);
            File.WriteAllText(fileName, json);
        }
    }
}
