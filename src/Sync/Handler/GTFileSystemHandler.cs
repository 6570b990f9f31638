/*
 * Implements the back end for local and UNC paths with System.IO. Directories it creates get an
 * inheritable read-and-execute allow rule for Everyone. Files are written to a ".~tmp" sibling
 * that is then copied over the target. Structure zips are copied by the worker rather than by
 * CopyFromWeb, and environment statistics come from GTFileUtil per subfolder. Writes and time
 * settings aimed at gts_service.exe go to gts_service_update.exe, and folder deletion refuses
 * roots and well-known system and user folders.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using NLog;
using service.Enums;
using service.Info;
using service.Sync.Worker;
using service.Utils;

namespace service.Sync.Handler;

public class GTFileSystemHandler : GTAbstractHandler
{
    public GTFileSystemHandler(IGTSyncWorker worker)
        : base(worker)
    {
    }

    public override string Combine(params string[] folders)
    {
        // Gives an absolute, normalized path, so relative parts resolve against the current
        // directory and ".." segments collapse. As with Path.Combine, a rooted later part replaces
        // the parts before it.
        return Path.GetFullPath(Path.Combine(folders));
    }

    public override long CountFiles(string dirName)
    {
        return GTFileUtil.CountFiles(new DirectoryInfo(dirName));
    }

    public override long CountFolders(string dirName)
    {
        return GTFileUtil.CountFolders(new DirectoryInfo(dirName));
    }

    public override void CreateDirectory(string path)
    {
        // CreateDirectory also succeeds when the folder already exists, and the access rule below
        // is still applied in that case.
        Directory.CreateDirectory(path);


        DirectoryInfo? directoryInfo = new DirectoryInfo(path);
        // Any error while changing the ACL is logged at debug level and ignored, and the folder
        // stays created.
        try
        {
            var directorySecurity = directoryInfo.GetAccessControl();
            // Identity: Everyone (World SID)
            var everyoneSid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            // Rights: Read & Execute
            var rule = new FileSystemAccessRule(
                everyoneSid,
                FileSystemRights.ReadAndExecute,
                InheritanceFlags.ContainerInherit |
                InheritanceFlags.ObjectInherit, // apply to files & subfolders
                PropagationFlags.None,
                AccessControlType.Allow
            );

            // Apply permission to directory
            directorySecurity.AddAccessRule(rule);

            // Save back to folder
            directoryInfo.SetAccessControl(directorySecurity);
        }
        catch (Exception e)
        {
            Logger.Debug(e);
        }

    }

    public override void DeleteFile(string path)
    {
        // A missing file is not an error, so repeated deletes return quietly.
        if (!File.Exists(path))
        {
            return;
        }

        Logger.Debug("Deleting file {0}", path);

        GTFileUtil.DeleteFile(path);
    }

    public override void DeleteFolder(string folder, bool recursive = false)
    {
        // Errors, such as a non-empty folder when recursive is false, are logged rather than
        // thrown. Folders rejected by CheckSafeFolder are left in place with no log entry.
        try
        {
            if (Directory.Exists(folder) && CheckSafeFolder(folder))
            {
                Directory.Delete(folder, recursive);
            }
        }
        catch (Exception ex)
        {
            Logger.Error("Could not delete {0}. \nError: {1}", folder, ex);
        }
    }

    public override bool DirExists(string path)
    {
        return Directory.Exists(path);
    }

    public override long DirSize(string dirName)
    {
        return GTFileUtil.DirSize(new DirectoryInfo(dirName));
    }

    public override bool FileExists(string path)
    {
        return File.Exists(path);
    }

    public override string GenerateSourceFolderPath(string source, string environmentName)
    {
        return Path.Combine(source, environmentName);
    }

    public override IEnumerable<string> GetEnvironmentNames(string source, string destination)
    {
        string sourceFile = Path.Combine(source, "gts_caddepot_structure.zip");
        string destFile = Path.Combine(destination, "gts_caddepot_structure.zip");
        GTFileInfo file = new GTFileInfo(new GTMetaData(sourceFile, GTPathType.File, source), source, Combine);
        Worker.CopyFile(source, destFile, file);
        Logger.Info("Copy {0} zu {1}", sourceFile, destFile);

        // The zip is read from the copy in destination that the worker made.
        return ZipToCadDepotList(Path.Combine(destination, "gts_caddepot_structure.zip"));
    }

    /// <summary>
    /// Reads the file version of software\GTS.exe inside the environment folder. A missing exe
    /// gives an empty string, and FileVersion can be null when the exe has no version resource.
    /// </summary>
    public override string GetEnvVersion(string env)
    {
        string file = Path.Combine(env, "software", "GTS.exe");
        if (!File.Exists(file))
        {
            return string.Empty;
        }

        return FileVersionInfo.GetVersionInfo(file).FileVersion;
    }

    public override Stream GetFileReader(string file)
    {
        // FileShare.ReadWrite lets the file be read while another process has it open for writing.
        return File.Open(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
    }

    public override GTMetaData GetMetaData(string sourceFolder, string env)
    {
        try
        {
            // The tree zip is copied into the env folder under GTGlobals.CadDepot before parsing.
            // Any failure is logged at debug level and returns null.
            string destFile = Path.Combine(GTGlobals.CadDepot, env, "gts_filetree_structure.zip");
            Worker.CopyFile(sourceFolder, destFile,
                new GTFileInfo(new FileInfo(Path.Combine(sourceFolder, "gts_filetree_structure.zip"))));
            return ZipToMetaData(destFile);
        }
        catch (Exception e)
        {
            Logger.Debug(e);
            return null;
        }
    }

    public override string GetParent(string sourceFolder)
    {
        // Returns null for a root such as "C:\", and GetRoot passes that null on.
        return Directory.GetParent(sourceFolder)?.FullName;
    }

    public override string GetRelative(string fullName, string sourceRoot)
    {
        // The separator after the root is dropped, so ("C:\r\a.txt", "C:\r") and ("C:\a.txt", "C:\")
        // both give "a.txt".
        return fullName.Substring(sourceRoot.Length).TrimStart('\\', '/');
    }

    public override IEnumerable<string> GetShareEnvs(string path)
    {
        // Lists only the names of immediate subfolders, and a missing path throws.
        return new DirectoryInfo(path).EnumerateDirectories().Select(x => x.Name);
    }

    public override Dictionary<string, GTSyncInformation> GetSyncEnvInfo(string path)
    {
        Dictionary<string, GTSyncInformation> dictionary = new Dictionary<string, GTSyncInformation>();
        // Keys are full subfolder paths as Directory.GetDirectories returns them. Each folder gets
        // three separate GTFileUtil calls for folders, size and files.
        foreach (string environment in Directory.GetDirectories(path))
        {
            dictionary.Add(environment, new GTSyncInformation());
            dictionary[environment].Folders = GTFileUtil.CountFolders(new DirectoryInfo(environment));
            dictionary[environment].TotalSize = GTFileUtil.DirSize(new DirectoryInfo(environment));
            dictionary[environment].FileCount = GTFileUtil.CountFiles(new DirectoryInfo(environment));
            dictionary[environment].SolriNoVersion =
                GetEnvVersion(environment);
            // Change and error counts start at zero here.
            dictionary[environment].ChangedFiles = 0L;
            dictionary[environment].ErrorCount = 0L;
        }

        return dictionary;
    }

    public override void MoveDirectory(string oldPath, string newPath)
    {
        // Failures are logged with the message only and not rethrown, so callers cannot tell that
        // a move failed.
        try
        {
            Directory.Move(oldPath, newPath);
        }
        catch (Exception ex)
        {
            Logger.Error("Could not move directory from {0} to {1}. Error: {2}", oldPath, newPath,
                ex.Message);
        }
    }

    public override void SetTimeAndSecurityContext(string destinationFile, GTFileInfo key)
    {
        if (key != null)
        {
            // Timestamps are applied to gts_service_update.exe, the name WriteFile stores this
            // executable under.
            if (destinationFile.EndsWith("gts_service.exe"))
            {
                destinationFile = destinationFile.Replace("gts_service.exe", "gts_service_update.exe");
            }

            File.SetCreationTime(destinationFile, key.LastAccessTime);
            File.SetCreationTime(destinationFile, key.LastAccessTimeUtc);
            File.SetLastWriteTime(destinationFile, key.LastWriteTime);
            File.SetLastWriteTime(destinationFile, key.LastWriteTimeUtc);
        }

        FileInfo fileInfo = new FileInfo(destinationFile);
        // ACL errors are logged at debug level and ignored.
        try
        {
            SecurityIdentifier sid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            fileInfo.GetAccessControl().AddAccessRule(
                new FileSystemAccessRule(sid, FileSystemRights.ReadAndExecute, AccessControlType.Allow));
        }
        catch (Exception e)
        {
            Logger.Debug(e);
        }
    }

    public override void WriteFile(Stream reader, string destination)
    {
        // Data goes to a ".~tmp" sibling first, so the target is replaced only after the whole
        // stream has been read. A leftover temp file from an earlier run is deleted before
        // writing.
        string tempName = destination + ".~tmp";
        if (File.Exists(tempName))
        {
            GTFileUtil.DeleteFile(tempName);
        }

        using (FileStream fileStream = File.Create(tempName))
        {
            reader.CopyTo(fileStream);
        }

        // The caller's stream is closed here and cannot be reused after WriteFile.
        reader.Close();

        if (destination.EndsWith("gts_service.exe"))
        {
            destination = destination.Replace("gts_service.exe", "gts_service_update.exe");
        }

        // The copy overwrites an existing target, and the temp file is deleted afterwards. If the
        // copy throws, the temp file remains.
        File.Copy(tempName, destination, true);
        GTFileUtil.DeleteFile(tempName);
    }

    /// <summary>
    /// Refuses drive roots, which have no parent, anything under the Windows folder, and exact
    /// matches of the application data, profile, desktop and program files folders. Comparisons are
    /// exact and case-sensitive, so subfolders of the user folders are allowed. The Length guard
    /// skips the prefix test when the Windows folder is empty, since StartsWith("") would match
    /// every path.
    /// </summary>
    private static bool CheckSafeFolder(string folder)
    {
        return new DirectoryInfo(folder).Parent != null &&
               !(Environment.GetFolderPath(Environment.SpecialFolder.Windows) is { Length: > 0 } windows && folder.StartsWith(windows)) &&
               folder != Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) &&
               folder != Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) &&
               folder != Environment.GetFolderPath(Environment.SpecialFolder.Desktop) &&
               folder != Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) &&
               folder != Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
    }
}
