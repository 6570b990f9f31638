/*
 * Sets up NLog in code. Info through Fatal go both to the colored console and to a file target,
 * which is wrapped for retries and then for asynchronous writing. EnableDebugForAllRules later
 * widens every existing rule to Debug. The unhandled-exception handler skips NLog and appends
 * straight to the default log file name.
 */
using NLog;
using NLog.Layouts;
using NLog.Targets;
using NLog.Targets.Wrappers;

namespace service.Logging;

public static class GTLogConfiguration
{
    private const string LogFile = "gts-service.log";

    public static void ConfigureLogging(string logFileName = default)
    {
        // A null argument falls back to "gts-service.log" in the current directory.
        var fileName = logFileName ?? LogFile;
        var config = new NLog.Config.LoggingConfiguration();

        var asyncLogger = CreateAsyncLogger(fileName, "Program");

        config.AddRule(LogLevel.Info, LogLevel.Fatal, new ColoredConsoleTarget("logconsole"));
        config.AddRule(LogLevel.Info, LogLevel.Fatal, asyncLogger);

        LogManager.Configuration = config;
    }

    public static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        var ex = e.ExceptionObject as Exception;

        // This always writes to the default file name, even when ConfigureLogging was given
        // another one. Writing directly keeps the output independent of NLog's asynchronous queue.
        using (System.IO.StreamWriter sw = new System.IO.StreamWriter(LogFile, true))
        {
            sw.WriteLine("-----------------------------------------------------------------------------");
            sw.WriteLine("Date : " + DateTime.Now.ToString(System.Globalization.CultureInfo.InvariantCulture));
            sw.WriteLine();

            // The whole InnerException chain is written, from the outer exception inward.
            while (ex != null)
            {
                sw.WriteLine(ex.GetType().FullName);
                sw.WriteLine("Message : " + ex.Message);
                sw.WriteLine("StackTrace : " + ex.StackTrace);

                ex = ex.InnerException;
            }
        }
    }

    public static void EnableDebugForAllRules()
    {
        // A configuration has to be set first, for example by ConfigureLogging, because this walks
        // the current rules.
        foreach (var rule in LogManager.Configuration.LoggingRules)
        {
            rule.EnableLoggingForLevel(LogLevel.Debug);
        }
        // Loggers created before this call only see the Debug change after the reconfiguration.
        LogManager.ReconfigExistingLoggers();
    }

    private static AsyncTargetWrapper CreateAsyncLogger(string file, string name)
    {
        // At startup the old file is archived and at most two archives are kept. AutoFlush writes
        // each entry through to disk.
        var fileLogger = new FileTarget($"{name}FileLogger")
        {
            FileName = file,
            Layout = new SimpleLayout(@"${date:format=yyyy-MM-dd HH\:mm\:ss.fff} ${level} ${message}"),
            ArchiveFileName = file,
            ArchiveSuffixFormat = ".{0:0}",
            MaxArchiveFiles = 2,
            ArchiveOldFileOnStartup = true,
            BufferSize = 65536,
            DeleteOldFileOnStartup = true,
            AutoFlush = true
        };

        // A failed write is retried up to 5 times, 100 ms apart.
        var retryFileLogger = new RetryingTargetWrapper($"{name}Retry", fileLogger, 5, 100);

        // The async wrapper queues entries, so logging calls return without waiting for file I/O
        // or retries.
        return new AsyncTargetWrapper($"{name}AsyncWrapper", retryFileLogger);
    }
}
