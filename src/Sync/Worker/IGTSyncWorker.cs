/*
 * Pairs a read handler as source with a write handler as destination. DoSync takes a source
 * folder, an environment, a CountdownEvent for coordinating threads, update information and a
 * name, and reports success as a bool.
 */
using System.Threading;
using service.Info;
using service.Sync.Handler;

namespace service.Sync.Worker;

/// <summary>
///     Syncs source with destination
/// </summary>
public interface IGTSyncWorker
{
    IGTSyncWriteHandler DestinationHandler { get; }

    IGTSyncReadHandler SourceHandler { get; }

    void CopyFile(string source,
        string destination,
        GTFileInfo key);

    bool DoSync(string                 sourceFolder,
        string                 environment,
        CountdownEvent         waitEvent,
        GTUpdateInformation updateInfo,
        string                 name);
}
