using System;
using System.Threading;
using NLog;
using service.Config;

namespace service.FileWatcher;

/// <summary>
///     Environment File Watcher
/// </summary>
public class GTEnvironmentWatcher : IDisposable
{
    /// <summary>
    ///     Logger
    /// </summary>
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    ///     The watcher thread
    /// </summary>
    private readonly Thread _watcherThread;

    /// <summary>
    ///     The <see cref="GTFileEventHandler" /> containing the actual FileSystemWatcher
    /// </summary>
    private GTFileEventHandler _fileEventHandler;

    /// <summary>
    ///     Constructor
    /// </summary>
    /// <param name="dir"></param>
    public GTEnvironmentWatcher(string dir)
    {
        // With an invalid configuration no thread is started and _watcherThread stays null; Stop
        // then fails on Join and the failure is swallowed.
        if (!GTGlobals.Config.ConfRight)
        {
            Logger.Error("The configuration file is not filled properly");
            return;
        }

        // The handler is created on its own thread, which then only blocks until ResetEvent is
        // set.
        _watcherThread = new Thread(() =>
        {
            Logger.Info("Starting watcher thread for {0}", dir);
            _fileEventHandler = new GTFileEventHandler(dir);
            _ = ResetEvent.WaitOne(Timeout.Infinite);
            Logger.Info("Stopped watcher thread for {0}", dir);
        });
        _watcherThread.Start();
    }

    /// <summary>
    ///     The controlling wait event
    /// </summary>
    public ManualResetEvent ResetEvent { get; } = new ManualResetEvent(false);

    /// <summary>
    ///     Dispose / Cleanup the Watchers (won't be called in a defined time)
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        Stop();
        ResetEvent.Dispose();
    }

    /// <summary>
    ///     Stop the Watcher by setting the ResetEvent and stopping the thread
    /// </summary>
    public void Stop()
    {
        try
        {
            _ = ResetEvent.Set();
            // Waits for the thread, which ends once it has created the handler, so a handler
            // still being created is stopped too.
            _watcherThread.Join();
            _fileEventHandler?.Stop();
        }
        catch
        {
        }
    }
}
