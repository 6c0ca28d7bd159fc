/*
 * Metadata for one recording: file names, data MD5, frame count and first and last timestamps.
 */
namespace Norvilin.Robobase.Component.Tools.Record
{
    public class RecordInfo
    {
        public string DataFile;
        public long EndTimestamp;
        public long FrameCount;
        public string IndexFile;
        public string Md5;
        public long StartTimestamp;
    }
}
