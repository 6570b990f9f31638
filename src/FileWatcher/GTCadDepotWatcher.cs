using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using service.Utils;

namespace service.FileWatcher;

/// <summary>
///     CADDepot Event Handler
/// </summary>
public class GTCadDepotWatcher : IDisposable
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    private readonly string _cadDepot;
    private readonly ConcurrentDictionary<string, GTEnvironmentWatcher> _watchers;
    private FileSystemWatcher _fileWatcher;

    /// <summary>
    ///     Constructor
    /// </summary>
    /// <param name="cadDepot"></param>
    public GTCadDepotWatcher(string cadDepot)
    {
        _watchers = new ConcurrentDictionary<string, GTEnvironmentWatcher>();
        _cadDepot = cadDepot;
        // Written before any watcher starts so the archive exists even if no folder event ever
        // arrives.
        WriteCadDepotStructure();
        Logger.Info("Starting FileWatcher for {0}", cadDepot);
        // Watchers are built on this thread, which then blocks until CadDepotWaitEvent is set and
        // stops every environment watcher on the way out.
        CadDepotWatcher = new Thread(() =>
        {
            // One environment watcher per existing folder, created in parallel; the concurrent
            // dictionary makes the parallel adds safe.
            _ = Parallel.ForEach(Directory.GetDirectories(cadDepot), CreateEnvironmentWatcher);
            _fileWatcher = new FileSystemWatcher(cadDepot)
            {
                NotifyFilter = NotifyFilters.DirectoryName,
                IncludeSubdirectories = false,
                EnableRaisingEvents = true
            };
            _fileWatcher.Created += CreateNew;
            // Changed events for an already watched folder are ignored by DoCreate, so only
            // unknown folders gain a watcher.
            _fileWatcher.Changed += CreateNew;
            _fileWatcher.Deleted += StopWatcher;
            _fileWatcher.Renamed += RenameWatcher;
            _ = CadDepotWaitEvent.WaitOne(Timeout.Infinite);
            Logger.Info("Stopping FileWatchers for {0}", cadDepot);
            CleanUp();
        });
        CadDepotWatcher.Start();
    }

    /// <summary>
    ///     Main wait event for the controller thread
    /// </summary>
    public ManualResetEvent CadDepotWaitEvent { get; } = new ManualResetEvent(false);

    /// <summary>
    ///     The main controller thread.
    /// </summary>
    public Thread CadDepotWatcher { get; }

    /// <summary>
    ///     IDiosposable implementaion
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (!disposing)
        {
            return;
        }

        try
        {
            _ = CadDepotWaitEvent.Set();
            // Waits at most 10 ms, so Dispose usually returns before CleanUp has finished on the
            // watcher thread.
            _ = CadDepotWatcher.Join(10);
            // ReSharper disable once EmptyGeneralCatchClause
        }
        catch
        {
            // using "finally" is unpopular with ReSharper (weird).
            // However the explicitly specified "ignore all failures" is enough.
        }

        // _fileWatcher is assigned on the watcher thread, so it can still be null if Dispose runs
        // very early.
        _fileWatcher?.Dispose();
        CadDepotWaitEvent.Dispose();
    }

    /// <summary>
    ///     Stop all watchers
    /// </summary>
    private void CleanUp()
    {
        foreach (KeyValuePair<string, GTEnvironmentWatcher> watcher in _watchers)
        {
            Logger.Info("Stopping watcher {0}", watcher.Key);
            watcher.Value.Stop();
        }

        // Rewritten after stopping so the archive matches the folders present at shutdown.
        WriteCadDepotStructure();
    }

    /// <summary>
    ///     Start a new watcher
    /// </summary>
    /// <param name="dir"></param>
    private void CreateEnvironmentWatcher(string dir)
    {
        Logger.Info("Starting file watcher for directory {0}", dir);
        _ = _watchers.TryAdd(dir, new GTEnvironmentWatcher(dir));
    }

    /// <summary>
    ///     File creation event handler for new environment folders or directories
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void CreateNew(object sender, FileSystemEventArgs e)
    {
        DoCreate(e.FullPath);
        WriteCadDepotStructure();
    }

    private void DoCreate(string path)
    {
        // Guards against a second watcher for the same folder when Created and Changed both fire.
        if (_watchers.ContainsKey(path))
        {
            return;
        }

        CreateEnvironmentWatcher(path);
    }

    private void DoStop(string path)
    {
        if (!_watchers.ContainsKey(path))
        {
            return;
        }

        // TryRemove decides the winner if two events try to stop the same folder at once.
        if (_watchers.TryRemove(path, out GTEnvironmentWatcher watcher))
        {
            watcher.Stop();
        }
    }

    /// <summary>
    ///     File rename event handler
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void RenameWatcher(object sender, RenamedEventArgs e)
    {
        Logger.Info("Rename file watcher {0} to {1}", e.OldFullPath, e.FullPath);
        // The new name is watched before the old one is stopped, so there is no gap without a
        // watcher.
        DoCreate(e.FullPath);
        DoStop(e.OldFullPath);
        WriteCadDepotStructure();
    }

    /// <summary>
    ///     File delete event handler. Stop the watcher for the deleted environment
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void StopWatcher(object sender, FileSystemEventArgs e)
    {
        Logger.Info("Stopping file watcher {0} folder was deleted.", e.FullPath);
        DoStop(e.FullPath);
        WriteCadDepotStructure();
    }

    /// <summary>
    ///     Write all environment to gts_filetree_structure.zip
    /// </summary>
    private void WriteCadDepotStructure()
    {
        Logger.Info("Write gts_caddepot_structure");
        // Only folder names, not full paths, go into the archive.
        var items =
            (from d in Directory.GetDirectories(_cadDepot)
                select new DirectoryInfo(d
                    ).Name).ToList();
        GTFileUtil.WriteStructureZip(_cadDepot, "gts_caddepot_structure", items);
    }
}
