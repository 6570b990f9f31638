/*
 * Satellite client contract for delete, restart, stop and sync commands, each asynchronous.
 */
using System.Threading.Tasks;

namespace service.Connection.Hubs.Clients;

public interface IGTSatelliteClient
{
    Task Delete(string name);
    Task Restart(string name);

    Task Stop(string name);

    Task SyncNow();

    Task SyncSat(string name);
}
