/*
 * Starts mains alone and checks what start leaves: the depot list zip and how it follows
 * environments that come and go, the empty SatInfo answer, the firewall rule, and the early stop
 * on bad settings or an unloadable licence library. The last test starts a satellite before its
 * main and waits for its record once the main is up. The assembly attribute turns off parallel
 * runs for the whole test assembly, so tests of different classes run one after another.
 */
using Newtonsoft.Json;
using service.Tests.Support;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace service.Tests;

public class StartTests
{
    [Fact]
    public async Task MainStartsListsTheDepotAndAnswersOnSatInfo()
    {
        using var main = new ServiceInstance("service.type = main");
        Directory.CreateDirectory(Path.Combine(main.Depot, "envA"));
        Directory.CreateDirectory(Path.Combine(main.Depot, "envB"));
        main.Start();

        // The depot list sits in the depot root; each environment gets its own tree zip.
        var zip = Path.Combine(main.Depot, "gts_caddepot_structure.zip");
        main.WaitForLog("Written " + zip);
        Assert.Equal(new[] { "envA", "envB" }, Environments(zip));

        // Environments added, renamed and deleted while it runs: once the environments' watchers are up, the
        // depot's own watcher, set up on the same thread just after them, is too.
        main.WaitForLog("Written " + Path.Combine(main.Depot, "envA", "gts_filetree_structure.zip"));
        main.WaitForLog("Written " + Path.Combine(main.Depot, "envB", "gts_filetree_structure.zip"));
        Thread.Sleep(1000);
        Directory.CreateDirectory(Path.Combine(main.Depot, "envC"));
        Directory.Move(Path.Combine(main.Depot, "envB"), Path.Combine(main.Depot, "envB2"));
        Directory.Delete(Path.Combine(main.Depot, "envA"), true);
        // At least four writes, the one at start plus one per create, rename and delete, and the
        // list must end as envB2 and envC.
        ServiceInstance.WaitFor(() => main.Occurrences("Written " + zip) >= 4 && Environments(zip).SequenceEqual(new[] { "envB2", "envC" }),
            "the depot list to follow", service: main);

        // No satellite has reported yet, so there is no results folder.
        Assert.Equal("[]", await main.GetSatellitesInfoAsync());

        // No missing resource or native library shows in the log, and the build line was written.
        Assert.DoesNotContain("MissingManifestResourceException", main.Log);
        Assert.DoesNotContain("DllNotFoundException", main.Log);
        Assert.Contains("Build:", main.Log);
        // The firewall rule for the REST port went through the netsh.exe stand-in.
        Assert.Contains($"add rule name=GENIUS TOOLS Starter Service protocol=TCP dir=in localport={main.Port}",
            File.ReadAllText(Path.Combine(main.Bin, "netsh.exe.log")));
    }

    [Theory]
    [InlineData("service.sync.handler = smb", false, "The configuration file is not filled properly.")]
    [InlineData("", true, "Problems with license server")]
    public void MainWithBadSettingsOrNoLicenceLibraryStopsWithoutStartingItsRole(string settings, bool noLibrary, string message)
    {
        using var main = new ServiceInstance("service.type = main\n" + settings);
        // A folder with the licence library's file name stands where the file would be, so the
        // library cannot load.
        if (noLibrary)
            Directory.CreateDirectory(Path.Combine(main.Program, "gt_user_x86e_win64.dll"));
        main.Start();

        // The main stops by itself, before its controller thread starts and without the -1 stop
        // code.
        ServiceInstance.WaitFor(() => main.HasExited, "the main to stop by itself", 30, main);
        Assert.Contains(message, main.Log);
        Assert.DoesNotContain("Start controller Thread", main.Log);
        Assert.DoesNotContain("Stopping service with code -1", main.Log);
    }

    [Fact]
    public void SatelliteStartedBeforeItsMainReportsOnceTheMainIsUp()
    {
        using var main = new ServiceInstance("service.type = main");
        // It starts with the main's settings and port under hostname satearly; its per-computer
        // file then makes it a satellite of the main's depot.
        using var satellite = new ServiceInstance("service.type = main", "satearly") { Port = main.Port };
        File.Copy(Path.Combine(main.Program, "conf", "gt_service_main.cfg"), Path.Combine(satellite.Program, "conf", "gt_service_main.cfg"), true);
        File.WriteAllText(Path.Combine(satellite.Program, "conf", "gt_service_satearly.cfg"),
            $"service.type = satellite\nservice.sync.source = {main.Depot}\n");
        // The satellite has already tried to send its status before the main starts, yet its
        // record must appear within 30 s of the main's start.
        satellite.Start();
        satellite.WaitForLog("Send satellite status");
        Thread.Sleep(1000);

        main.Start();
        var record = Path.Combine(main.Program, "results", "gts_satellite_info_satearly.json");
        ServiceInstance.WaitFor(() => ServiceInstance.ReadShared(record).Contains("\"Name\": \"satearly\""), "the satellite's status", 30, satellite);
    }

    /// <summary>
    /// The names in the zip's JSON list, sorted so the comparison ignores order.
    /// </summary>
    private static IEnumerable<string> Environments(string zip) =>
        JsonConvert.DeserializeObject<List<string>>(ServiceInstance.ReadStructureZip(zip)).Order().ToList();
}
