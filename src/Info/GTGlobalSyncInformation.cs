/*
 * Holds one shared, process-wide progress state for a synchronization and pushes it as status text
 * to the server connection. The expected order is Reset first, then AddFilesToSync as files are
 * found, then SendStartCopy, then SendFinishedFile for each copied file. AddFilesToSync adds to
 * the counters and sends them, prefixed by _text. SendStartCopy only changes that prefix.
 * SendFinishedFile takes finished files off the counters and sends "Synchronizing" only once per
 * run.
 */
using NLog;

namespace service.Info;

public static class GTGlobalSyncInformation
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    private static readonly SemaphoreSlim SemaphoreSlim = new(1);

    /// <summary>
    /// This is the prefix of every count message. It is switched by SendStartCopy and restored by
    /// Reset.
    /// </summary>
    private static string _text = "Prepare synchronization. Found ";

    private static int _filesToCopy;

    private static long _sizeToCopy;

    /// <summary>
    /// DateTime.MinValue means no "Synchronizing" status has been sent since the last Reset.
    /// </summary>
    private static DateTime _lastUpdate = DateTime.MinValue;

    public static void AddFilesToSync(long length, int files, string name)
    {
        try
        {
            SemaphoreSlim.Wait();
            Interlocked.Add(ref _filesToCopy, files);
            Interlocked.Add(ref _sizeToCopy, length);
            // For example, 3 files of 1536 bytes in total send "Prepare synchronization. Found
            // Files 3 / 1.5 kb". The double space comes from the trailing space in _text.
            SendStatus($"{_text} Files {_filesToCopy} / {GetSizeWithUnit(_sizeToCopy)}", name);
        }
        catch (Exception e)
        {
            Logger.Debug(e);
        }
        finally
        {
            SemaphoreSlim.Release();
        }
    }

    public static void Reset(string name)
    {
        _lastUpdate = DateTime.MinValue;
        // Under the same semaphore as AddFilesToSync, so a report in progress cannot leave counts
        // from the earlier run.
        SemaphoreSlim.Wait();
        try
        {
            _filesToCopy = 0;
            _sizeToCopy = 0;
        }
        finally
        {
            SemaphoreSlim.Release();
        }

        // The empty text clears the status shown for this name.
        SendStatus(string.Empty, name);
        _text = "Prepare synchronization. Found ";
    }

    public static void SendFinishedFile(long length, string name)
    {
        // Interlocked keeps these updates consistent with AddFilesToSync, even without taking the
        // semaphore.
        Interlocked.Decrement(ref _filesToCopy);
        Interlocked.Add(ref _sizeToCopy, length * -1);

        // Only the first finished file after Reset sends a status. Later files only lower the
        // counters until the next Reset.
        if (_lastUpdate == DateTime.MinValue)
        {
            SendStatus("Synchronizing", name);
            _lastUpdate = DateTime.Now;
        }
    }

    public static void SendStartCopy()
    {
        _text = "Synchronizing. Remaining ";
    }

    private static string GetSizeWithUnit(long bytes)
    {
        // Zero or negative sizes give "0" with no unit, which also keeps Log10 away from zero.
        if (bytes <= 0)
        {
            return "0";
        }

        string[] units = ["b", "kb", "MB", "GB", "TB"];

        // This is the base-1024 exponent, cut down to an integer. For 1,048,576 bytes it is 2,
        // which gives "1 MB".
        int digitGroup = (int)(Math.Log10(bytes) / Math.Log10(1024));
        decimal size = Convert.ToDecimal(bytes / Math.Pow(1024, digitGroup));
        // A fixed "." decimal separator makes the text the same on every locale. The pattern keeps
        // one decimal place at most, as in "1,234.5 GB".
        var numberFormatInfo = new System.Globalization.NumberFormatInfo
        {
            NumberDecimalSeparator = "."
        };
        return size.ToString("#,##0.#", numberFormatInfo) + " " + units[digitGroup];
    }

    private static void SendStatus(string txt, string name)
    {
        // With the "http" handler (exact, case-sensitive match) no status is pushed over this
        // connection.
        if (GTGlobals.Config["service.sync.handler"].Equals("http"))
        {
            return;
        }

        try
        {
            // Failures are logged and swallowed, so progress reporting never stops a sync.
            GTGlobals.ConnectionHolder.StatusConnection.DoInvoke("UpdateStatus", name, txt);
        }
        catch (Exception e)
        {
            Logger.Error("Server not reachable");
            Logger.Debug(e);
        }
    }
}
