using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using NLog;

namespace service.FileWatcher.Queue;

/// <summary>
///     A Queue for all file action
/// </summary>
public abstract class GTAbstractQueue : IDisposable
{
    /// <summary>
    ///     Logger
    /// </summary>
    protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    ///     Every time a file is changed the Delay will be increased to 10 sec. (every second decrease) Count Down! "Satellite"
    ///     hack...
    /// </summary>
    public static int DefaultDelay { get; set; } = 10;

    /// <summary>
    ///     Stores all file event
    /// </summary>
    protected readonly ConcurrentQueue<GTFileEvent> FileEventQueue = new ConcurrentQueue<GTFileEvent>();

    /// <summary>
    ///     A list of all file/direcotires that should be synced
    /// </summary>
    protected GTMetaData DirObjs;

    /// <summary>
    ///     Delay for processing file events
    /// </summary>
    protected int Delay = DefaultDelay;

    /// <summary>
    ///     An interrupt marker
    /// </summary>
    protected bool IsInterrupted;

    /// <summary>
    ///     Mutex lock object.
    /// </summary>
    protected ManualResetEvent SignalEvent;

    /// <summary>
    ///     syncLock file to handle sat start up delay
    /// </summary>
    protected string SyncLockFile;

    /// <summary>
    ///     Holds the worker thread
    /// </summary>
    protected Thread WorkerThread;

    /// <summary>
    ///     Dequeue all input and store them in a <see cref="BackupFileQueue" /> or <see cref="SyncFileQueue" />
    /// </summary>
    /// <returns></returns>
    protected abstract bool Dequeue();

    /// <summary>
    ///     Enqueue Event
    /// </summary>
    /// <param name="fileEvent"></param>
    public abstract void Enqueue(GTFileEvent fileEvent);

    /// <summary>
    ///     Implements IDisposable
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
            StopThread();
        }
        catch
        {
        }

        SignalEvent?.Dispose();
    }

    /// <summary>
    ///     Enqueue a file
    /// </summary>
    /// <param name="fileEvent"></param>
    /// <param name="queueName"></param>
    protected void DoEnqueue(GTFileEvent fileEvent, string queueName)
    {
        try
        {
            // Creating or touching the syncLock file marks the folder as busy; the countdown is
            // reset even if its handle stays open only briefly.
            using (File.Create(SyncLockFile))
            {
                // Each new event restarts the 10-second quiet period, so processing waits until
                // events stop for that long.
                _ = Interlocked.Exchange(ref Delay, DefaultDelay);
            }
        }
        catch (Exception e)
        {
            Logger.Debug("{0} could not create syncLock {1}. \nError: {2}", queueName, SyncLockFile, e);
        }

        FileEventQueue.Enqueue(fileEvent);
    }

    /// <summary>
    ///     Processing Method
    /// </summary>
    protected void DoWork()
    {
        do
        {
            // Counts down one step per second; with Delay at 10 processing starts after about 10
            // quiet seconds.
            while (Delay > 0)
            {
                Thread.Sleep(1000);
                _ = Interlocked.Decrement(ref Delay);
            }
        }
        // A dequeue cut short by a new event re-enters the countdown; a finished one returns to
        // WaitForEvent.
        while (!Dequeue());
    }

    /// <summary>
    ///     Releases the Thread Lock (works in both directions)
    /// </summary>
    /// <param name="timeout"></param>
    protected void ReleaseThreadLock(int timeout)
    {
        //Giveup
        if (timeout >= 6000)
        {
            return;
        }

        try
        {
            if (timeout >= 0)
            {
                Thread.Sleep(10);
            }

            // Only sets the event if it is not already signalled.
            if (!SignalEvent.WaitOne(0))
            {
                _ = SignalEvent.Set();
            }
        }
        catch
        {
            // A failure, for example while SignalEvent is being replaced, retries with a higher
            // count.
            ReleaseThreadLock(timeout + 1);
        }
    }

    /// <summary>
    ///     The wait lock and re-run the Dequeue Routine to start it again.
    /// </summary>
    protected void WaitForEvent()
    {
        while (true)
        {
            //Stopped?
            if (IsInterrupted)
            {
                Logger.Info("Queue is interrupted.");
                return;
            }

            // Each wait uses a fresh event, so a signal given to the old one is lost; an event
            // queued meanwhile is therefore looked for before waiting.
            SignalEvent?.Close();
            SignalEvent = new ManualResetEvent(false);
            if (FileEventQueue.IsEmpty)
            {
                _ = SignalEvent.WaitOne(Timeout.Infinite);
            }

            // Checked again after waking, because StopThread sets the flag and then signals.
            if (IsInterrupted)
            {
                return;
            }

            DoWork();
        }
    }

    /// <summary>
    ///     Stop the worker thread
    /// </summary>
    public abstract void StopThread();

    /// <summary>
    ///     Finaizers
    /// </summary>
    ~GTAbstractQueue()
    {
        try
        {
            Dispose(false);
        }
        catch
        {
        }
    }
}
