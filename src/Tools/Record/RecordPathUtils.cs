/*
 * Builds absolute paths for record files by joining a directory and a file name, and adds a
 * trailing separator to the directory when it has none.
 */
using System.IO;

namespace Norvilin.Robobase.Component.Tools.Record
{
    public static class RecordPathUtils
    {
        public static string GetFilePath(string fileName)
        {
            var savePath = GetDefaultSavePath();
            return GetFilePath(fileName, savePath);
        }

        public static string GetFilePath(string fileName, string savePath)
        {
            return Path.GetFullPath(JustifySeparatorChar(savePath) + fileName);
        }

        private static string JustifySeparatorChar(string path)
        {
            // Without the separator, savePath rec and name a.data would join as reca.data.
            if (!path.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                path += Path.DirectorySeparatorChar.ToString();
            }

            return path;
        }

        public static string GetDefaultSavePath()
        {
            // The default is a record folder beside the working directory; for example, /app/bin
            // resolves to /app/record/.
            return Path.GetFullPath(Directory.GetCurrentDirectory() + "/../record/");
        }
    }
}
