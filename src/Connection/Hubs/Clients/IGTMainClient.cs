/*
 * Asynchronous commands for main clients: restart, start, stop and share syncing.
 */
using System.Threading.Tasks;

namespace service.Connection.Hubs.Clients;

public interface IGTMainClient
{
    Task Restart(string name);

    Task Start(string url);

    Task Stop(string name);

    Task SyncSatShare(string name);

    Task SyncSharesNow();
}
