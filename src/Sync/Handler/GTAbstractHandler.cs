/*
 * Provides the base for storage back ends that the sync reads from and writes to. Subclasses
 * supply raw stream access and file operations, and the base builds existence checks, metadata
 * loading and environment listing on top of GetFileReader. Structure files are fetched by copying
 * a remote zip to a local path with CopyFromWeb. The first entry of that zip is then read as JSON
 * into a GTMetaData tree or a list of environment names. Counting, sizing and share listing
 * default to zero or empty results until a back end overrides them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using NLog;
using service.Enums;
using service.Info;
using service.Sync.Worker;
using service.Utils;

namespace service.Sync.Handler;

public abstract class GTAbstractHandler : IGTSyncHandler
{
    protected readonly IGTSyncWorker Worker;
    protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    protected GTAbstractHandler(IGTSyncWorker worker)
    {
        Worker = worker;
    }

    public virtual string Combine(params string[] folders)
    {
        StringBuilder sb = new StringBuilder();
        sb.Append(folders[0].TrimEnd('/'));
        foreach (string folder in folders.Skip(1))
        {
            sb.Append('/');
            sb.Append(folder);
        }
        return sb.ToString().Replace("\\", "/");
    }

    public virtual long CountFiles(string dirName)
    {
        return 0;
    }

    public virtual long CountFolders(string dirName)
    {
        return 0;
    }

    public abstract void CreateDirectory(string path);

    public virtual long DirSize(string dirName)
    {
        return 0;
    }

    public abstract void MoveDirectory(string oldPath, string newPath);
    public abstract void DeleteFile(string path);
    public abstract void DeleteFolder(string folder, bool recursive = false);
    public abstract bool DirExists(string path);

    /// <summary>
    /// Tests existence by downloading the whole file to a random temp file. Any exception from the
    /// copy counts as missing, and the temp file is removed in every case.
    /// </summary>
    public virtual bool FileExists(string path)
    {
        string tempFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        try
        {
            CopyFromWeb(path, tempFile);
            return true;
        }
        catch
        {
            return false;
        }
        finally
        {
            if (File.Exists(tempFile))
            {
                GTFileUtil.DeleteFile(tempFile);
            }
        }
    }

    public virtual string GenerateSourceFolderPath(string source, string environmentName)
    {
        return Combine(source, environmentName);
    }

    public virtual string GetEnvVersion(string env)
    {
        return string.Empty;
    }
    public abstract void SetTimeAndSecurityContext(string destinationFile, GTFileInfo key);

    /// <summary>
    /// Copies the tree zip into the env folder, which is a local path, and parses it there. Any
    /// failure, such as a missing remote file or a missing env folder, yields null instead of
    /// throwing.
    /// </summary>
    public virtual GTMetaData GetMetaData(string sourceFolder, string env)
    {
        try
        {
            string fileFromZip = Combine(sourceFolder, "gts_filetree_structure.zip");
            string destinationFile = Path.Combine(env, "gts_filetree_structure.zip");

            CopyFromWeb(fileFromZip, destinationFile);
            return ZipToMetaData(destinationFile);
        }
        catch
        {
            return null;
        }
    }

    public virtual string GetParent(string sourceFolder)
    {
        Uri uri = new Uri(sourceFolder);
        return uri.AbsoluteUri.Remove(uri.AbsoluteUri.Length - uri.Segments.Last().Length);
    }

    /// <summary>
    /// Assumes fullName starts with sourceRoot. The prefix is cut by length only, so a separator
    /// after the root stays at the front of the result.
    /// </summary>
    public virtual string GetRelative(string fullName, string sourceRoot)
    {
        return fullName.Substring(sourceRoot.Length);
    }

    protected static IEnumerable<string> ZipToCadDepotList(string zipFile)
    {
        return JsonConvert.DeserializeObject<List<string>>(ReadZipFile(zipFile));
    }

    /// <summary>
    /// Unlike ZipToCadDepotList, this swallows parse errors and returns null.
    /// </summary>
    protected static GTMetaData ZipToMetaData(string zipFile)
    {
        try
        {
            return JsonConvert.DeserializeObject<GTMetaData>(ReadZipFile(zipFile));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The downloaded zip stays in destination, and a failed download or parse throws to the
    /// caller.
    /// </summary>
    public virtual IEnumerable<string> GetEnvironmentNames(string source, string destination)
    {
        string structureZip = Combine(source, "gts_caddepot_structure.zip");

        CopyFromWeb(structureZip, Path.Combine(destination, "gts_caddepot_structure.zip"));

        return ZipToCadDepotList(Path.Combine(destination, "gts_caddepot_structure.zip"));
    }

    public virtual IEnumerable<string> GetShareEnvs(string path)
    {
        return new List<string>();
    }

    public virtual Dictionary<string, GTSyncInformation> GetSyncEnvInfo(string path)
    {
        return new Dictionary<string, GTSyncInformation>();
    }

    public abstract Stream GetFileReader(string file);

    /// <summary>
    /// Creates or overwrites destFile, and the directory that holds it must already exist.
    /// </summary>
    private void CopyFromWeb(string source, string destFile)
    {
        using Stream stream = GetFileReader(source);
        using FileStream fileStream = File.Create(destFile);
        stream.CopyTo(fileStream);
    }

    public abstract void WriteFile(Stream reader, string destination);

    /// <summary>
    /// Only the first entry of the archive is read, as text, and an empty archive makes First
    /// throw.
    /// </summary>
    private static string ReadZipFile(string zipFile)
    {
        using ZipArchive zipArchive = ZipFile.Open(zipFile, ZipArchiveMode.Read);
        using Stream stream = zipArchive.Entries.First().Open();
        using StreamReader streamReader = new StreamReader(stream);

        return streamReader.ReadToEnd();
    }
}
