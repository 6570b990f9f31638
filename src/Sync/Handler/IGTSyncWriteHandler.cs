using System.Collections.Generic;
using System.IO;
using service.Info;

namespace service.Sync.Handler;

/// <summary>
///     Adapter interface to use filesystem and ftp as PRODUCER
/// </summary>
public interface IGTSyncWriteHandler
{
    void Clear();

    /// <summary>
    ///     Joins folders together for a save path building.
    /// </summary>
    /// <param name="folders">One or many folder names.</param>
    /// <returns>Combined Path</returns>
    string Combine(params string[] folders);

    void CreateDirectory(string path);

    void DeleteFile(string path);

    void DeleteFolder(string folder,
        bool recursive = false);

    /// <summary>
    ///     Does a save folder exist?
    /// </summary>
    /// <param name="path">Save path for your file system.</param>
    /// <returns>Success of search</returns>
    bool DirExists(string path);

    /// <summary>
    /// Pulls one environment from the source handler and returns whether the sync succeeded.
    /// </summary>
    bool DoSync(string environment,
        IGTSyncReadHandler sourceHandler);

    /// <summary>
    ///     Does a save file exist?
    /// </summary>
    /// <param name="path">Save path to the file for your used file system.</param>
    /// <returns>Will returns true if exists.</returns>
    bool FileExists(string path);

    string GetParent(string sourceFolder);

    string GetRoot();

    /// <summary>
    /// Lists environment names present in a share path.
    /// </summary>
    IEnumerable<string> GetShareEnvs(string path);

    /// <summary>
    /// Sync information keyed by environment name.
    /// </summary>
    Dictionary<string, GTSyncInformation> GetSyncEnvInfo(string path);

    void MoveDirectory(string oldPath,
        string newPath);

    void SetTimeAndSecurityContext(string destinationFile,
        GTFileInfo key);

    void WriteFile(Stream reader,
        string destination);
}
