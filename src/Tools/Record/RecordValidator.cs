/*
 * Checks that a saved recording is complete and consistent. Validate loads the JSON .info file and
 * confirms that the data and index files it names exist. It then compares the data file's MD5 with
 * the stored hash, rescans the index to recompute the frame count and the first and last
 * timestamps, and compares those too. The first check that fails throws ValidateFailedException
 * with a short reason; on success the parsed RecordInfo is returned. Recorder also uses the MD5
 * helper when it finishes a recording.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace Norvilin.Robobase.Component.Tools.Record
{
    public static class RecordValidator
    {
        public static RecordInfo Validate(string recordName)
        {
            // This is the same default folder that RecordPathUtils.GetDefaultSavePath builds, here
            // built inline.
            var savePath = Path.GetFullPath(Directory.GetCurrentDirectory() + "/../record/");
            return Validate(recordName, savePath);
        }

        private static RecordInfo DeserializeRecordInfo(string fileName)
        {
            if (File.Exists(fileName))
            {
                string json = File.ReadAllText(fileName);
                return JsonConvert.DeserializeObject<RecordInfo>(json);
            }

            // A null result means the info file is missing; Validate turns it into an exception.
            return null;
        }

        public static RecordInfo Validate(string recordName, string savePath)
        {
            var info = DeserializeRecordInfo(RecordPathUtils.GetFilePath(recordName + ".info", savePath));
            if (info == null)
            {
                throw new ValidateFailedException("RecordInfo not found");
            }

            if (!File.Exists(RecordPathUtils.GetFilePath(info.DataFile, savePath)))
            {
                throw new ValidateFailedException("DataFile not found");
            }

            if (!File.Exists(RecordPathUtils.GetFilePath(info.IndexFile, savePath)))
            {
                throw new ValidateFailedException("IndexFile not found");
            }

            var md5 = GetMD5HashFromFile(RecordPathUtils.GetFilePath(info.DataFile, savePath));
            // String Equals is ordinal and case-sensitive, so the stored hash must use the
            // uppercase hex form that GetMD5HashFromFile produces.
            if (!info.Md5.Equals(md5))
            {
                throw new ValidateFailedException("MD5 not match");
            }

            var indexInfo = GetInfoFromIndex(RecordPathUtils.GetFilePath(info.IndexFile, savePath));
            if (indexInfo == null)
            {
                throw new ValidateFailedException("IndexFile not found");
            }

            if (info.FrameCount != indexInfo.FrameCount)
            {
                throw new ValidateFailedException("FrameCount not match");
            }

            if (info.StartTimestamp != indexInfo.StartTimestamp)
            {
                throw new ValidateFailedException("StartTimestamp not match");
            }

            if (info.EndTimestamp != indexInfo.EndTimestamp)
            {
                throw new ValidateFailedException("EndTimestamp not match");
            }

            return info;
        }

        /// <summary>
        /// Each index entry is 20 bytes: an Int64 timestamp, an Int64 data offset and an Int32
        /// length. Entries are read until the stream ends; the first timestamp becomes the start
        /// and the last becomes the end. A 60-byte file gives 3 frames, and an empty file gives 0
        /// frames with both timestamps 0. In a 50-byte file the third entry is cut short, so it is
        /// dropped and the result is 2 frames.
        /// </summary>
        public static RecordInfo GetInfoFromIndex(string fileName)
        {
            if (!File.Exists(fileName))
            {
                return null;
            }

            var info = new RecordInfo();
            var indexReader = new BinaryReader(File.Open(fileName, FileMode.Open));
            long count = 0;
            try
            {
                // The loop ends only when a read hits end of stream, which the empty catch treats
                // as normal completion; finally then closes the reader.
                while (true)
                {
                    long time = indexReader.ReadInt64();
                    if (count == 0)
                    {
                        info.StartTimestamp = time;
                    }

                    indexReader.ReadInt64();
                    indexReader.ReadInt32();
                    count++;
                    info.EndTimestamp = time;
                }
            }
            catch (EndOfStreamException)
            {
            }
            finally
            {
                indexReader.Close();
            }

            info.FrameCount = count;

            return info;
        }

        /// <summary>
        /// Hashes the whole file and renders the 16-byte digest as 32 uppercase hex characters, two
        /// per byte.
        /// </summary>
        public static string GetMD5HashFromFile(string fileName)
        {
            using var md5 = MD5.Create();
            using var stream = File.OpenRead(fileName);
            byte[] hashBytes = md5.ComputeHash(stream);

            var sb = new StringBuilder();
            for (int i = 0; i < hashBytes.Length; i++)
            {
                sb.Append(hashBytes[i].ToString("X2"));
            }

            return sb.ToString();
        }
    }

    /// <summary>
    /// Validate throws this with a message that names the first check that failed.
    /// </summary>
    public class ValidateFailedException : Exception
    {
        public ValidateFailedException()
        {
        }

        public ValidateFailedException(string message) : base(message)
        {
        }

        public ValidateFailedException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
