/*
 * Handles the "/satellite" hub connection, registering command handlers only when this instance is
 * not the main one. Name-bearing commands act only when the name matches this computer, ignoring
 * case. SyncNow syncs unconditionally. Delete runs a local script and then stops the service.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.AspNetCore.SignalR.Client;
using service.Config;

namespace service.Connection.Builder;

public class GTSatelliteConnection : GTServiceConnection
{
    public GTSatelliteConnection(bool isMain)
        : base("/satellite")
    {
        if (isMain) return;
        
        Connection.On<string>("Restart", OnRestart);
        Connection.On<string>("Stop", OnStop);
        Connection.On<string>("Delete", OnDelete);
        Connection.On<string>("SyncSat", OnSyncSat);
        Connection.On("SyncNow", OnSyncNow);
    }

    private void OnDelete(string name)
    {
        // The check is repeated here because OnStop checks again before stopping.
        if (!string.Equals(GTServiceConfig.ComputerName, name, StringComparison.OrdinalIgnoreCase)) return;

        Logger.Info("delete {0}", name);
        var cmd = Path.Combine(Environment.CurrentDirectory, "deleteService.cmd");
        // The shell has to run the process here, because the "runas" verb asks Windows for
        // elevation; on other systems no verb is set.
        var info = new ProcessStartInfo("cmd.exe")
        {
            CreateNoWindow = true,
            UseShellExecute = true,
            Verb = OperatingSystem.IsWindows() ? "runas" : null,
            Arguments = $"/C \"{cmd}\""
        };
        
        Process.Start(info);
        // Stops through OnStop, which sends shutdown info "Stop" and exits with code 0.
        OnStop(name);
    }

    private void OnSyncNow()
    {
        Logger.Info("sync now");
        
        DoSyncAll();
    }

    private void OnSyncSat(string name)
    {
        if (!string.Equals(GTServiceConfig.ComputerName, name, StringComparison.OrdinalIgnoreCase)) return;

        Logger.Info("sync satellite {0}", name);
        
        DoSyncAll();
    }
}
