/*
 * Holds a flattened view of one synced tree, made by walking a GTMetaData tree into relative
 * directory names and GTFileInfo entries. Path handling is routed to the back end H, which is
 * created by reflection. FolderPath must be set before GetRoot is used. The walk only appends, so
 * Clear empties the collected lists between runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NLog;
using service.Enums;
using service.Sync.Worker;

namespace service.Sync.Handler;

public abstract class GTAbstractSyncHandler<H> where H : IGTSyncHandler
{
    protected readonly Logger Logger = LogManager.GetCurrentClassLogger();
    protected readonly H Handler;

    public List<string> Directories { get; set; }
    public List<GTFileInfo> Files { get; set; }
    public string FolderPath { get; set; }

    protected GTAbstractSyncHandler(IGTSyncWorker worker)
    {
        // Activator throws MissingMethodException if H has no public constructor that accepts the
        // worker.
        Handler = (H)Activator.CreateInstance(typeof(H), worker);
        Directories = [];
        Files = [];
    }

    protected void GetAllFilesAndFolders(GTMetaData metaData, string source, string root)
    {
        string path = Combine(source, metaData.Name);
        // Database backup folders are skipped together with everything below them. The endings use
        // backslashes, as local file system paths have.
        if (path.EndsWith(@"configuration\database\Backup", StringComparison.OrdinalIgnoreCase) ||
            path.EndsWith(@"configuration\database\BackupBeforeUpgrade", StringComparison.OrdinalIgnoreCase) ||
            path.EndsWith(@"configuration\database\BackupDefaultAuth", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Directories are stored relative to root with separators trimmed at both ends, so root
        // "C:\r" and path "C:\r\env\a" give "env\a".
        Directories.Add(path.Replace(root, string.Empty).Trim('/').Trim('\\'));

        foreach (GTMetaData child in metaData.Data)
        {
            // Names with a ".." segment are logged and skipped, together with anything below them.
            if (HasParentSegment(child.Name))
            {
                Logger.Warn("Skipping entry {0} below {1}", child.Name, path);
                continue;
            }

            if (child.Type == GTPathType.File)
            {
                Files.Add(new GTFileInfo(child, root, Combine));
                continue;
            }

            GetAllFilesAndFolders(child, path, root);
        }
    }

    private static bool HasParentSegment(string name)
    {
        return name != null && name.Split('/', '\\').Any(part => part == "..");
    }

    public void Clear()
    {
        Directories.Clear();
        Files.Clear();
    }

    public string Combine(params string[] folders)
    {
        return Handler.Combine(folders);
    }

    public string GetParent(string folder)
    {
        return Handler.GetParent(folder);
    }

    public string GetRoot()
    {
        return GetParent(FolderPath);
    }
}
