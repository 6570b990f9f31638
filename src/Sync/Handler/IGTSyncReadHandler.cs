/*
 * Source-side handler that carries state: settable Directories, Files and FolderPath, plus
 * Init(source, environment) returning a string and Clear. Unlike IGTSyncHandler, GetMetaData takes
 * only the environment name, and there are no write, delete or move operations.
 */
using System.Collections.Generic;
using System.IO;

namespace service.Sync.Handler;

/// <summary>
///     Adapter interface to use filesystem and ftp as CONSUMER
/// </summary>
public interface IGTSyncReadHandler
{
    List<string> Directories { get; set; }

    List<GTFileInfo> Files { get; set; }

    string FolderPath { get; set; }

    void Clear();

    string Combine(params string[] folders);

    long CountFiles(string dirName);

    long CountFolders(string dirName);

    long DirSize(string dirName);

    bool FileExists(string path);

    string GenerateSourceFolderPath(string source,
        string environmentName);

    IEnumerable<string> GetEnvironmentNames(string      source,
        string      destination);

    string GetEnvVersion(string env);

    Stream GetFileReader(string file);

    GTMetaData GetMetaData(string env);

    string GetParent(string sourceFolder);

    string GetRelative(string fullName,
        string sourceRoot);

    string GetRoot();

    string Init(string source,
        string environment);
}
