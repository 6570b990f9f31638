/*
 * Relays each command a client sends to the main hub to every connected client, the sender
 * included, under the same method name and with the same argument, logging it at debug level
 * first; no method checks its argument, keeps state or waits for the clients.
 */
using Microsoft.AspNetCore.SignalR;
using NLog;
using service.Connection.Hubs.Clients;

namespace service.Connection.Hubs
{
    public class GTMainHub : Hub<IGTMainClient>
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public void Restart(string name)
        {
            Logger.Debug("restart");
            Clients.All.Restart(name);
        }

        public void Start(string url)
        {
            Logger.Debug("start");
            Clients.All.Start(url);
        }

        public void Stop(string name)
        {
            Logger.Debug("stop");
            Clients.All.Stop(name);
        }

        public void SyncSatShare(string name)
        {
            Logger.Debug("sync sat share: {0}", name);
            Clients.All.SyncSatShare(name);
        }

        public void SyncSharesNow()
        {
            Logger.Debug("sync all shares now");
            Clients.All.SyncSharesNow();
        }
    }
}
