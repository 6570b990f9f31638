/*
 * Handles the "/main" hub connection. Command handlers are registered only when isMain is true.
 * Start runs sc.exe against a remote machine named in the message. Satellite and full sync
 * requests are handed to the Quartz scheduler without awaiting them.
 */
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.SignalR.Client;
using service.Quartz;

namespace service.Connection.Builder;

public partial class GTMainConnection : GTServiceConnection
{
    public GTMainConnection(bool isMain)
        : base("/main")
    {
        if (!isMain) return;

        Connection.On<string>("Restart", OnRestart);
        Connection.On<string>("Stop", OnStop);
        Connection.On<string>("Start", OnStart);
        Connection.On<string>("SyncSatShare", OnSyncSatShare);
        Connection.On("SyncSharesNow", OnSyncSharesNow);
    }

    private void OnStart(string url)
    {
        Logger.Info("Start service, URL: {0}", url);
        
        // Allows only letters and digits, so the name stays a single token in the command line.
        // For example, "PC01" passes and "PC-01" is ignored.
        if (!MachineNameRegex().IsMatch(url)) return;

        // For "PC01" this gives \\PC01 start "GENIUS TOOLS Starter Service"; each doubled
        // backslash in the literal is one backslash.
        var arguments = $" \\\\{url} start \"GENIUS TOOLS Starter Service\"";
        var info = new ProcessStartInfo
        {
            FileName = Path.Combine(Environment.SystemDirectory, "sc.exe"),
            Arguments = arguments,
            WorkingDirectory = Environment.CurrentDirectory,
            CreateNoWindow = true,
            UseShellExecute = false
        };
        
        // The process handle is disposed at once; its exit is not awaited.
        Process.Start(info)?.Dispose();
    }

    private void OnSyncSatShare(string name)
    {
        Logger.Info("sync satellite share {0}", name);
        
        GTQuartzScheduler.GetInstance().TriggerSatJobAsync(name).ConfigureAwait(false);
    }

    private void OnSyncSharesNow()
    {
        Logger.Info("sync shares now");
        
        DoSyncAll();
    }

    // language=regex
    [GeneratedRegex("^[a-zA-Z0-9]+$")]
    private static partial Regex MachineNameRegex();
}
