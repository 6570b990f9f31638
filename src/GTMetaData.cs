/*
 * Builds a serializable tree that describes a folder's files and subfolders, with their timestamps
 * and sizes. Recursion runs through the constructors: a folder node fills Data with file nodes
 * first, then with subfolder nodes. Service locks, logs, temporary files and backup folders are
 * skipped. DirectoryName is made relative by removing the root string from the full path. Errors
 * are only logged, which leaves the node partly filled.
 */
using Newtonsoft.Json;
using service.Enums;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using NLog;

namespace service
{
    public class GTMetaData
    {
        public GTMetaData()
        { }

        /// <summary>
        /// The parent of path becomes the root, so the top node's DirectoryName is its own name.
        /// For example, C:\a\b\ is trimmed to C:\a\b, the root is C:\a, and DirectoryName is "b".
        /// </summary>
        public GTMetaData(string path) : this(path, GTPathType.Folder, Directory.GetParent(path.TrimEnd('\\', '/')).FullName)
        { }

        public GTMetaData(string path, GTPathType type, string rootPath)
        {
            if (type == GTPathType.Folder)
                this.CreateAsFolder(path, rootPath);
            else this.CreateAsFile(path, rootPath);
        }

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public string DirectoryName { get; set; }

        /// <summary>
        /// Left out of the JSON, so the serialized tree carries only the root-relative
        /// DirectoryName and no absolute paths.
        /// </summary>
        [JsonIgnore]
        public string FullName { get; set; }

        public DateTime LastAccessTime { get; set; }

        public DateTime LastAccessTimeUtc { get; set; }

        public DateTime LastWriteTime { get; set; }

        public DateTime LastWriteTimeUtc { get; set; }

        public string Name { get; set; }

        public long Size { get; set; }

        public GTPathType Type { get; set; }
        /// <summary>
        /// Children of a folder node. File nodes keep this list empty.
        /// </summary>
        public List<GTMetaData> Data { get; set; } = [];

        public void CreateAsFile(string file, string rootPath)
        {
            try
            {
                var fileInfo = new FileInfo(file);

                this.FullName = fileInfo.FullName;
                this.Name = Path.GetFileName(file);
                this.Type = GTPathType.File;
                // For a file this is the containing folder relative to the root. For example, root
                // C:\r and file C:\r\x\f.txt give "x". Replace removes every occurrence of
                // rootPath in the string.
                this.DirectoryName = Path.GetDirectoryName(FullName)?.Replace(rootPath, string.Empty).Trim('\\', '/');
                this.LastAccessTime = fileInfo.LastAccessTime;
                this.LastAccessTimeUtc = fileInfo.LastAccessTimeUtc;
                this.LastWriteTime = fileInfo.LastWriteTime;
                this.LastWriteTimeUtc = fileInfo.LastWriteTimeUtc;
                this.Size = fileInfo.Length;
            }
            catch (Exception e)
            {
                // FullName can still be null here if FileInfo threw before it was assigned.
                Logger.Error("Cannot create file {0}. \nError: {1}", this.FullName, e);
            }
        }

        public void CreateAsFolder(string path, string rootPath)
        {
            try
            {
                // Reset so that a repeated CreateAsFolder call starts from an empty list instead
                // of appending.
                this.Data = [];
                var dirInfo = new DirectoryInfo(path);
                this.FullName = dirInfo.FullName;
                this.Name = dirInfo.Name;
                this.Type = GTPathType.Folder;
                // Unlike a file node, a folder node records its own relative path here, not its
                // parent's.
                this.DirectoryName = FullName?.Replace(rootPath, string.Empty).Trim('\\', '/');
                this.LastAccessTime = dirInfo.LastAccessTime;
                this.LastAccessTimeUtc = dirInfo.LastAccessTimeUtc;
                this.LastWriteTime = dirInfo.LastWriteTime;
                this.LastWriteTimeUtc = dirInfo.LastWriteTimeUtc;
                this.Size = 0;

                // Skips tree snapshots, sync locks, gts-service.*log files, the extracted gt_user
                // DLL, Thumbs.db, *.lock and *~tmp files. It also skips files in a folder ending
                // in "results" whose path contains gts-service-latest. File.Exists drops entries
                // that vanished after listing.
                foreach (var file in Directory.GetFiles(path)
                                              .Where(file => File.Exists(file))
                                              .Where(file => !file.Contains("gts_filetree_structure", StringComparison.OrdinalIgnoreCase))
                                              .Where(file => !file.Contains(".syncLock", StringComparison.OrdinalIgnoreCase))
                                              .Where(file => !file.Contains("gts-service.", StringComparison.OrdinalIgnoreCase) || !file.EndsWith("log", StringComparison.OrdinalIgnoreCase))
                                              .Where(file => !file.EndsWith("gt_user_x86e_win64.dll", StringComparison.OrdinalIgnoreCase))
                                              .Where(file => !file.EndsWith("Thumbs.db", StringComparison.OrdinalIgnoreCase))
                                              .Where(file => !file.EndsWith(".lock", StringComparison.OrdinalIgnoreCase))
                                              .Where(file => !file.EndsWith("~tmp", StringComparison.OrdinalIgnoreCase))
                                              .Select(file => new
                                              {
                                                  file,
                                                  p = Path.GetDirectoryName(file)?.TrimEnd('\\') ?? string.Empty
                                              })
                                              .Where(d => !d.p.EndsWith("results", StringComparison.OrdinalIgnoreCase) || !d.p.Contains("gts-service-latest", StringComparison.OrdinalIgnoreCase))
                                              .Select(d => d.file))
                {
                    // Each child node builds its own subtree with the same rootPath, so all
                    // DirectoryName values stay relative to one root.
                    this.Data.Add(new GTMetaData(file, GTPathType.File, rootPath));
                }

                // Subfolders are skipped when their name ends in one of the backup or serveronly
                // suffixes, or when the path names both gts-service-latest and results.
                foreach (var sub in Directory.GetDirectories(path)
                                             .Where(s => !ExcludedGtsEnvironmentFolders(s) && (!ExcludedServiceFolders(s))))
                {
                    this.Data.Add(new GTMetaData(sub, GTPathType.Folder, rootPath));
                }
            }
            catch (Exception e)
            {
                Logger.Error("Cannot create folder {0}. \nError: {1}", FullName, e);
            }
        }

        /// <summary>
        /// These suffix checks are case-sensitive, unlike the file filters above.
        /// </summary>
        private static bool ExcludedGtsEnvironmentFolders(string sub) => 
            sub.EndsWith("serveronly") ||
            sub.EndsWith("Backup") ||
            sub.EndsWith("BackupBeforeUpgrade") ||
            sub.EndsWith("BackupDefaultAuth");

        /// <summary>
        /// Both substrings may appear anywhere in the path, so every folder below
        /// gts-service-latest whose path contains "results" is skipped as well.
        /// </summary>
        private static bool ExcludedServiceFolders(string sub) =>
            sub.Contains("gts-service-latest", StringComparison.OrdinalIgnoreCase) &&
            sub.Contains("results", StringComparison.OrdinalIgnoreCase);

    }
}
