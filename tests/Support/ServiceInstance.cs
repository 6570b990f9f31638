/*
 * Builds a private copy of the built program in a fresh temporary folder, with an empty caddepot
 * beside it, a bin folder of replacement executables put first on PATH, and a main config that
 * pins the REST server to a free loopback port, then runs it as a child process. The order is:
 * construct, optionally fill Environment, call Start (which blocks until the log shows startup),
 * then poll the log or talk to its SignalR hubs, and finally Stop or Dispose, which sends SIGTERM.
 * The static helpers (folders, ports, polling, shared reads) are also used by other test support
 * code.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Microsoft.AspNetCore.SignalR.Client;

namespace service.Tests.Support;

/// <summary>
/// The built program in its install layout X/svc/gts-service-latest beside X/caddepot, started as the README says:
/// stand-ins on PATH, the updater stand-in in the program folder, a satellite under unshare --uts with its own hostname.
/// </summary>
public sealed class ServiceInstance : IDisposable
{
    public static readonly string RepoRoot;
    private static readonly string BuiltProgram;
    private Process _process;

    /// <summary>
    /// AppContext.BaseDirectory ends in a separator, which is trimmed so that Name is the framework
    /// folder rather than empty. Four parents up from tests/bin/&lt;configuration&gt;/net10.0 is
    /// the repository root, and the built program is found under src/bin with the same
    /// configuration and framework folder names.
    /// </summary>
    static ServiceInstance()
    {
        // tests/bin/<configuration>/net10.0/
        var testBin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/'));
        RepoRoot = testBin.Parent!.Parent!.Parent!.Parent!.FullName;
        BuiltProgram = Path.Combine(RepoRoot, "src", "bin", testBin.Parent.Name, testBin.Name);
    }

    /// <summary>
    /// The settings text is appended after the two REST lines. A null hostname runs the program
    /// with the machine's own hostname.
    /// </summary>
    public ServiceInstance(string settings, string hostname = null)
    {
        Root = NewFolder();
        Program = Path.Combine(Root, "svc", "gts-service-latest");
        Depot = Path.Combine(Root, "caddepot");
        Bin = Path.Combine(Root, "bin");
        Hostname = hostname;
        Environment = new Dictionary<string, string>();
        // The copy must come before the config is written, because the conf folder comes from the
        // built program and this write replaces its main config file.
        CopyFolder(BuiltProgram, Program);
        Directory.CreateDirectory(Depot);
        Directory.CreateDirectory(Bin);
        foreach (var stub in new[] { "netsh.exe", "sc.exe", "cmd.exe" })
            CopyExecutable(Path.Combine(RepoRoot, "stubs", stub), Path.Combine(Bin, stub));
        CopyExecutable(Path.Combine(RepoRoot, "stubs", "GTSUpdater.exe"), Path.Combine(Program, "GTSUpdater.exe"));
        Port = FreePort();
        File.WriteAllText(Path.Combine(Program, "conf", "gt_service_main.cfg"),
            $"service.rest.baseaddress = 127.0.0.1\nservice.rest.port = {Port}\n{settings}\n");
    }

    public string Root { get; }
    public string Program { get; }
    public string Depot { get; }
    public string Bin { get; }
    public string Hostname { get; }
    /// <summary>
    /// Setting this later changes only the address that ConnectAsync uses; the config file keeps
    /// the port written in the constructor.
    /// </summary>
    public int Port { get; set; }
    public IDictionary<string, string> Environment { get; }

    /// <summary>
    /// Read again on every access, so polling sees new lines; empty until the program has created
    /// the file.
    /// </summary>
    public string Log => ReadShared(Path.Combine(Program, "gts-service.log"));

    /// <summary>
    /// Valid only after Start has run.
    /// </summary>
    public bool HasExited => _process.HasExited;

    public static string NewFolder()
    {
        // Each call gives a new folder named by a 32-digit GUID without hyphens; nothing here
        // deletes it.
        var folder = Path.Combine(Path.GetTempPath(), "gts-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static int FreePort()
    {
        // Port 0 lets the operating system pick an unused port, which is released again before it
        // is returned.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static string ReadShared(string file)
    {
        if (!File.Exists(file))
            return string.Empty;
        // Sharing read, write and delete lets this open the log while the running program still
        // holds it open for writing.
        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return new StreamReader(stream).ReadToEnd();
    }

    /// <summary>Waits until the condition holds, else fails with the program's log.</summary>
    public static void WaitFor(Func<bool> condition, string what, int seconds = 40, ServiceInstance service = null)
    {
        var watch = Stopwatch.StartNew();
        // The condition is checked before any sleep, so a condition that already holds returns at
        // once; otherwise it is polled every 250 ms, and with seconds = 20 the timeout comes at
        // the first check after 20 s, so at most about 20.25 s. The message includes the log only
        // when a service is passed.
        while (!condition())
        {
            if (watch.Elapsed.TotalSeconds > seconds)
                throw new TimeoutException($"Timed out waiting for {what}.\n{service?.Log}");
            Thread.Sleep(250);
        }
    }

    public void WaitForLog(string text, int count = 1, int seconds = 40) =>
        WaitFor(() => Occurrences(text) >= count, $"\"{text}\" x{count} in the log of {Program}", seconds, this);

    public int Occurrences(string text)
    {
        var log = Log;
        var n = 0;
        // The search resumes one character after each match, so overlapping matches count: "aa" in
        // "aaa" gives 2.
        for (var i = log.IndexOf(text, StringComparison.Ordinal); i >= 0; i = log.IndexOf(text, i + 1, StringComparison.Ordinal))
            n++;
        return n;
    }

    public ServiceInstance Start()
    {
        // exec replaces the shell with the program, so the started process id is the program's own
        // and Stop's SIGTERM reaches it directly. Output goes to ../../console.log, which from
        // Root/svc/gts-service-latest is Root/console.log.
        var info = new ProcessStartInfo("sh") { WorkingDirectory = Program, UseShellExecute = false };
        var exec = "exec ./gts_service.exe >../../console.log 2>&1";
        if (Hostname == null)
        {
            info.ArgumentList.Add("-c");
            info.ArgumentList.Add(exec);
        }
        else
        {
            // unshare --uts gives the shell its own hostname namespace, so the hostname command
            // renames only what the program sees, not the machine.
            info.FileName = "unshare";
            info.ArgumentList.Add("--uts");
            info.ArgumentList.Add("sh");
            info.ArgumentList.Add("-c");
            info.ArgumentList.Add($"hostname {Hostname} && {exec}");
        }

        // Bin comes first so the executables copied there are found before any of the same name
        // elsewhere on PATH; entries in Environment are applied after and can override PATH too.
        info.Environment["PATH"] = Bin + ":" + System.Environment.GetEnvironmentVariable("PATH");
        foreach (var pair in Environment)
            info.Environment[pair.Key] = pair.Value;
        _process = Process.Start(info);
        // Start returns only once the program has logged its startup line.
        WaitForLog("Computername:");
        return this;
    }

    /// <summary>SIGTERM, as a user's Ctrl+C or service stop, then waits for the process to end.</summary>
    public void Stop(int seconds = 60)
    {
        // Does nothing for an instance that was never started or has already ended, so Dispose
        // after a failed start only returns.
        if (_process == null || _process.HasExited)
            return;
        // Signal 15 is SIGTERM; if the program has not ended within seconds × 1000 ms (60000 by
        // default), its whole process tree is killed.
        kill(_process.Id, 15);
        if (!_process.WaitForExit(seconds * 1000))
            _process.Kill(true);
    }

    public void Dispose() => Stop();

    public async Task<HubConnection> ConnectAsync(string endpoint)
    {
        var connection = new HubConnectionBuilder().WithUrl($"http://127.0.0.1:{Port}{endpoint}").Build();
        // The exception filter retries attempts 0 to 39 after 250 ms each, about 10 s in all; a
        // failure on the attempt with i = 40 is thrown to the caller.
        for (var i = 0; ; i++)
        {
            try
            {
                await connection.StartAsync();
                return connection;
            }
            catch when (i < 40)
            {
                await Task.Delay(250);
            }
        }
    }

    /// <summary>The one JSON entry of a structure zip that the main writes.</summary>
    public static string ReadStructureZip(string zip)
    {
        using var archive = ZipFile.OpenRead(zip);
        // Only the first entry of the archive is read.
        using var reader = new StreamReader(archive.Entries[0].Open());
        return reader.ReadToEnd();
    }

    /// <summary>GetSatellitesInfo on /satInfo, as a SignalR client calls it: the answer's JSON list of records.</summary>
    public async Task<string> GetSatellitesInfoAsync()
    {
        var connection = await ConnectAsync("/satInfo");
        var answer = new TaskCompletionSource<string>();
        // The handler is registered before the call so that an answer sent back at once is not
        // missed; WaitAsync throws TimeoutException after 20 s.
        connection.On<string>("ReceiveSatellitesInfo", answer.SetResult);
        await connection.InvokeAsync("GetSatellitesInfo");
        var result = await answer.Task.WaitAsync(TimeSpan.FromSeconds(20));
        await connection.DisposeAsync();
        return result;
    }

    private static void CopyFolder(string from, string to)
    {
        // All folders are created first, so every file's target folder exists; the root is created
        // separately for sources with no subfolders. Files keep their write time and Unix
        // permissions, and File.Copy without overwrite expects a fresh target.
        foreach (var dir in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(to, Path.GetRelativePath(from, dir)));
        Directory.CreateDirectory(to);
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(to, Path.GetRelativePath(from, file));
            File.Copy(file, target);
            File.SetLastWriteTimeUtc(target, File.GetLastWriteTimeUtc(file));
            File.SetUnixFileMode(target, File.GetUnixFileMode(file));
        }
    }

    private static void CopyExecutable(string from, string to)
    {
        // Overwrites any existing file, keeps the write time and adds the owner's execute bit to
        // the source's permissions.
        File.Copy(from, to, true);
        File.SetLastWriteTimeUtc(to, File.GetLastWriteTimeUtc(from));
        File.SetUnixFileMode(to, File.GetUnixFileMode(from) | UnixFileMode.UserExecute);
    }

    /// <summary>
    /// Used by Stop to send a POSIX signal by process id.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int sig);
}
