/*
 * Shares the command handling used by both main and satellite connections. Restart and stop act
 * only for this computer's name, ignoring case, and report a shutdown reason before acting. A full
 * sync triggers the scheduler's job group without awaiting it.
 */
using Microsoft.AspNetCore.SignalR.Client;
using service.Config;
using service.Info;
using service.Quartz;
using service.Update;

namespace service.Connection.Builder;

public class GTServiceConnection : GTAbstractConnection
{
    protected GTServiceConnection(string endpoint)
        : base(endpoint)
    {
    }

    protected static void DoSyncAll()
    {
        GTQuartzScheduler.GetInstance().TriggerJobGroupAsync().ConfigureAwait(false);
    }
    
    protected static void OnRestart(string name)
    {
        if (!string.Equals(GTServiceConfig.ComputerName, name, StringComparison.OrdinalIgnoreCase)) return;
        
        Logger.Info("restart {0}", name);

        // The reason is reported before the restart, while the process can still send it.
        SendShutdownInfo("Restart");
        GTUpdateManager.RestartThread();
    }
    
    protected static void OnStop(string name)
    {
        if (!string.Equals(GTServiceConfig.ComputerName, name, StringComparison.OrdinalIgnoreCase)) return;

        Logger.Info("stop {0}", name);
        
        SendShutdownInfo("Stop");
        GTGlobals.DoStop(0);
    }

    private static void SendShutdownInfo(string reason)
    {
        // The time is formatted with the current culture's DateTime.ToString format, in UTC.
        var info = new GTShutdownInfo
        {
            ShutDownTime = DateTime.UtcNow.ToString(),
            ErrorMessage = reason
        };
        
        info.SendShutdownInfo();
    }
}
