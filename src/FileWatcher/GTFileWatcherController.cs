using System;
using System.Threading;
using NLog;

namespace service.FileWatcher;

public class GTFileWatcherController : IDisposable
{
    /// <summary>
    ///     Logger
    /// </summary>
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    ///     The main watcher thread
    /// </summary>
    private readonly Thread _controllerThread;

    /// <summary>
    ///     Event handler for the seach folder
    /// </summary>
    private GTCadDepotWatcher _cadDepotEventHandler;

    /// <summary>
    ///     Event handler for gts-service folder
    /// </summary>
    private GTFileEventHandler _fileEventHandler;

    /// <summary>
    ///     Main Controlling wait event
    /// </summary>
    private readonly ManualResetEvent _waitingEvent = new ManualResetEvent(false);

    /// <summary>
    ///     Start the controller thread
    /// </summary>
    public GTFileWatcherController()
    {
        Logger.Info("Start controller Thread");

        _controllerThread = new Thread(() =>
        {
            Logger.Info("Search folder {0}", GTGlobals.CadDepot);
            // The depot watcher starts its own thread, so this constructor returns before watchers
            // exist.
            _cadDepotEventHandler = new GTCadDepotWatcher(GTGlobals.CadDepot);
            //Start without waiting
            _fileEventHandler = new GTFileEventHandler(AppDomain.CurrentDomain.BaseDirectory);
            _ = _waitingEvent.WaitOne(Timeout.Infinite);
            Logger.Info("Controller thread stopped");
        });
        _controllerThread.Start();
    }

    /// <summary>
    ///     IDisposable Implementation
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        try
        {
            Stop();
            // ReSharper disable once EmptyGeneralCatchClause
        }
        catch
        {
            // using "finally" is unpopular with ReSharper (weird).
            // However the explicitly specified "ignore all failures" is enough.
        }

        _waitingEvent.Dispose();
    }

    /// <summary>
    ///     Stop all watchers
    /// </summary>
    public void Stop()
    {
        try
        {
            // The service folder queue is stopped first, then the depot watcher, then this thread;
            // each join waits only 10 ms.
            _fileEventHandler?.Stop();
            _ = _cadDepotEventHandler?.CadDepotWaitEvent.Set();
            _ = _cadDepotEventHandler?.CadDepotWatcher.Join(10);
            _ = _waitingEvent?.Set();
            _ = _controllerThread?.Join(10);
            // ReSharper disable once EmptyGeneralCatchClause
        }
        catch
        {
            // using "finally" is unpopular with ReSharper (weird).
            // However the explicitly specified "ignore all failures" is enough.
        }
    }
}
