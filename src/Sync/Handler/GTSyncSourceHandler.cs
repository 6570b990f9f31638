/*
 * Loads the source side of a sync. Init records the source folder, fetches the tree structure zip
 * through the back end and flattens it into Directories and Files. A destination handler then
 * compares against those lists. The other members pass queries straight through to the back end H,
 * so what they return depends on which handler H is.
 */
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
        return Handler.CountFiles(dirName);
    }

    public long CountFolders(string dirName)
    {
        return Handler.CountFolders(dirName);
    }

    public long DirSize(string dirName)
    {
        return Handler.DirSize(dirName);
    }

    public bool FileExists(string path)
    {
        return Handler.FileExists(path);
    }

    public string GenerateSourceFolderPath(string source, string environmentName)
    {
        return Handler.GenerateSourceFolderPath(source, environmentName);
    }

    public IEnumerable<string> GetEnvironmentNames(string source, string destination)
    {
        return Handler.GetEnvironmentNames(source, destination);
    }

    public string GetEnvVersion(string env)
    {
        return Handler.GetEnvVersion(env);
    }

    public Stream GetFileReader(string file)
    {
        return Handler.GetFileReader(file);
    }

    public string GetRelative(string fullName, string sourceRoot)
    {
        return Handler.GetRelative(fullName, sourceRoot);
    }

    /// <summary>
    /// The zip is read from FolderPath, so Init or FolderPath must come first. The env argument
    /// names the local folder that receives the copy.
    /// </summary>
    public GTMetaData GetMetaData(string env)
    {
        return Handler.GetMetaData(FolderPath, env);
    }

    /// <summary>
    /// Returns an empty string on success and an error message when the structure could not be
    /// loaded. Callers test the text rather than catching an exception.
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
        if (metaData == null)
        {
            string text = "Cannot sync with main server, " +
                          Combine(FolderPath, "gts_filetree_structure.zip") + " not found.";
            Logger.Error(text);

            return text;
        }

        // Entries are stored relative to the parent of FolderPath, the same root the destination
        // side uses for its own walk.
        string rootFolder = GetRoot();

        GetAllFilesAndFolders(metaData, rootFolder, rootFolder);

        return string.Empty;
    }
}
