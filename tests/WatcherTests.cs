using System.Diagnostics;
using Newtonsoft.Json.Linq;
using service.FileWatcher;
using service.FileWatcher.Queue;
using service.Tests.Support;
using Xunit;

namespace service.Tests;

public class WatcherTests
{
    [Fact]
    public void TreeIsRewrittenAfterChangesAndWhitelistedChangesPush()
    {
        using var main = new ServiceInstance("service.type = main\nservice.push.whitelist = sub");
        var env = Path.Combine(main.Depot, "env1");
        Directory.CreateDirectory(Path.Combine(env, "sub"));
        foreach (var file in new[] { "old.txt", "sub/a.txt", "sub/gone.txt" })
            File.WriteAllText(Path.Combine(env, file), "1");
        main.Start();
        var written = "Written " + Path.Combine(env, "gts_filetree_structure.zip");
        main.WaitForLog(written);
        // The environment's file system watcher is set up just after its tree is written.
        main.WaitForLog("Starting file system watcher for " + env);
        Thread.Sleep(1000);

        // Renames and changes update the tree in place; creations and deletions rebuild it.
        File.Move(Path.Combine(env, "old.txt"), Path.Combine(env, "renamed.txt"));
        File.AppendAllText(Path.Combine(env, "sub", "a.txt"), "2345");
        main.WaitForLog(written, 2);
        var tree = Tree(env);
        Assert.Equal(new[] { "renamed.txt", "sub" }, Names(tree));
        Assert.Equal(5, (int)tree["Data"].Single(d => (string)d["Name"] == "sub")["Data"].Single(d => (string)d["Name"] == "a.txt")["Size"]);

        File.WriteAllText(Path.Combine(env, "sub", "new.txt"), "new");
        File.Delete(Path.Combine(env, "sub", "gone.txt"));
        main.WaitForLog(written, 3);
        Assert.Equal(new[] { "a.txt", "new.txt" }, Names(Tree(env)["Data"].Single(d => (string)d["Name"] == "sub")));
        Assert.Contains("Send sync now to satellites and shares", main.Log);
        // The program folder is watched too, but its own log file is not a change.
        Assert.DoesNotContain("Name: gts-service.log", main.Log);
    }

    [Fact]
    public void ShareMirrorsDepotChangesLive()
    {
        using var main = new ServiceInstance("service.type = main");
        var share = Path.Combine(main.Root, "share1");
        File.WriteAllText(Path.Combine(main.Program, "conf", "gt_service_share_s1.cfg"), $"service.satellite.share = {share}\n");
        Directory.CreateDirectory(Path.Combine(main.Depot, "env1"));
        Directory.CreateDirectory(Path.Combine(main.Depot, "env2"));
        main.Start();

        AssertShareMirrors(main, share);
    }

    /// <summary>
    /// The share (a folder here, or the folder that an FTP server serves) gets the depot's environment folders,
    /// then the files created, changed, renamed and deleted in env1.
    /// </summary>
    internal static void AssertShareMirrors(ServiceInstance main, string share)
    {
        var env = Path.Combine(main.Depot, "env1");
        ServiceInstance.WaitFor(() => Directory.Exists(Path.Combine(share, "env1")) && Directory.Exists(Path.Combine(share, "env2")), "share folders", service: main);
        // A share queue gets the depot's events once it is set up, which ends with the first full sync of its
        // environment (refused by the licence) and its schedule.
        main.WaitForLog("Synchronization disabled!", 2);
        Thread.Sleep(1000);

        foreach (var file in new[] { "changed.txt", "renamed.txt", "deleted.txt" })
            File.WriteAllText(Path.Combine(env, file), "1");
        ServiceInstance.WaitFor(() => File.Exists(Path.Combine(share, "env1", "deleted.txt")), "created files in the share", service: main);
        Assert.Equal("1", File.ReadAllText(Path.Combine(share, "env1", "changed.txt")));

        File.AppendAllText(Path.Combine(env, "changed.txt"), "2");
        File.Move(Path.Combine(env, "renamed.txt"), Path.Combine(env, "renamed2.txt"));
        File.Delete(Path.Combine(env, "deleted.txt"));
        ServiceInstance.WaitFor(() => !File.Exists(Path.Combine(share, "env1", "deleted.txt")), "deletion in the share", service: main);
        ServiceInstance.WaitFor(() => File.Exists(Path.Combine(share, "env1", "renamed2.txt")), "rename in the share", service: main);
        Assert.False(File.Exists(Path.Combine(share, "env1", "renamed.txt")));
        Assert.Equal("12", File.ReadAllText(Path.Combine(share, "env1", "changed.txt")));
    }

    [Fact]
    public void QueueMissesNoEventAndKeepsItsStackDepthOverManyBatches()
    {
        var delay = GTAbstractQueue.DefaultDelay;
        GTAbstractQueue.DefaultDelay = 0;
        var queue = new CountingQueue(ServiceInstance.NewFolder());
        try
        {
            // The first batch's own event comes in just after the queue was found empty.
            queue.Enqueue(queue.NewEvent());
            ServiceInstance.WaitFor(() => queue.StackDepths.Count == 2, "the event queued while a batch ended", 10);
            for (var batch = 3; batch <= 6; batch++)
            {
                queue.Enqueue(queue.NewEvent());
                ServiceInstance.WaitFor(() => queue.StackDepths.Count == batch, "batch " + batch, 10);
            }

            Assert.Single(queue.StackDepths.Distinct());
        }
        finally
        {
            queue.StopThread();
            GTAbstractQueue.DefaultDelay = delay;
        }
    }

    /// <summary>A queue whose batches only record the worker's stack depth; the first batch queues one more event.</summary>
    private sealed class CountingQueue : GTAbstractQueue
    {
        private readonly string _folder;

        public CountingQueue(string folder)
        {
            _folder = folder;
            SyncLockFile = Path.Combine(folder, ".syncLock");
            WorkerThread = new Thread(WaitForEvent);
            WorkerThread.Start();
        }

        public List<int> StackDepths { get; } = [];

        public GTFileEvent NewEvent() => new(new FileSystemEventArgs(WatcherChangeTypes.Changed, _folder, "a.txt"));

        public override void Enqueue(GTFileEvent fileEvent)
        {
            DoEnqueue(fileEvent, "CountingQueue");
            ReleaseThreadLock(0);
        }

        public override void StopThread()
        {
            IsInterrupted = true;
            SignalEvent?.Set();
        }

        protected override bool Dequeue()
        {
            while (FileEventQueue.TryDequeue(out _))
            {
            }

            StackDepths.Add(new StackTrace().FrameCount);
            if (StackDepths.Count == 1)
                Enqueue(NewEvent());
            return true;
        }
    }

    private static JObject Tree(string environment) =>
        JObject.Parse(ServiceInstance.ReadStructureZip(Path.Combine(environment, "gts_filetree_structure.zip")));

    private static IEnumerable<string> Names(JToken folder) => folder["Data"].Select(d => (string)d["Name"]).Order();
}
