/*
 * Holds the messages exchanged with FolderOperator: FileList carries scan results, and
 * PathOperation describes one request built through its factory methods, each of which sets only
 * the fields its operation uses.
 */
using System;

namespace Norvilin.Robobase.Component.Tools.FileOperate.DataType
{
    [Serializable]
    public class FileList
    {
        /// <summary>
        /// Paths relative to Folder, as FolderOperator fills them after a scan.
        /// </summary>
        public string[] Files;
        public string Folder;

        public FileList(string[] files, string folder)
        {
            Files = files;
            Folder = folder;
        }
    }

    [Serializable]
    public class PathOperation
    {
        /// <summary>
        /// The operation decides which of the other properties FolderOperator reads.
        /// </summary>
        public FileOperation Operation { get; set; }
        public string OldName { get; set; }
        public string NewName { get; set; }
        public bool RemoveAll { get; set; }  // For removing all files
        public string RemoveName { get; set; }  // For removing a single file

        // Private constructor to force use of the factory methods
        private PathOperation() { }

        // Factory methods for creating instances
        public static PathOperation CreateScanOperation()
        {
            return new PathOperation
            {
                Operation = FileOperation.Scan
            };
        }

        public static PathOperation CreateRenameOperation(string oldName, string newName)
        {
            // Only rename checks its arguments; an empty remove name is accepted here and ignored
            // by FolderOperator.
            if (string.IsNullOrEmpty(oldName) || string.IsNullOrEmpty(newName))
            {
                throw new ArgumentException("OldName and NewName cannot be null or empty.");
            }
            return new PathOperation
            {
                Operation = FileOperation.Rename,
                OldName = oldName,
                NewName = newName
            };
        }

        public static PathOperation CreateRemoveSingleOperation(string filename)
        {
            return new PathOperation
            {
                Operation = FileOperation.Remove,
                RemoveName = filename
            };
        }

        public static PathOperation CreateRemoveAllOperation()
        {
            // FolderOperator checks RemoveAll before RemoveName, so this form wins if both are
            // set.
            return new PathOperation
            {
                Operation = FileOperation.Remove,
                RemoveAll = true
            };
        }
    }
}
