/*
 * Checks the shared fixture's satellites against its main: the refused licence that disables
 * sata's sync, the status records kept in the main's results folder and returned by
 * GetSatellitesInfo, refusal of a status name that climbs out of that folder, the stop record, and
 * the SyncSat and SyncNow commands. SatelliteCollection defines the satellites collection, so
 * xUnit builds one SatelliteFixture for every class in it. LogTime reads the timestamp at the
 * start of a log line for the stop test.
 */
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using service.Tests.Support;
using Xunit;

namespace service.Tests;

[CollectionDefinition("satellites")]
public class SatelliteCollection : ICollectionFixture<SatelliteFixture>
{
}

[Collection("satellites")]
public class SatelliteTests
{
    private readonly SatelliteFixture _fixture;

    public SatelliteTests(SatelliteFixture fixture) => _fixture = fixture;

    [Fact]
    public void SyncInTheSatelliteRoleIsRefusedByTheLicence()
    {
        // sata pulls the main's depot holding envA/sub/a.txt, so that file's absence shows no sync
        // copied anything.
        Assert.Contains("No valid license found", _fixture.SatA.Log);
        Assert.Contains("Synchronization disabled!", _fixture.SatA.Log);
        Assert.False(File.Exists(Path.Combine(_fixture.SatA.Depot, "envA", "sub", "a.txt")));
    }

    [Fact]
    public void RefusedLicenceEndsTheRunSoTheNextRunStarts()
    {
        // Both runs that the start fires (the trigger's first and the extra trigger) end; a run kept waiting for
        // its refused environments would hold back every later one.
        var log = _fixture.SatA.Log;
        Assert.True(_fixture.SatA.Occurrences("Synchronization finished") >= 2);
        Assert.True(log.IndexOf("Synchronization disabled!") < log.IndexOf("Synchronization finished"));
    }

    [Fact]
    public async Task StatusRecordOfTheSatelliteAndGetSatellitesInfo()
    {
        // Waits until the record lists envS2, so both environments the fixture made are in it
        // before it is read.
        ServiceInstance.WaitFor(() => _fixture.Record("satb").Contains("envS2"), "record of satb");
        var record = JObject.Parse(_fixture.Record("satb"));
        Assert.Equal("Active satellite", (string)record["ServiceType"]);
        Assert.Equal("Running", (string)record["Status"]);
        Assert.Equal("satb", (string)record["Name"]);
        // Built from host satb and the [cad] section of the smb.conf named by SMB_CONF_PATH, whose
        // path is the depot; sata has no such variable set and reports no share.
        Assert.Equal(@"\\satb\cad", (string)record["NetShareName"]);
        var envInfo = (JObject)record["EnvInfo"];
        // EnvInfo keys are full environment paths, so only their last parts are compared, sorted.
        Assert.Equal(new[] { "envS1", "envS2" }, envInfo.Properties().Select(p => Path.GetFileName(p.Name)).Order());
        var envS1 = envInfo[Path.Combine(_fixture.SatB.Depot, "envS1")];
        // envS1 holds one.txt (1 byte) and sub/two.txt (2 bytes): 2 files, 1 folder, 3 bytes.
        Assert.Equal(2, (int)envS1["FileCount"]);
        Assert.Equal(1, (int)envS1["Folders"]);
        Assert.Equal(3, (int)envS1["TotalSize"]);
        Assert.Equal("Net Share not found", (string)JObject.Parse(_fixture.Record("sata"))["NetShareName"]);

        var records = JsonConvert.DeserializeObject<List<string>>(await _fixture.Main.GetSatellitesInfoAsync())
            .Select(JObject.Parse).ToList();
        // GetSatellitesInfo returns a JSON list of JSON strings, one per .json file in results,
        // hence the second parse and the count check.
        Assert.Equal(Directory.GetFiles(Path.Combine(_fixture.Main.Program, "results"), "*.json").Length, records.Count);
        Assert.Contains(records, r => (string)r["Name"] == "satb" && (string)r["Status"] == "Running");
    }

    [Fact]
    public async Task StatusUnderANameThatLeavesResultsIsRefused()
    {
        var connection = await _fixture.Main.ConnectAsync("/status");
        // The ../ segments would place escaped.json outside results; the main must log the name
        // and write it nowhere under its root.
        await connection.InvokeAsync("SendStatus", "x/../../escaped", "{}");
        await connection.DisposeAsync();

        _fixture.Main.WaitForLog("Invalid satellite name \"x/../../escaped\"");
        Assert.Empty(Directory.GetFiles(_fixture.Main.Root, "escaped.json", SearchOption.AllDirectories));
    }

    [Fact]
    public void StoppedSatelliteGetsItsStopRecordAfterTheMainsAcknowledgement()
    {
        using var satellite = _fixture.Satellite("satstop", _fixture.EmptyDepot);
        satellite.WaitForLog("Synchronization finished", 2);
        satellite.Stop();

        Assert.True(satellite.HasExited);
        var log = satellite.Log;
        var stopping = LogTime(log, "Stopping service.");
        // The first stop goes on when the main acknowledges the shutdown info, not after the 15 s wait.
        Assert.True(LogTime(log, "Stopping caddepot watcher") - stopping < TimeSpan.FromSeconds(10), log);
        // The record keeps the last stop step logged as its reason, and a shutdown time.
        var record = JObject.Parse(_fixture.Record("satstop"));
        Assert.Equal("Stopped", (string)record["Status"]);
        Assert.Equal("Stopping caddepot watcher", (string)record["ShutdownReason"]);
        Assert.False(string.IsNullOrEmpty((string)record["LastShutdown"]));
    }

    [Fact]
    public async Task SyncSatAndSyncNowRunTheSatellitesSync()
    {
        var satA = _fixture.SatA;
        var connection = await _fixture.Main.ConnectAsync("/satellite");
        // Counting first makes the waits relative: runs + 1 is exactly one new run.
        var runs = satA.Occurrences("Synchronization started");

        // The name someoneelse must not trigger sata; the 2 s pause gives a wrongly started second
        // run time to show in the count.
        await connection.InvokeAsync("SyncSat", "someoneelse");
        await connection.InvokeAsync("SyncSat", "sata");
        satA.WaitForLog("Synchronization started", runs + 1);
        satA.WaitForLog("Synchronization finished", runs + 1);
        Thread.Sleep(2000);
        Assert.Equal(runs + 1, satA.Occurrences("Synchronization started"));
        Assert.Contains("sync satellite sata", satA.Log);
        Assert.DoesNotContain("sync satellite someoneelse", satA.Log);

        // SyncNow names no satellite and still starts a further run on sata.
        await connection.InvokeAsync("SyncNow");
        satA.WaitForLog("Synchronization started", runs + 2);
        await connection.DisposeAsync();
    }

    internal static DateTime LogTime(string log, string text)
    {
        // First throws if no line holds the text; the first 23 characters are the yyyy-MM-dd
        // HH:mm:ss.fff timestamp.
        var line = log.Split('\n').First(l => l.Contains(text));
        return DateTime.ParseExact(line[..23], "yyyy-MM-dd HH:mm:ss.fff", null);
    }
}
