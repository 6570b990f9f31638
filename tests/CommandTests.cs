/*
 * Drives a running main through its SignalR hubs and checks which satellite or job each command
 * reaches. The first test starts three satellites from the shared fixture and sends Stop, Restart
 * and Delete on the /satellite hub. It compares the shutdown reason each satellite reports on
 * /status with the traces left in its own folders. The second puts the main's program folder up as
 * an update source and watches a new satellite take the update and stop, and the third starts its
 * own main with two share files and calls the /main hub's Start and share-sync commands.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json.Linq;
using service.Tests.Support;
using Xunit;

namespace service.Tests;

[Collection("satellites")]
public class CommandTests
{
    private readonly SatelliteFixture _fixture;

    public CommandTests(SatelliteFixture fixture) => _fixture = fixture;

    [Fact]
    public async Task StopRestartAndDeleteReachOnlyTheirSatellite()
    {
        // Each satellite pulls the fixture's empty depot, so its runs have nothing to copy and
        // finish quickly.
        using var stop = _fixture.Satellite("cmdstop", _fixture.EmptyDepot);
        using var restart = _fixture.Satellite("cmdrestart", _fixture.EmptyDepot);
        using var delete = _fixture.Satellite("cmddelete", _fixture.EmptyDepot);
        foreach (var satellite in new[] { stop, restart, delete })
        {
            // The second finished run plus a status record under each hostname mean every
            // satellite is up and known to the main before any command goes out.
            satellite.WaitForLog("Synchronization finished", 2);
            ServiceInstance.WaitFor(() => _fixture.Record(satellite.Hostname).Length > 0, "record of " + satellite.Hostname);
        }

        // Concurrent because the handler is called by the hub connection while the test thread
        // reads the dictionary; TryAdd keeps the first ErrorMessage per name.
        var shutdowns = new ConcurrentDictionary<string, string>();
        var status = await _fixture.Main.ConnectAsync("/status");
        // Subscribed before the commands are sent, so no shutdown info can arrive unobserved.
        status.On<string, string>("SendShutdownInfo", (name, info) => shutdowns.TryAdd(name, (string)JObject.Parse(info)["ErrorMessage"]));
        var connection = await _fixture.Main.ConnectAsync("/satellite");
        await connection.InvokeAsync("Stop", "cmdstop");
        await connection.InvokeAsync("Restart", "cmdrestart");
        await connection.InvokeAsync("Delete", "cmddelete");
        ServiceInstance.WaitFor(() => stop.HasExited && restart.HasExited && delete.HasExited, "the three satellites to stop", 60);
        await connection.DisposeAsync();
        await status.DisposeAsync();

        Assert.Equal("Stop", shutdowns["cmdstop"]);
        Assert.Equal("Restart", shutdowns["cmdrestart"]);
        // Delete reports the reason Stop; only the deleteService.cmd call checked below tells it
        // apart from a plain stop.
        Assert.Equal("Stop", shutdowns["cmddelete"]);
        Assert.Equal("Stopped", (string)JObject.Parse(_fixture.Record("cmdstop"))["Status"]);
        // Restart shows as a GTSUpdater.exe call logged in the satellite's program folder, which
        // the plain stop never writes.
        Assert.Contains("GTSUpdater.exe", File.ReadAllText(Path.Combine(restart.Program, "gts_update.log")));
        Assert.False(File.Exists(Path.Combine(stop.Program, "gts_update.log")));
        // The delete runs deleteService.cmd from the satellite's program folder through cmd.exe,
        // logged in its bin folder.
        Assert.Contains($"cmd.exe /C {delete.Program}/deleteService.cmd", File.ReadAllText(Path.Combine(delete.Bin, "cmd.exe.log")));
        Assert.False(File.Exists(Path.Combine(stop.Bin, "cmd.exe.log")));
        // sata shares the fixture with these satellites, so its still running shows the commands
        // addressed by name reached no other.
        Assert.False(_fixture.SatA.HasExited);
    }

    [Fact]
    public async Task UpdateFromTheMainsProgramFolderStartsTheUpdaterAndStops()
    {
        var main = _fixture.Main;
        var settings = $"service.type = satellite\nservice.sync.source = {_fixture.EmptyDepot}\nservice.update.source = {main.Program}\n";
        File.WriteAllText(Path.Combine(main.Program, "conf", "gt_service_satupd.cfg"), settings);
        var tree = "Written " + Path.Combine(main.Program, "gts_filetree_structure.zip");
        // Counted before the marker file changes the program folder; one more Written of the tree
        // means the main has republished it with the marker in it.
        var trees = main.Occurrences(tree);
        File.WriteAllText(Path.Combine(main.Program, "update-marker.txt"), "new version");
        main.WaitForLog(tree, trees + 1);

        var progress = new ConcurrentQueue<string>();
        var status = await main.ConnectAsync("/status");
        status.On<string, string>("UpdateStatus", (name, text) => progress.Enqueue(name + ": " + text));
        // prepare puts the same update settings into the satellite's per-computer file before it
        // starts.
        using var satellite = _fixture.Satellite("satupd", _fixture.EmptyDepot,
            s => File.WriteAllText(Path.Combine(s.Program, "conf", "gt_service_satupd.cfg"), settings));
        satellite.WaitForLog("Service needs update");
        ServiceInstance.WaitFor(() => satellite.HasExited, "the updated satellite to stop", 60);
        await status.DisposeAsync();

        // The sync's progress as the main's status records get it.
        Assert.Contains(progress, p => p.StartsWith("satupd: Prepare synchronization. Found  Files "));
        Assert.Contains("satupd: Synchronizing", progress);

        // The marker arriving in the satellite's program folder shows the update copied the main's
        // folder, and the updater log shows the satellite then handed over to GTSUpdater.exe.
        Assert.Equal("new version", File.ReadAllText(Path.Combine(satellite.Program, "update-marker.txt")));
        Assert.Contains("GTSUpdater.exe", File.ReadAllText(Path.Combine(satellite.Program, "gts_update.log")));
    }

    [Fact]
    public async Task MainCommandsStartRemoteServiceAndRunShareJobs()
    {
        // Its own main, not the fixture's, with share files s1 and s2 written before start so both
        // share jobs exist from the start.
        using var main = new ServiceInstance("service.type = main\ndebug = 1");
        Directory.CreateDirectory(Path.Combine(main.Depot, "env1"));
        foreach (var share in new[] { "s1", "s2" })
            File.WriteAllText(Path.Combine(main.Program, "conf", $"gt_service_share_{share}.cfg"), $"service.satellite.share = {main.Root}/{share}\n");
        main.Start();
        // Both jobs are at a known count of two before any command, so SyncSatShare below must
        // lift only s2 to three.
        main.WaitForLog("Calling Execute on job SatShare.s1", 2);
        main.WaitForLog("Calling Execute on job SatShare.s2", 2);

        var connection = await main.ConnectAsync("/main");
        // A name with a space and one with a backslash go first; the sc.exe log ends up with only
        // the remotehost line, so both were refused.
        await connection.InvokeAsync("Start", "bad name");
        await connection.InvokeAsync("Start", "bad\\name");
        await connection.InvokeAsync("Start", "remotehost");
        var scLog = Path.Combine(main.Bin, "sc.exe.log");
        ServiceInstance.WaitFor(() => File.Exists(scLog), "sc.exe to be started", service: main);
        Assert.Equal("sc.exe \\\\remotehost start GENIUS TOOLS Starter Service\n", File.ReadAllText(scLog));

        await connection.InvokeAsync("SyncSatShare", "s2");
        main.WaitForLog("Calling Execute on job SatShare.s2", 3);
        // The pause gives an unwanted s1 run time to appear before s1 is checked to still be at
        // two.
        Thread.Sleep(1000);
        Assert.Equal(2, main.Occurrences("Calling Execute on job SatShare.s1"));

        // SyncSharesNow runs both jobs once more: s1 goes from two to three, s2 from three to
        // four.
        await connection.InvokeAsync("SyncSharesNow");
        main.WaitForLog("Calling Execute on job SatShare.s1", 3);
        main.WaitForLog("Calling Execute on job SatShare.s2", 4);
        await connection.DisposeAsync();
    }
}
