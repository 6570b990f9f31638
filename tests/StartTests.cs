using System.IO.Compression;
using Microsoft.AspNetCore.SignalR.Client;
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

        var zip = Path.Combine(main.Depot, "gts_caddepot_structure.zip");
        main.WaitForLog("Written " + zip);
        using (var archive = ZipFile.OpenRead(zip))
        using (var reader = new StreamReader(archive.Entries[0].Open()))
            Assert.Equal(new[] { "envA", "envB" }, JsonConvert.DeserializeObject<List<string>>(reader.ReadToEnd()).Order());

        var connection = await main.ConnectAsync("/satInfo");
        var answer = new TaskCompletionSource<string>();
        connection.On<string>("ReceiveSatellitesInfo", answer.SetResult);
        Directory.CreateDirectory(Path.Combine(main.Program, "results"));
        await connection.InvokeAsync("GetSatellitesInfo");
        Assert.Equal("[]", await answer.Task.WaitAsync(TimeSpan.FromSeconds(20)));
        await connection.DisposeAsync();

        Assert.DoesNotContain("MissingManifestResourceException", main.Log);
        Assert.DoesNotContain("DllNotFoundException", main.Log);
        Assert.Contains("Build:", main.Log);
        // The firewall rule for the REST port went through the netsh.exe stand-in.
        Assert.Contains($"add rule name=GENIUS TOOLS Starter Service protocol=TCP dir=in localport={main.Port}",
            File.ReadAllText(Path.Combine(main.Bin, "netsh.exe.log")));
    }
}
