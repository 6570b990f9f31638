using NLog;
using NLog.Config;
using NLog.Targets;
using service.Config;
using service.Connection;
using service.Enums;
using service.Utils;

namespace service.Tests.Support;

/// <summary>
/// Runs the service's own classes in the test process: settings read from a program folder made current, as
/// StartAsync does, and the log kept in memory.
/// </summary>
public static class InProcess
{
    private static readonly MemoryTarget Memory = new("memory") { Layout = "${level}|${message}" };

    static InProcess()
    {
        var config = new LoggingConfiguration();
        config.AddRuleForAllLevels(Memory);
        LogManager.Configuration = config;
    }

    public static string Log => string.Join("\n", Memory.Logs);

    /// <summary>Writes conf/gt_service_main.cfg (and other conf files) into a new program folder and reads them.</summary>
    public static GTServiceConfig Configure(string settings, params (string Name, string Text)[] more)
    {
        Memory.Logs.Clear();
        var program = Path.Combine(ServiceInstance.NewFolder(), "svc", "gts-service-latest");
        Directory.CreateDirectory(Path.Combine(program, "conf"));
        File.WriteAllText(Path.Combine(program, "conf", "gt_service_main.cfg"), settings);
        foreach (var (name, text) in more)
            File.WriteAllText(Path.Combine(program, "conf", name), text);
        Environment.CurrentDirectory = program;
        GTServiceConfig.ComputerName = "testhost";
        return new GTServiceConfig();
    }

    /// <summary>The service's globals for a sync on this machine: settings, depot and a status connection.</summary>
    public static void PrepareSync(string settings, string depot)
    {
        GTGlobals.Config = Configure(settings);
        GTGlobals.CadDepot = depot;
        GTGlobals.ConnectionHolder ??= new GTConnectionHolder(false);
    }

    /// <summary>Writes the structure zips that the main's watchers write: the depot list and each environment's tree.</summary>
    public static void WriteStructures(string depot)
    {
        var environments = Directory.GetDirectories(depot).Select(Path.GetFileName).ToList();
        GTFileUtil.WriteStructureZip(depot, "gts_caddepot_structure", environments);
        foreach (var environment in Directory.GetDirectories(depot))
            GTFileUtil.WriteStructureZip(environment, "gts_filetree_structure", new GTMetaData(environment, GTPathType.Folder, depot));
    }

    /// <summary>A depot with one environment: files in its root, a subfolder and a nested one, each with its own write time.</summary>
    public static string MakeDepot(string root)
    {
        var depot = Path.Combine(root, "caddepot");
        var files = new[] { "env1/top.txt", "env1/sub/a.txt", "env1/sub/deep/b.txt", "env1/gone/c.txt" };
        for (var i = 0; i < files.Length; i++)
        {
            var file = Path.Combine(depot, files[i]);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, new string('x', 10 + i));
            File.SetLastWriteTimeUtc(file, new DateTime(2024, 1, 1 + i, 12, 0, 0, DateTimeKind.Utc));
        }

        WriteStructures(depot);
        return depot;
    }
}
