/*
 * Brings a destination tree in line with a source tree already loaded by an IGTSyncReadHandler.
 * DoSync sets FolderPath and walks the destination. It then deletes the folders and files that the
 * source lacks and creates the folders the source has, comparing paths relative to each side's
 * root. File contents are not copied here, and the other members pass single operations through to
 * the back end H. The result tells whether any deletion counted as a real change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using service.Info;
using service.Sync.Worker;

namespace service.Sync.Handler;

public class GTSyncDestinationHandler<H> : GTAbstractSyncHandler<H>, IGTSyncWriteHandler where H : IGTSyncHandler
{
    public GTSyncDestinationHandler(IGTSyncWorker worker)
        : base(worker)
    {
    }

    public void CreateDirectory(string path)
    {
        Handler.CreateDirectory(path);
    }

    public void DeleteFile(string path)
    {
        Handler.DeleteFile(path);
    }

    public void DeleteFolder(string folder, bool recursive = false)
    {
        Handler.DeleteFolder(folder, recursive);
    }

    public bool DirExists(string path)
    {
        return Handler.DirExists(path);
    }

    public bool FileExists(string path)
    {
        return Handler.FileExists(path);
    }

    public void MoveDirectory(string oldPath, string newPath)
    {
        Handler.MoveDirectory(oldPath, newPath);
    }

    public void SetTimeAndSecurityContext(string destinationFile, GTFileInfo key)
    {
        Handler.SetTimeAndSecurityContext(destinationFile, key);
    }

    /// <summary>
    /// Folders are deleted before files, so files inside removed folders may already be gone when
    /// file deletion runs over them. Such files are either skipped by the back end or logged as
    /// errors.
    /// </summary>
    public bool DoSync(string environment, IGTSyncReadHandler sourceHandler)
    {
        // Init appends to Directories and Files without clearing them, so Clear is needed between
        // runs on the same instance.
        Init(environment);
        var sync = SearchForDeletedFolders(sourceHandler.Directories);
        // The || keeps sync on the right, so file deletion still runs when folders were already
        // deleted.
        sync = SearchForDeletedFiles(MakeFilesRelative(sourceHandler.Files, sourceHandler.GetParent(sourceHandler.FolderPath))) ||
               sync;
        CreateNewFolders(sourceHandler.Directories);

        return sync;
    }

    public IEnumerable<string> GetShareEnvs(string path)
    {
        return Handler.GetShareEnvs(path);
    }

    public Dictionary<string, GTSyncInformation> GetSyncEnvInfo(string path)
    {
        return Handler.GetSyncEnvInfo(path);
    }

    public void WriteFile(Stream reader, string destination)
    {
        Handler.WriteFile(reader, destination);
    }

    private void CreateNewFolders(IEnumerable<string> sourceFolders)
    {
        Logger.Info("Searching for new folders in {0}", FolderPath);
        // Takes a set difference on relative names. Case and separator style must match on both
        // sides for a folder to count as present.
        List<string> list = sourceFolders.Except(Directories).ToList();
        if (!list.Any())
        {
            return;
        }

        Logger.Info("Found {0} new folders", list.Count());
        foreach (var folder in list.Select(
                     newFolder => Combine(GetRoot(), newFolder.TrimStart('\\', '/'))))
        {
            Logger.Info("Creating folder {0}", folder);
            CreateDirectory(folder);
        }
    }

    private void GetAllFilesAndFolders()
    {
        GTMetaData metaData = new GTMetaData(FolderPath);
        string parent = GetRoot();
        GetAllFilesAndFolders(metaData, parent, parent);
    }

    private void Init(string environment)
    {
        FolderPath = environment;
        string root = GetRoot();
        Logger.Debug("Generating local file structure {0}", root);
        GetAllFilesAndFolders();
        Logger.Debug("Information from {0} generated.", root);
    }

    private static List<string> MakeFilesRelative(IEnumerable<GTFileInfo> directories, string rootPath)
    {
        // Expects every FullName to start with rootPath. The prefix is cut by length and leading
        // separators are trimmed.
        return directories.Select(fi => fi.FullName.Substring(rootPath.Length).TrimStart('\\', '/')).ToList();
    }

    private bool SearchForDeletedFiles(IEnumerable<string> relativeSourceFiles)
    {
        bool result = false;
        Logger.Info("Searching for deleted files in {0}", FolderPath);
        string root = GetRoot();
        var list = MakeFilesRelative(Files, root).Except(relativeSourceFiles).ToList();
        if (!list.Any())
        {
            return false;
        }

        Logger.Info("Found {0} deleted file(s)", list.Count());
        foreach (var file in
                 list.Select(deletedFile => Combine(root, deletedFile.TrimStart('\\', '/'))))
        {
            Thread.Sleep(1);
            try
            {
                // The tree structure zip is never deleted and never counted.
                if (file.EndsWith("gts_filetree_structure.zip"))
                    continue;

                // Update logs, restart.bat and gts_service_update.exe are still deleted, but
                // removing them does not make the result true.
                if (!file.EndsWith("gts_update.log") && !file.EndsWith("gts_update.0.log") &&
                    !file.EndsWith("gts_update.1.log") && !file.EndsWith("restart.bat") && !file.EndsWith("gts_service_update.exe"))
                    result = true;

                Logger.Info("Deleting file {0}", file);
                DeleteFile(file);
            }
            catch (Exception ex)
            {
                Logger.Error("Can not delete file {0}", file);
                Logger.Debug(ex);
            }
        }

        return result;
    }

    private bool SearchForDeletedFolders(IEnumerable<string> sourceFolders)
    {
        bool result = false;
        Logger.Info("Searching for deleted folders in {0}", FolderPath);
        List<string> list = Directories.Except(sourceFolders).ToList();
        if (!list.Any())
        {
            return false;
        }

        Logger.Info("Found {0} deleted folder(s)", list.Count());
        foreach (var folder in list.Select(
                     deletedFolder => Combine(GetRoot(), deletedFolder.TrimStart('\\', '/'))))
        {
            Thread.Sleep(1);
            // Every folder slated for deletion counts as a change, even when its deletion fails,
            // because errors are swallowed.
            result = true;
            try
            {
                Logger.Info("Deleting folder {0}", folder);
                DeleteFolder(folder, true);
            }
            catch
            {
            }
        }

        return result;
    }
}
