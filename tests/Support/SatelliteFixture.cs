using service.Utils;

namespace service.Tests.Support;

/// <summary>
/// A main and two satellites started as the README says. "sata" pulls the main's depot, whose environments its
/// refused licence keeps it from syncing; "satb" pulls a depot without environments, so it syncs nothing and its
/// status record stays as it sent it, and its depot is shared in a Samba-style file.
/// </summary>
public sealed class SatelliteFixture : IDisposable
{
    public SatelliteFixture()
    {
        Main = new ServiceInstance("service.type = main");
        Directory.CreateDirectory(Path.Combine(Main.Depot, "envA", "sub"));
        File.WriteAllText(Path.Combine(Main.Depot, "envA", "sub", "a.txt"), "a");
        Directory.CreateDirectory(Path.Combine(Main.Depot, "envB"));
        Main.Start();
        Main.WaitForLog("Written " + Path.Combine(Main.Depot, "gts_caddepot_structure.zip"));

        EmptyDepot = Path.Combine(ServiceInstance.NewFolder(), "caddepot");
        Directory.CreateDirectory(EmptyDepot);
        GTFileUtil.WriteStructureZip(EmptyDepot, "gts_caddepot_structure", new List<string>());

        SatA = Satellite("sata", Main.Depot);
        SatB = Satellite("satb", EmptyDepot, satB =>
        {
            Directory.CreateDirectory(Path.Combine(satB.Depot, "envS1", "sub"));
            File.WriteAllText(Path.Combine(satB.Depot, "envS1", "one.txt"), "1");
            File.WriteAllText(Path.Combine(satB.Depot, "envS1", "sub", "two.txt"), "22");
            Directory.CreateDirectory(Path.Combine(satB.Depot, "envS2"));
            var smb = Path.Combine(satB.Root, "smb.conf");
            File.WriteAllText(smb, $"[global]\n   workgroup = WG\n[cad]\n   path = {satB.Depot}\n   read only = yes\n");
            satB.Environment["SMB_CONF_PATH"] = smb;
        });
        SatA.WaitForLog("Synchronization finished", 2);
        SatB.WaitForLog("Synchronization finished", 2);
    }

    public ServiceInstance Main { get; }
    public ServiceInstance SatA { get; }
    public ServiceInstance SatB { get; }
    public string EmptyDepot { get; }

    /// <summary>A satellite of this main: its own layout and hostname, settings in its per-computer file.</summary>
    public ServiceInstance Satellite(string name, string source, Action<ServiceInstance> prepare = null)
    {
        var satellite = new ServiceInstance("service.type = main", name) { Port = Main.Port };
        File.WriteAllText(Path.Combine(satellite.Program, "conf", "gt_service_main.cfg"),
            File.ReadAllText(Path.Combine(Main.Program, "conf", "gt_service_main.cfg")));
        File.WriteAllText(Path.Combine(satellite.Program, "conf", $"gt_service_{name}.cfg"),
            $"service.type = satellite\nservice.sync.source = {source}\nservice.sync.interval = 1\n");
        prepare?.Invoke(satellite);
        return satellite.Start();
    }

    public string Record(string name) =>
        ServiceInstance.ReadShared(Path.Combine(Main.Program, "results", $"gts_satellite_info_{name}.json"));

    public void Dispose()
    {
        SatA.Stop();
        SatB.Stop();
        Main.Stop();
    }
}
