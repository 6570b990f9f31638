/*
 * Watches one directory tree and forwards its file events to a worker queue created for the same
 * directory. The constructor builds the queue before enabling the watcher, so no event can arrive
 * without a queue to take it. Change, create and delete events go through OnChanged, and renames
 * go through OnRenamed. Both handlers drop excluded names, using a wider exclusion set when the
 * watched folder is the service folder, and pass a GTFileEvent copy of each event that survives to
 * the queue. Stop halts the queue thread and then disposes the watcher.
 */
using System;
using System.IO;
using NLog;
using service.FileWatcher.Queue;

namespace service.FileWatcher;

/// <summary>
///     FileWatcher for an environment
/// </summary>
public class GTFileEventHandler : IDisposable
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    private readonly FileSystemWatcher _fileSystemWatcher;
    private readonly bool _isService;
    private readonly GTFileWorkerQueue _workerQueue;


    /// <summary>
    ///     Constructor
    /// </summary>
    /// <param name="dir">Folder or environment to watch</param>
    public GTFileEventHandler(string dir)
    {
        // Trailing separators are trimmed first, so a path ending in "gts-service-latest\" or
        // "gts-service-latest/" still counts as the service folder, in any letter case.
        _isService = dir.TrimEnd('\\', '/').EndsWith("gts-service-latest", StringComparison.OrdinalIgnoreCase);
        _workerQueue = new GTFileWorkerQueue(dir);
        Logger.Info("Starting file system watcher for {0}", dir);
        _fileSystemWatcher = new FileSystemWatcher(dir)
        {
            InternalBufferSize = 65536, //64KB (max)
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite,
            IncludeSubdirectories = true,
            EnableRaisingEvents = true
        };
        _fileSystemWatcher.Changed += OnChanged;
        _fileSystemWatcher.Created += OnChanged;
        _fileSystemWatcher.Deleted += OnChanged;
        _fileSystemWatcher.Renamed += OnRenamed;
    }

    /// <summary>
    ///     Implementation of IDisposable
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        _fileSystemWatcher.Dispose();
    }

    public void Stop()
    {
        _workerQueue.StopThread();
        _fileSystemWatcher.Dispose();
    }

    /// <summary>
    ///     Method filter excluded paths, e.g. .syncLock or gts_filetree_structure.zip
    /// </summary>
    /// <param name="e"></param>
    /// <returns></returns>
    private static bool Excluded(FileSystemEventArgs e)
    {
        // Events without a name are treated as excluded, so they never reach the queue.
        if (e?.Name == null)
        {
            return true;
        }

        // Because subdirectories are watched, Name is the path relative to the watched folder, so
        // StartsWith here matches top-level entries, and the backup path uses the platform's
        // separator.
        return e.Name.StartsWith("gts_filetree_structure", StringComparison.OrdinalIgnoreCase) ||
               e.Name.StartsWith(".syncLock", StringComparison.OrdinalIgnoreCase) ||
               e.Name.StartsWith("serveronly", StringComparison.OrdinalIgnoreCase) ||
               e.Name.StartsWith(Path.Combine("configuration", "database", "Backup"), StringComparison.OrdinalIgnoreCase) ||
               e.Name.ToLower().EndsWith("Thumbs.db", StringComparison.OrdinalIgnoreCase) ||
               e.Name.ToLower().EndsWith("~tmp", StringComparison.OrdinalIgnoreCase) ||
               e.Name.ToLower().EndsWith(".lock", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    ///     Method to filter excluded files for gts-service
    /// </summary>
    /// <param name="e"></param>
    /// <returns></returns>
    private static bool ExcludedService(FileSystemEventArgs e)
    {
        if (e?.Name == null)
        {
            return true;
        }

        // && binds tighter than ||, so a name is dropped when it starts with "results", or when it
        // both starts with "gts-service" (case-sensitive) and ends with ".log".
        return Excluded(e) || e.Name.StartsWith("results", StringComparison.OrdinalIgnoreCase) ||
               e.Name.StartsWith("gts-service") && e.Name.EndsWith(".log");
    }

    /// <summary>
    ///     OnChange event handler
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void OnChanged(object sender, FileSystemEventArgs e)
    {
        if (_isService ? ExcludedService(e) : Excluded(e))
        {
            return;
        }

        // A Changed event on a directory is dropped, while Created and Deleted events for
        // directories still pass. A path deleted before this check no longer exists, so its event
        // is kept.
        if (Directory.Exists(e.FullPath) && e.ChangeType == WatcherChangeTypes.Changed)
        {
            return;
        }

        _workerQueue.Enqueue(new GTFileEvent(e));
    }

    /// <summary>
    ///     OnRename event handler
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void OnRenamed(object sender, RenamedEventArgs e)
    {
        if (_isService ? ExcludedService(e) : Excluded(e))
        {
            return;
        }

        // Renames skip the directory check, so a renamed directory is always queued unless its new
        // name is excluded.
        _workerQueue.Enqueue(new GTFileEvent(e));
    }
}
