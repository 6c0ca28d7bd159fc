/*
 * Performs scan, rename and remove requests on files under one folder, resolved once in OnEnable
 * from the Norvilin data path and the FolderLocation property. Each ExecuteAsync call reads one
 * PathOperation. Only a scan writes output, a FileList of matching files relative to the folder,
 * while rename and remove report results and errors to the console instead of throwing.
 */
using Norvilin.Robobase.Component.Tools.FileOperate.DataType;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Norvilin.Robobase.Component.Tools.FileOperate
{
    [Serializable]
    public class FolderOperator : BaseComponent
    {
        public InputPort<Stamp<PathOperation>> InputPathOperation = new InputPort<Stamp<PathOperation>>();
        public OutputPort<Stamp<FileList>> OutputFileList = new OutputPort<Stamp<FileList>>();

        private string _location;  // 只获取一次参数
        private string _extension;  // 只获取一次参数

        public FolderOperator()
        {
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Enter,
                PropertyName = "FolderLocation",
                PropertyType = typeof(string),
                Required = true
            });
            Constraints.Add(new Constraint
            {
                Type = ConstraintType.Enter,
                PropertyName = "FileExtension",
                PropertyType = typeof(string),
                Required = true
            });
        }

        protected override void OnEnable()
        {
            // Get the FileList path from the datapath configuration
            string norvilinDataPath = Kits.GetNorvilinDataPath();
            // Path.Combine returns the second part unchanged when it is rooted, so an absolute
            // FolderLocation bypasses the data path.
            _location = Path.Combine(norvilinDataPath, (string)GetProperty("FolderLocation"));

            // Used as the suffix of a search pattern, so ".json" becomes "*.json"; an empty
            // extension matches every file.
            _extension = (string)GetProperty("FileExtension");
        }

        public override async Task ExecuteAsync(CancellationToken token)
        {
            // Process the input operation
            var pathOperation = await InputPathOperation.ReadAsync(token);

            // An Operation value other than these three cases does nothing.
            switch (pathOperation.Data.Operation)
            {
                case FileOperation.Scan:
                    // A missing folder writes nothing, so a component waiting for a FileList after
                    // this scan gets none.
                    if (!Directory.Exists(_location))
                    {
                        Console.WriteLine("Directory " + _location + " does not exist.");
                        return;
                    }

                    // Example: with _location /data/logs, the file /data/logs/a/b.json becomes
                    // /a/b.json after the cut and a/b.json after trimming; subfolders are searched
                    // too.
                    string[] files_rel_path = Directory
                        .GetFiles(_location, "*" + _extension, SearchOption.AllDirectories)
                        .Select(f => f.Substring(_location.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
                        .ToArray();

                    await OutputFileList.WriteAsync(StampFactory.Make(new FileList(files_rel_path, _location)), token);
                    break;

                case FileOperation.Rename:
                    // Names are combined with the folder, so they may contain subfolder parts like
                    // those a scan returns.
                    string oldPath = Path.Combine(_location, pathOperation.Data.OldName);
                    string newPath = Path.Combine(_location, pathOperation.Data.NewName);

                    if (File.Exists(oldPath))
                    {
                        // An existing target is deleted first so the move can replace it; if that
                        // delete fails, the rename is abandoned and the old file stays.
                        if (File.Exists(newPath))
                        {
                            try
                            {
                                File.Delete(newPath);
                                Console.WriteLine("Existing file " + pathOperation.Data.NewName + " has been deleted to make way for the rename.");
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine("Error deleting existing file " + pathOperation.Data.NewName + ": " + ex.Message);
                                break;
                            }
                        }

                        try
                        {
                            File.Move(oldPath, newPath);
                            Console.WriteLine("File renamed from " + pathOperation.Data.OldName + " to " + pathOperation.Data.NewName + ".");
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("Error renaming file: " + ex.Message);
                        }
                    }
                    else
                    {
                        Console.WriteLine("File " + pathOperation.Data.OldName + " not found.");
                    }
                    break;

                case FileOperation.Remove:
                    if (pathOperation.Data.RemoveAll)
                    {
                        try
                        {
                            // Only files matching the extension are deleted, in all subfolders,
                            // and folders are kept. Files deleted before an exception stay
                            // deleted, and the rest are skipped.
                            string[] allFiles = Directory.GetFiles(_location, "*" + _extension, SearchOption.AllDirectories);
                            foreach (var file in allFiles)
                            {
                                File.Delete(file);
                            }
                            Console.WriteLine("All files removed.");
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("Error removing files: " + ex.Message);
                        }
                    }
                    else if (!string.IsNullOrEmpty(pathOperation.Data.RemoveName))
                    {
                        string removePath = Path.Combine(_location, pathOperation.Data.RemoveName);
                        if (File.Exists(removePath))
                        {
                            try
                            {
                                // Unlike remove-all, a single remove ignores the extension, so any
                                // file under the folder can be deleted by name.
                                File.Delete(removePath);
                                Console.WriteLine("File " + pathOperation.Data.RemoveName + " removed.");
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine("Error removing file " + pathOperation.Data.RemoveName + ": " + ex.Message);
                            }
                        }
                        else
                        {
                            Console.WriteLine("File " + pathOperation.Data.RemoveName + " not found.");
                        }
                    }
                    // A remove with RemoveAll false and an empty RemoveName reaches here without
                    // any action or message.
                    break;
            }
        }
    }
}
