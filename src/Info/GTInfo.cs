/*
 * Builds status snapshots of this service and its environments, then sends them as indented JSON
 * over the status connection using the calls SendStatus, SendShutdownInfo and SendSyncStatus. A
 * satellite snapshot either scans each environment folder under the CAD depot on disk, or for a
 * passive share asks the share's destination handler for the same data. Credentials are masked
 * before any snapshot is serialized. GTSyncInformation walks a tree to find its most recently
 * written file, and GTUpdateInformation adds counts taken from a sync worker's source handler.
 * GTStarterSatelliteInfo flattens satellite snapshots into small string dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using NLog;
using service.Config;
using service.Extensions;
using service.Sync.Worker;
using service.Utils;

namespace service.Info;

/// <summary>
///     Satellite Info
/// </summary>
[Serializable]
public class GTSatelliteInformation : GTAbstractInformation
{
    /// <summary>
    ///     Constructor for deserialization
    /// </summary>
    /// <param name="info"></param>
    /// <param name="context"></param>
    [JsonConstructor]
    public GTSatelliteInformation(SerializationInfo info, StreamingContext context) : base(info, context)
    {
    }

    /// <summary>
    ///     Default Constructor
    /// </summary>
    public GTSatelliteInformation()
    {
        Name = GTServiceConfig.ComputerName;
        Configuration = new GTServiceConfig();
        // InitConfig must run after Configuration is assigned, because it reads and masks values
        // in it.
        InitConfig();
        EnvInfo = new Dictionary<string, GTSyncInformation>();
        // Each immediate subdirectory is one environment, keyed by its full path. Building the
        // GTSyncInformation scans the tree for its newest file, and the three GTFileUtil calls
        // below each walk the tree again.
        foreach (string s in Directory.GetDirectories(GTGlobals.CadDepot))
        {
            EnvInfo.Add(s, new GTSyncInformation(s));
            EnvInfo[s].Folders = GTFileUtil.CountFolders(new DirectoryInfo(s));
            EnvInfo[s].TotalSize = GTFileUtil.DirSize(new DirectoryInfo(s));
            EnvInfo[s].FileCount = GTFileUtil.CountFiles(new DirectoryInfo(s));
            EnvInfo[s].SolriNoVersion = GetEnvVersion(s);
            EnvInfo[s].ChangedFiles = 0;
            EnvInfo[s].ErrorCount = 0;
        }

        // Only a "main" value in any letter case gives "Main"; every other value gives "Active
        // satellite".
        ServiceType = string.Equals(Configuration["service.type"], "main", StringComparison.OrdinalIgnoreCase)
            ? "Main"
            : "Active satellite";
        NetShareName = GetNetShare();
        NetSharePath = GTGlobals.CadDepot;
    }

    /// <summary>
    ///     Constructor for passive share
    /// </summary>
    /// <param name="share"></param>
    public GTSatelliteInformation(GTShareConfig share)
    {
        Name = share["service.share.name"];
        NetShareName = share["service.share.name"];
        NetSharePath = share["service.satellite.share"];
        Configuration = new GTServiceConfig();
        // Masking runs on the fresh local config before the share-specific type, handler and
        // whitelist values are written over it.
        InitConfig();
        Configuration["service.type"] = "share";
        Configuration["service.share.handler"] = share["service.share.handler"];
        Configuration["service.environment.whitelist"] = share["service.environment.whitelist"];
        ServiceType = "Passive satellite";
        // Environment data comes from the share's sync worker for the share path, not from a local
        // directory scan.
        EnvInfo = share.ShareSyncWorker.DestinationHandler.GetSyncEnvInfo(share["service.satellite.share"]);
    }

    /// <summary>
    ///     Configuration
    /// </summary>
    public Dictionary<string, string> Cfgs { get; set; }

    /// <summary>
    ///     Environment from Configuration
    /// </summary>
    public GTServiceConfig Configuration { get; set; }

    /// <summary>
    ///     Environment Status
    /// </summary>
    public Dictionary<string, GTSyncInformation> EnvInfo { get; set; }

    /// <summary>
    ///     Send a Status from satellite to the main server. For monitoring purpose.
    /// </summary>
    public void SendStatusAsync()
    {
        Logger.Info("Send satellite status");
        // Sends the whole object, including masked credentials and the Cfgs file list, with Name
        // as the first argument.
        GTGlobals.ConnectionHolder.StatusConnection.DoInvoke("SendStatus", Name,
            JsonConvert.SerializeObject(this, Formatting.Indented));
    }

    private static string GetEnvVersion(string env)
    {
        string gtsPath = Path.Combine(env, "software", "GTS.exe");
        // Returns empty when software\GTS.exe is absent. FileVersion can still be null if the
        // executable has no version resource.
        return !File.Exists(gtsPath) ? string.Empty : FileVersionInfo.GetVersionInfo(gtsPath).FileVersion;
    }

    /// <summary>
    ///     Read the configuration files to send to main server
    /// </summary>
    private void InitConfig()
    {
        // A non-empty user or password is replaced by a fixed mask, so the real value is never
        // serialized; empty values stay as they are.
        if (!Configuration["service.sync.user"].IsEmpty())
        {
            Configuration["service.sync.user"] = "****";
        }

        if (!Configuration["service.sync.password"].IsEmpty())
        {
            Configuration["service.sync.password"] = "****";
        }

        Cfgs = new Dictionary<string, string>();
        // The conf folder is resolved against the current working directory, and only names ending
        // exactly in ".cfg" (case-sensitive) are listed.
        foreach (string confPath in Directory.GetFiles(Path.GetFullPath("conf")).Where(confPath => confPath.EndsWith(".cfg")))
        {
            // Maps each file name to its UTC creation time as text. Names are unique within one
            // directory, so Add cannot collide.
            Cfgs.Add(Path.GetFileName(confPath), File.GetCreationTimeUtc(confPath).ToString());
        }
    }
}

/// <summary>
///     Main Server Info
/// </summary>
[Serializable]
public class GTServiceInformation : GTAbstractInformation
{
    /// <summary>
    ///     Constructor for serialization
    /// </summary>
    /// <param name="info"></param>
    /// <param name="context"></param>
    public GTServiceInformation(SerializationInfo info, StreamingContext context) : base(info, context)
    {
    }

    /// <summary>
    ///     Default Constructor
    /// </summary>
    public GTServiceInformation()
    {
        Name = GTServiceConfig.ComputerName;
        ServiceType = "Main";
        string gtsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "gts_service.exe");
        // For a missing executable, FileInfo returns a fixed placeholder time instead of throwing.
        LastUpdate = new FileInfo(gtsPath).LastWriteTimeUtc.ToString();
        NetShareName = GetNetShare();
        NetSharePath = GTGlobals.CadDepot;
    }

    /// <summary>
    ///     Last Update Time
    /// </summary>
    public string LastUpdate { get; }
}

/// <summary>
///     Shutdown Satellite Info
/// </summary>
public class GTShutdownInfo
{
    /// <summary>
    ///     Logger
    /// </summary>
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    ///     Error Message
    /// </summary>
    public string ErrorMessage { get; set; }

    /// <summary>
    ///     Last Shutdown time
    /// </summary>
    public string ShutDownTime { get; set; }

    /// <summary>
    ///     Send information to the main server
    /// </summary>
    public void SendShutdownInfo()
    {
        try
        {
            // A failure is logged rather than thrown, so the caller's shutdown goes on.
            GTGlobals.ConnectionHolder.StatusConnection.DoInvoke("SendShutdownInfo",
                GTServiceConfig.ComputerName, JsonConvert.SerializeObject(this, Formatting.Indented));
        }
        catch (Exception e)
        {
            Logger.Error(e);
        }
    }
}

public class GTStarterSatelliteInfo : List<Dictionary<string, string>>
{
    public void AddSatellite(GTSatelliteInformation info)
    {
        // Satellites without a name are skipped.
        if (info.Name.IsEmpty())
        {
            return;
        }

        // Four entries are added; displayname repeats the name.
        var dict = new Dictionary<string, string>(2)
        {
            {
                "name", info.Name
            },
            {
                "displayname", info.Name
            },
            {
                "share", info.NetShareName
            },
            {
                "type", info.ServiceType
            }
        };
        Add(dict);
    }
}

public class GTSyncInformation
{
    protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    public GTSyncInformation()
    {
    }

    public GTSyncInformation(string path)
    {
        IterateFiles(path);
    }

    public long ChangedFiles { get; set; }

    public long ErrorCount { get; set; }

    public long FileCount { get; set; }

    public long Folders { get; set; }

    public long TotalSize { get; set; }

    public string SolriNoVersion { get; set; } = string.Empty;

    public string LastWriteFile { get; set; } = string.Empty;

    public DateTime LastWriteTimeUtc { get; set; } = DateTime.MinValue;

    private void CheckFileTime(string file)
    {
        // The generated structure archive is skipped, so writing it never counts as the newest
        // change.
        if (file.EndsWith("gts_filetree_structure.zip", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var fileInfo = new FileInfo(file);
        // Only a strictly newer time replaces the current one, so on ties the first file found is
        // kept. Because the start value is DateTime.MinValue, the first file always sets the
        // fields.
        if (LastWriteTimeUtc >= fileInfo.LastWriteTimeUtc)
        {
            return;
        }

        LastWriteTimeUtc = fileInfo.LastWriteTimeUtc;
        LastWriteFile = fileInfo.FullName;
    }

    /// <summary>
    /// Depth-first recursion in which each call catches its own failure. If GetFiles fails, that
    /// directory's subdirectories are skipped too, but the parent still goes on with its next
    /// subdirectory.
    /// </summary>
    private void IterateFiles(string path)
    {
        try
        {
            foreach (string file in Directory.GetFiles(path))
            {
                CheckFileTime(file);
            }

            foreach (string dir in Directory.GetDirectories(path))
            {
                IterateFiles(dir);
            }
        }
        catch (Exception e)
        {
            Logger.Error(e);
        }
    }
}

public class GTUpdateInformation : GTSyncInformation
{
    public GTUpdateInformation()
    {
    }

    /// <summary>
    /// The base constructor scans the tree for its newest file before EnvName is set.
    /// </summary>
    public GTUpdateInformation(string env) : base(env)
    {
        EnvName = env;
    }

    public string EnvName { get; set; }

    public string Error { get; set; }

    public string LastSyncTime { get; set; }

    public void SendStatus(IGTSyncWorker handler, string name)
    {
        // Counts are refreshed before serialization, so each status carries current numbers.
        GetSyncInformation(handler);
        GTGlobals.ConnectionHolder.StatusConnection.DoInvoke("SendSyncStatus", name,
            JsonConvert.SerializeObject(this, Formatting.Indented));
    }

    private void GetSyncInformation(IGTSyncWorker handler)
    {
        // The sync time is set before the try, so it is still recorded if the handler fails.
        // Counts assigned before a throw keep their new values, and the rest keep their old ones.
        LastSyncTime = DateTime.UtcNow.ToString();
        try
        {
            Folders = handler.SourceHandler.CountFolders(EnvName);
            TotalSize = handler.SourceHandler.DirSize(EnvName);
            FileCount = handler.SourceHandler.CountFiles(EnvName);
            SolriNoVersion = handler.SourceHandler.GetEnvVersion(EnvName);
        }
        catch (Exception e)
        {
            Logger.Error(e);
        }
    }
}
