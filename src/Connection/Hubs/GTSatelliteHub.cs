/*
 * Relays satellite commands (delete, restart, stop, sync one, sync all) from any client to every
 * connected client, the sender included, under the same method name; each call is only logged
 * first, with no check on the name and no state kept.
 */
using Microsoft.AspNetCore.SignalR;
using NLog;
using service.Connection.Hubs.Clients;

namespace service.Connection.Hubs
{
    public class GTSatelliteHub : Hub<IGTSatelliteClient>
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public void Delete(string name)
        {
            Logger.Debug("delete satellite: {0}", name);
            Clients.All.Delete(name);
        }

        public void Restart(string name)
        {
            Logger.Debug("restart satellite: {0}", name);
            Clients.All.Restart(name);
        }

        public void Stop(string name)
        {
            Logger.Debug("stop satellite: {0}", name);
            Clients.All.Stop(name);
        }

        public void SyncNow()
        {
            Logger.Debug("sync all satellites now");
            Clients.All.SyncNow();
        }

        public void SyncSat(string name)
        {
            Logger.Debug("sync satellite: {0}", name);
            Clients.All.SyncSat(name);
        }
    }
}
