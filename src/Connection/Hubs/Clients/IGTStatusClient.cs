using System.Threading.Tasks;

namespace service.Connection.Hubs.Clients;

public interface IGTStatusClient
{
    /// <summary>
    /// Acknowledges a shutdown notice sent by SendShutdownInfo.
    /// </summary>
    Task ReceivedShutdownInfo();

    Task SendShutdownInfo(string name, string shutdownInfo);

    /// <summary>
    ///     Implemented by main. Pushes an entry to main status client
    /// </summary>
    /// <param name="name">Satellite Name</param>
    /// <param name="status">Satellite Status</param>
    Task SendStatus(string name, string status);

    /// <summary>
    ///     Implemented by main. Pushes an entry to main status client
    /// </summary>
    /// <param name="name">Satellite Name</param>
    /// <param name="syncStatus">Satellite Sync Status</param>
    Task SendSyncStatus(string name,
        string syncStatus);

    /// <summary>
    ///     Implemented by satellite. Pushes an update entry to satellite status client
    /// </summary>
    /// <param name="name">Service Name</param>
    /// <param name="status">Service Status</param>
    Task UpdateStatus(string name, string status);
}
