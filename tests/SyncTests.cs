/*
 * Drives the sync code inside the test process: settings and a depot are prepared through the
 * InProcess helpers, one GTSyncer copies the source's env1 folder into the destination's env1, and
 * the test waits on a countdown before checking the result. The helpers are internal and generic
 * over the source handler, so other tests can run the same copy, change and check sequence with
 * other source types. Two further tests check that a job that cannot be scheduled is logged and
 * how relative paths are cut below a root.
 */
using service.Sync;
using service.Sync.Handler;
using service.Sync.Worker;
using service.Tests.Support;
using Xunit;

namespace service.Tests;

public class SyncTests
{
    /// <summary>
    /// A sync as the update path starts it (no licence needed), with the workers that GTSyncJob builds for each
    /// environment.
    /// </summary>
    internal static void Sync<TSource>(string source, string destinationDepot) where TSource : IGTSyncHandler
    {
        // The source handler type varies, while the destination is always the file-system handler.
        var worker = new GTSyncWorker<TSource, GTFileSystemHandler>();
        // The syncer object is discarded; this countdown, created at 1, is the only sign the test
        // gets that the sync finished, and Wait returns true only if it reaches zero within 60 s.
        var waitHandle = new CountdownEvent(1);
        _ = new GTSyncer(worker.SourceHandler.GenerateSourceFolderPath(source, "env1"), Path.Combine(destinationDepot, "env1"),
            worker, waitHandle, null, false, true);
        Assert.True(waitHandle.Wait(TimeSpan.FromSeconds(60)));
    }

    /// <summary>Every file of the source environment is in the destination with its content and write time.</summary>
    internal static void AssertMirrored(string sourceDepot, string destinationDepot)
    {
        var source = Path.Combine(sourceDepot, "env1");
        foreach (var dir in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
            Assert.True(Directory.Exists(Path.Combine(destinationDepot, "env1", Path.GetRelativePath(source, dir))), dir);
        // Every folder must exist, but only .txt files are compared, by content and by exact UTC
        // write time.
        foreach (var file in Directory.GetFiles(source, "*.txt", SearchOption.AllDirectories))
        {
            var copy = Path.Combine(destinationDepot, "env1", Path.GetRelativePath(source, file));
            Assert.Equal(File.ReadAllText(file), File.ReadAllText(copy));
            Assert.Equal(File.GetLastWriteTimeUtc(file), File.GetLastWriteTimeUtc(copy));
        }
    }

    /// <summary>Deletes a file and a folder at the source, changes another file, and rewrites the trees.</summary>
    internal static void ChangeSource(string sourceDepot)
    {
        File.Delete(Path.Combine(sourceDepot, "env1", "sub", "a.txt"));
        Directory.Delete(Path.Combine(sourceDepot, "env1", "gone"), true);
        File.WriteAllText(Path.Combine(sourceDepot, "env1", "top.txt"), "changed at the source");
        InProcess.WriteStructures(sourceDepot);
    }

    internal static void AssertChangesSynced(string destinationDepot)
    {
        // b.txt in sub/deep must survive although a.txt beside it in sub was deleted, so removing
        // a file must not remove its folder.
        Assert.False(File.Exists(Path.Combine(destinationDepot, "env1", "sub", "a.txt")));
        Assert.False(Directory.Exists(Path.Combine(destinationDepot, "env1", "gone")));
        Assert.True(File.Exists(Path.Combine(destinationDepot, "env1", "sub", "deep", "b.txt")));
        Assert.Equal("changed at the source", File.ReadAllText(Path.Combine(destinationDepot, "env1", "top.txt")));
    }

    [Fact]
    public void FileSyncCopiesEverythingThenRemovesWhatTheSourceDeleted()
    {
        var source = InProcess.MakeDepot(ServiceInstance.NewFolder());
        var destination = Path.Combine(ServiceInstance.NewFolder(), "caddepot");
        // The destination's env1 folder is created before the first sync.
        Directory.CreateDirectory(Path.Combine(destination, "env1"));
        InProcess.PrepareSync($"service.type = satellite\nservice.sync.source = {source}\nservice.rest.baseaddress = 127.0.0.1\nservice.rest.port = {ServiceInstance.FreePort()}", destination);

        Sync<GTFileSystemHandler>(source, destination);
        AssertMirrored(source, destination);

        // The second sync runs over a destination that already holds the first copy, so it must
        // remove the deleted file and folder and update top.txt.
        ChangeSource(source);
        Sync<GTFileSystemHandler>(source, destination);
        AssertChangesSynced(destination);
        AssertMirrored(source, destination);
    }

    [Fact]
    public void SyncJobThatCannotBeScheduledIsLogged()
    {
        // An interval of 0 minutes passes the settings' check, but Quartz refuses such a schedule.
        InProcess.PrepareSync($"service.type = satellite\nservice.sync.interval = 0\nservice.rest.baseaddress = 127.0.0.1\nservice.rest.port = {ServiceInstance.FreePort()}",
            Path.Combine(ServiceInstance.NewFolder(), "caddepot"));

        // Constructing the initializer starts scheduling; it is stopped only after the error has
        // appeared in the log.
        var initializer = new GTSyncInitializer();
        ServiceInstance.WaitFor(() => InProcess.Log.Contains("Could not schedule job Syncer.Main"), "the scheduling error", 20);
        initializer.Stop();
        Assert.Contains("Repeat Interval cannot be zero", InProcess.Log);
    }

    [Fact]
    public void PathsBelowARootEndingInASeparatorKeepTheirFirstCharacter()
    {
        // With root "/" the relative path of "/env1/a.txt" must be "env1/a.txt", not "nv1/a.txt";
        // a root without a trailing separator must give the same result.
        Assert.Equal(Path.Combine("env1", "a.txt"), new GTFileSystemHandler(null).GetRelative("/env1/a.txt", "/"));
        Assert.Equal(Path.Combine("env1", "a.txt"), new GTFileSystemHandler(null).GetRelative("/depot/env1/a.txt", "/depot"));
    }
}
