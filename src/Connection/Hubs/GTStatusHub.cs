/*
 * Implements the server-side hub that relays each satellite report to every connected client,
 * including the sender. For shutdown info it also sends an acknowledgement back to the caller.
 * Each method starts its client sends and returns without awaiting them.
 */
using Microsoft.AspNetCore.SignalR;
using NLog;
using service.Connection.Hubs.Clients;

namespace service.Connection.Hubs;

public class GTStatusHub : Hub<IGTStatusClient>
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    public void SendShutdownInfo(string name, string shutdownInfo)
    {
        Logger.Debug("send shutdown information");
        Clients.All.SendShutdownInfo(name, shutdownInfo);
        // The acknowledgement goes only to the connection that sent the shutdown info.
        Clients.Caller.ReceivedShutdownInfo();
    }

    public void SendStatus(string name, string status)
    {
        Logger.Debug("send status");
        // Sent to all clients; only connections that registered a "SendStatus" handler act on it.
        Clients.All.SendStatus(name, status);
    }

    public void SendSyncStatus(string name, string syncStatus)
    {
        Logger.Debug("send sync status");
        Clients.All.SendSyncStatus(name, syncStatus);
    }

    public void UpdateStatus(string name, string status)
    {
        Logger.Debug("update status");
        Clients.All.UpdateStatus(name, status);
    }
}
