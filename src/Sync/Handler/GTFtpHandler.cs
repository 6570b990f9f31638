using System;
using System.IO;
using FluentFTP;
using FluentFTP.Exceptions;
using service.Sync.Worker;
using service.Utils;

namespace service.Sync.Handler;

public class GTFtpHandler : GTAbstractHandler
{
    public GTFtpHandler(IGTSyncWorker worker) : base(worker)
    {
    }

    /// <summary>
    /// Every operation opens and disposes its own connection, using credentials read from config
    /// each time.
    /// </summary>
    public override void CreateDirectory(string path)
    {
        using FtpClient conn = CreateFtpClient(path);
        conn.CreateDirectory(RemotePath(path));
    }

    public override void DeleteFile(string path)
    {
        using FtpClient conn = CreateFtpClient(path);
        conn.DeleteFile(RemotePath(path));
    }

    public override void DeleteFolder(string folder, bool recursive = false)
    {
        using FtpClient conn = CreateFtpClient(folder);
        if (recursive)
        {
            conn.DeleteDirectory(RemotePath(folder));
            return;
        }

        // RMD removes the folder only when it is empty, as Directory.Delete does without recursion.
        var reply = conn.Execute("RMD " + RemotePath(folder));
        if (!reply.Success)
        {
            throw new FtpCommandException(reply);
        }
    }

    public override bool DirExists(string path)
    {
        using FtpClient conn = CreateFtpClient(path);
        return conn.DirectoryExists(RemotePath(path));
    }

    /// <summary>
    /// The file is read into memory, so the stream stays readable after the client is disposed; a
    /// failed download throws, as a missing local file does.
    /// </summary>
    public override Stream GetFileReader(string file)
    {
        using FtpClient conn = CreateFtpClient(file);
        Stream stream = new MemoryStream();
        if (!conn.DownloadStream(stream, RemotePath(file)))
        {
            throw new FileNotFoundException("Could not download " + file);
        }

        stream.Position = 0;

        return stream;
    }

    public override void MoveDirectory(string oldPath, string newPath)
    {
        using FtpClient conn = CreateFtpClient(oldPath);
        conn.MoveDirectory(RemotePath(oldPath), RemotePath(newPath));
    }

    public override void SetTimeAndSecurityContext(string destinationFile, GTFileInfo key)
    {
        if (key != null && destinationFile.EndsWith("gts_service.exe"))
        {
            destinationFile = destinationFile.Replace("gts_service.exe", "gts_service_update.exe");
        }

        using FtpClient connection = CreateFtpClient(destinationFile);
        if (key != null)
        {
            // The second call overwrites the first with the UTC time.
            connection.SetModifiedTime(RemotePath(destinationFile), key.LastWriteTime);
            connection.SetModifiedTime(RemotePath(destinationFile), key.LastWriteTimeUtc);
        }
        // Grants read and execute to owner, group and others.
        connection.SetFilePermissions(RemotePath(destinationFile),
            FtpPermission.Read | FtpPermission.Execute,
            FtpPermission.Read | FtpPermission.Execute,
            FtpPermission.Read | FtpPermission.Execute);
    }

    public override void WriteFile(Stream reader, string destination)
    {
        using FtpClient conn = CreateFtpClient(destination);

        // The client reads the source to its end, however many reads that takes, so any stream
        // will do.
        conn.UploadStream(reader, RemotePath(destination));
        reader.Close();
    }

    private static FtpClient CreateFtpClient(string path)
    {
        var uri = new Uri(path);
        FtpClient conn = new FtpClient(
            uri.Host,
            GTGlobals.Config["service.sync.user"],
            GTGlobals.Config["service.sync.password"],
            uri.Port);

        conn.AutoConnect();

        return conn;
    }

    /// <summary>
    /// The path on the server of an ftp:// URL, as the client's operations take it.
    /// </summary>
    private static string RemotePath(string url) => Uri.UnescapeDataString(new Uri(url).AbsolutePath);
}
