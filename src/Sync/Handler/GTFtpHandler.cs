using System;
using System.IO;
using FluentFTP;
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
        conn.CreateDirectory(path);
    }

    public override void DeleteFile(string path)
    {
        using FtpClient conn = CreateFtpClient(path);
        conn.DeleteFile(path);
    }

    public override void DeleteFolder(string folder, bool recursive = false)
    {
        using FtpClient conn = CreateFtpClient(folder);
        conn.DeleteDirectory(folder);
    }

    public override bool DirExists(string path)
    {
        using FtpClient conn = CreateFtpClient(path);
        return conn.DirectoryExists(path);
    }

    /// <summary>
    /// The client is disposed when this method returns, while the stream it returned is still in
    /// the caller's hands.
    /// </summary>
    public override Stream GetFileReader(string file)
    {
        using FtpClient conn = CreateFtpClient(file);
        Stream stream = new FtpDataStream(conn);
        conn.DownloadStream(stream, file);

        return stream;
    }

    public override void MoveDirectory(string oldPath, string newPath)
    {
        using FtpClient conn = CreateFtpClient(oldPath);
        conn.MoveDirectory(oldPath, newPath);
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
            connection.SetModifiedTime(destinationFile, key.LastWriteTime);
            connection.SetModifiedTime(destinationFile, key.LastWriteTimeUtc);
        }
        // Grants read and execute to owner, group and others.
        connection.SetFilePermissions(destinationFile,
            FtpPermission.Read | FtpPermission.Execute,
            FtpPermission.Read | FtpPermission.Execute,
            FtpPermission.Read | FtpPermission.Execute);
    }

    public override void WriteFile(Stream reader, string destination)
    {
        using FtpClient conn = CreateFtpClient(destination);

        using Stream stream = new FtpDataStream(conn);
        conn.DownloadStream(stream, destination);
        // Reads the whole source into memory; this needs a seekable stream with a known Length. A
        // single Read call may return fewer bytes than asked for.
        byte[] buffer = new byte[reader.Length];
        reader.Read(buffer, 0, buffer.Length);
        reader.Close();

        conn.UploadBytes(buffer, destination);
    }

    private static FtpClient CreateFtpClient(string path)
    {
        FtpClient conn = new FtpClient(
            path,
            GTGlobals.Config["service.sync.user"],
            GTGlobals.Config["service.sync.password"]);

        conn.AutoConnect();

        return conn;
    }
}
