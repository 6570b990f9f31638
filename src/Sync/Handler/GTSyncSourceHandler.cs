using System.Collections.Generic;
using System.IO;
using service.Sync.Worker;

namespace service.Sync.Handler;

public class GTSyncSourceHandler<H> : GTAbstractSyncHandler<H>, IGTSyncReadHandler where H : IGTSyncHandler
{
    public GTSyncSourceHandler(IGTSyncWorker worker)
        : base(worker)
    {
    }

    public long CountFiles(string dirName)
    {
        H val = Handler;
        return val.CountFiles(dirName);
    }

    public long CountFolders(string dirName)
    {
        H val = Handler;
        return val.CountFolders(dirName);
    }

    public long DirSize(string dirName)
    {
        H val = Handler;
        return val.DirSize(dirName);
    }

    public bool FileExists(string path)
    {
        H val = Handler;
        return val.FileExists(path);
    }

    public string GenerateSourceFolderPath(string source, string sf)
    {
        H val = Handler;
        return val.GenerateSourceFolderPath(source, sf);
    }

    public IEnumerable<string> GetEnvironmentNames(string source, string destination)
    {
        H val = Handler;
        return val.GetEnvironmentNames(source, destination);
    }

    public string GetEnvVersion(string env)
    {
        H val = Handler;
        return val.GetEnvVersion(env);
    }

    public Stream GetFileReader(string file)
    {
        H val = Handler;
        return val.GetFileReader(file);
    }

    public string GetRelative(string fullName, string sourceRoot)
    {
        H val = Handler;
        return val.GetRelative(fullName, sourceRoot);
    }

    public GTMetaData GetMetaData(string env)
    {
        H val = Handler;
        return val.GetMetaData(FolderPath, env);
    }

    /// <summary>
    /// Returns an empty string on success, or an error message when the metadata zip could not be
    /// loaded.
    /// </summary>
    public string Init(string source, string environment)
    {
        FolderPath = source;
        Logger.Debug("Loading structure zip from server {0}", source);
        string text = GetAllFilesAndFolders(environment);
        Logger.Debug("Information from {0} generated.", environment);

        return text;
    }

    private string GetAllFilesAndFolders(string environment)
    {
        GTMetaData metaData = GetMetaData(environment);
        // A null means a missing or unreadable zip; the lists are then left untouched and the text
        // goes back to the caller.
        if (metaData == null)
        {
            string text = "Cannot sync with main server, " +
                          Combine(FolderPath, "gts_filetree_structure.zip") + " not found.";
            Logger.Error(text);

            return text;
        }

        string rootFolder = GetRoot();

        GetAllFilesAndFolders(metaData, rootFolder, rootFolder);

        return string.Empty;
    }
}
