/*
 * Runs the FTP and HTTP sync handlers in the test process against local servers. SyncThroughServer
 * is the common path: it sets up the service's globals for a satellite, lists environments through
 * the handler, syncs twice with a change to the server's depot in between and checks the
 * destination each time. Further tests cover a server that is not there, the FTP handler's upload
 * and folder delete, and a running main that mirrors its environments to an FTP share.
 */
using System.IO.Compression;
using FluentFTP.Exceptions;
using service.Sync.Handler;
using service.Sync.Worker;
using service.Tests.Support;
using Xunit;

namespace service.Tests;

public class FtpHttpTests
{
    /// <summary>
    /// Satellite settings for one handler and source on a free REST port; more appends lines such
    /// as credentials.
    /// </summary>
    private static string Settings(string handler, string source, string more = "") =>
        $"service.type = satellite\nservice.sync.handler = {handler}\nservice.sync.source = {source}\n" +
        $"service.rest.baseaddress = 127.0.0.1\nservice.rest.port = {ServiceInstance.FreePort()}\n{more}";

    /// <summary>The environment list and two syncs of a depot that the server serves, with a change between them.</summary>
    private static void SyncThroughServer<THandler>(Server server, string source, string settings) where THandler : IGTSyncHandler
    {
        var destination = Path.Combine(ServiceInstance.NewFolder(), "caddepot");
        Directory.CreateDirectory(Path.Combine(destination, "env1"));
        InProcess.PrepareSync(settings, destination);
        Assert.True(GTGlobals.Config.ConfRight, InProcess.Log);

        // The worker takes the tested handler as source and the file-system handler as
        // destination; only the source side is asked for names here.
        var names = new GTSyncWorker<THandler, GTFileSystemHandler>().SourceHandler.GetEnvironmentNames(source, destination);
        Assert.Equal(new[] { "env1" }, names);

        SyncTests.Sync<THandler>(source, destination);
        SyncTests.AssertMirrored(Path.Combine(server.Root, "caddepot"), destination);
        // The change is made to the server's copy, so the second sync must carry it over the
        // server.
        SyncTests.ChangeSource(Path.Combine(server.Root, "caddepot"));
        SyncTests.Sync<THandler>(source, destination);
        SyncTests.AssertChangesSynced(destination);
    }

    [Fact]
    public void FtpSourceWithEncryptedCredentialsSyncs()
    {
        var root = ServiceInstance.NewFolder();
        InProcess.MakeDepot(root);
        using var server = Server.Ftp(root, "ftpuser", "s3cret");
        var source = $"ftp://127.0.0.1:{server.Port}/caddepot";

        // The server accepts only ftpuser with s3cret, so a passing sync shows the config
        // decrypted the encoded credentials.
        SyncThroughServer<GTFtpHandler>(server, source, Settings("ftp", source,
            $"service.sync.user = {Credentials.Encode("ftpuser", '-')}\nservice.sync.password = {Credentials.Encode("s3cret", '!')}\n"));
    }

    [Fact]
    public void HttpSourceSyncs()
    {
        var root = ServiceInstance.NewFolder();
        InProcess.MakeDepot(root);
        using var server = Server.Http(root);
        var source = $"http://127.0.0.1:{server.Port}/caddepot";

        SyncThroughServer<GTHttpHandler>(server, source, Settings("http", source));
    }

    [Fact]
    public void UnreachableServerEndsTheRunWithItsError()
    {
        // A free port with nothing listening: the run fails on the first environment's tree zip,
        // logs that URL and leaves env1 empty.
        var source = $"ftp://127.0.0.1:{ServiceInstance.FreePort()}/caddepot";
        var destination = Path.Combine(ServiceInstance.NewFolder(), "caddepot");
        Directory.CreateDirectory(Path.Combine(destination, "env1"));
        InProcess.PrepareSync(Settings("ftp", source, "service.sync.user = anonymous\n"), destination);

        SyncTests.Sync<GTFtpHandler>(source, destination);

        Assert.Contains($"Cannot sync with main server, {source}/env1/gts_filetree_structure.zip not found.", InProcess.Log);
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(destination, "env1")));
    }

    [Fact]
    public void FtpHandlerUploadsAStreamThatCannotSeekAndDeletesAFullFolderOnlyWithRecursion()
    {
        var root = ServiceInstance.NewFolder();
        using var server = Server.Ftp(root);
        InProcess.PrepareSync(Settings("ftp", $"ftp://127.0.0.1:{server.Port}/caddepot", "service.sync.user = anonymous\n"),
            Path.Combine(ServiceInstance.NewFolder(), "caddepot"));
        // Set up after PrepareSync, so the globals with the anonymous user exist before the
        // handler is used.
        var handler = new GTFtpHandler(null);
        var folder = $"ftp://127.0.0.1:{server.Port}/share";
        handler.CreateDirectory(folder);

        // 300,000 bytes repeating 0 to 250.
        var content = Enumerable.Range(0, 300_000).Select(i => (byte)(i % 251)).ToArray();
        var packed = new MemoryStream();
        // leaveOpen keeps packed usable after the compressor is disposed and has flushed; Position
        // is reset so decompression reads from the start.
        using (var zip = new GZipStream(packed, CompressionLevel.Fastest, true))
            zip.Write(content);
        packed.Position = 0;
        // A decompressing GZipStream cannot seek or tell its length, so WriteFile has to upload by
        // reading forward only.
        handler.WriteFile(new GZipStream(packed, CompressionMode.Decompress), folder + "/big.bin");
        Assert.Equal(content, File.ReadAllBytes(Path.Combine(root, "share", "big.bin")));

        // Deleting a non-empty folder without recursion fails with an FTP command error and leaves
        // the file; with true the folder and its file go.
        Assert.Throws<FtpCommandException>(() => handler.DeleteFolder(folder));
        Assert.True(File.Exists(Path.Combine(root, "share", "big.bin")));
        handler.DeleteFolder(folder, true);
        Assert.False(Directory.Exists(Path.Combine(root, "share")));
    }

    [Fact]
    public void FtpShareGetsTheEnvironmentsAndLiveChanges()
    {
        using var server = Server.Ftp(ServiceInstance.NewFolder());
        using var main = new ServiceInstance("service.type = main\nservice.sync.user = anonymous");
        File.WriteAllText(Path.Combine(main.Program, "conf", "gt_service_share_ftp1.cfg"),
            $"service.share.handler = ftp\nservice.satellite.share = ftp://127.0.0.1:{server.Port}/share\n");
        Directory.CreateDirectory(Path.Combine(main.Depot, "env1"));
        Directory.CreateDirectory(Path.Combine(main.Depot, "env2"));
        main.Start();

        // The check runs against the FTP server's share folder, where the main's ftp1 share
        // points.
        WatcherTests.AssertShareMirrors(main, Path.Combine(server.Root, "share"));
    }
}
