/*
 * Combined read-and-write operations over a sync location: path building, counting and sizing,
 * creating, deleting and moving, streamed reading and writing, and environment lookups. It offers
 * the members of the read and write handler interfaces except their state properties, Clear,
 * GetRoot, Init and DoSync, so GetMetaData takes the source folder explicitly.
 */
using System.Collections.Generic;
using System.IO;
using service.Info;

namespace service.Sync.Handler;

/// <summary>
///     Adapter interface to use filesystem and ftp
/// </summary>
public interface IGTSyncHandler
{
    string Combine(params string[] folders);

    long CountFiles(string dirName);

    long CountFolders(string dirName);

    void CreateDirectory(string path);

    void DeleteFile(string path);

    /// <summary>
    /// Non-recursive unless the caller passes true.
    /// </summary>
    void DeleteFolder(string folder,
        bool recursive = false);

    bool DirExists(string path);

    long DirSize(string dirName);

    bool FileExists(string path);

    string GenerateSourceFolderPath(string source,
        string environmentName);

    IEnumerable<string> GetEnvironmentNames(string      source,
        string      destination);

    string GetEnvVersion(string env);

    Stream GetFileReader(string file);

    GTMetaData GetMetaData(string sourceFolder,
        string env);

    string GetParent(string sourceFolder);

    string GetRelative(string fullName,
        string sourceRoot);

    IEnumerable<string> GetShareEnvs(string path);

    Dictionary<string, GTSyncInformation> GetSyncEnvInfo(string path);

    void MoveDirectory(string oldPath,
        string newPath);

    void SetTimeAndSecurityContext(string destinationFile,
        GTFileInfo key);

    void WriteFile(Stream reader,
        string destination);
}
