/*
 * When isMain is true, listens on "/status" for satellite reports. It keeps one JSON file per
 * satellite in a "results" folder under the current directory. GenerateFileName validates the name
 * and loads an existing file into the _fileDict cache the first time its path is seen. Each
 * handler then merges the incoming message into the cached or new record and rewrites the file.
 * Failures are logged and never thrown to SignalR.
 */
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json;
using service.Extensions;
using service.Info;
using service.Utils;

namespace service.Connection.Builder;

public class GTStatusConnection : GTAbstractConnection
{
    /// <summary>
    /// Keyed by full file path. An entry is loaded from disk only when its path is missing here, so
    /// later outside edits to the file are not read back.
    /// </summary>
    private readonly Dictionary<string, GTSatelliteInformation> _fileDict = new();
    
    public GTStatusConnection(bool isMain)
        : base("/status")
    {
        if (!isMain) return;

        Connection.On<string, string>("SendStatus", OnSendStatus);
        Connection.On<string, string>("SendShutdownInfo", OnSendShutdownInfo);
        Connection.On<string, string>("UpdateStatus", OnUpdateStatus);
        Connection.On<string, string>("SendSyncStatus", OnSendSyncStatus);
    }

    private string GenerateFileName(string name)
    {
        var dir = Path.Combine(Directory.GetCurrentDirectory(), "results");
        // CreateDirectory does nothing if the folder already exists, so the folder is made on
        // first use.
        if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
        
        var path = Path.GetFullPath(Path.Combine(dir, "gts_satellite_info_" + name + ".json"));
        // Rejects names that would resolve outside "results". For example, "..\x" ends up in the
        // parent folder and throws. The comparison ignores case.
        if (!string.Equals(Path.GetDirectoryName(path), Path.GetFullPath(dir), StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException($"Invalid satellite name \"{name}\"", nameof(name));

        // Reads the file only once per path; afterwards the handlers work from the cached object.
        if (!_fileDict.ContainsKey(path) && File.Exists(path))
        {
            var content = File.ReadAllText(path);
            _fileDict[path] = JsonConvert.DeserializeObject<GTSatelliteInformation>(content);
        }

        return path;
    }

    private void OnSendShutdownInfo(string name, string shutdown)
    {
        try
        {
            Logger.Debug("on send shutdown info");
            var shutdownInfo = JsonConvert.DeserializeObject<GTShutdownInfo>(shutdown);

            var path = GenerateFileName(name);
            var info = new GTSatelliteInformation();
            if (File.Exists(path))
            {
                // The stored record is reused, so fields not touched below, such as EnvInfo, carry
                // over.
                info = _fileDict[path];
                // The file is deleted and then created again below with the updated content.
                GTFileUtil.DeleteFile(path);
            }
            
            info.LastShutdown = shutdownInfo.ShutDownTime;
            info.ShutdownReason = shutdownInfo.ErrorMessage;
            // A shutdown report always marks the satellite as Stopped.
            info.Status = "Stopped";
            
            using var file = File.CreateText(path);
            file.Write(JsonConvert.SerializeObject(info, Formatting.Indented));
        }
        catch (Exception e)
        {
            Logger.Error($"Could not write results file for {name}. Error: {e}");
        }
    }

    private void OnSendStatus(string name, string status)
    {
        try
        {
            Logger.Debug("send status for " + name);
            
            var path = GenerateFileName(name);
            var info = JsonConvert.DeserializeObject<GTSatelliteInformation>(status);
            if (File.Exists(path))
            {
                var fileInfo = _fileDict[path];
                // Empty fields in the incoming status fall back to stored values. For example, a
                // status with no LastSyncTime keeps the one already in the file.
                if (info.LastSyncTime.IsEmpty())
                    info.LastSyncTime = fileInfo.LastSyncTime;
                if (info.ShutdownReason.IsEmpty())
                    info.ShutdownReason = fileInfo.ShutdownReason;
                if (info.LastShutdown.IsEmpty())
                    info.LastShutdown = fileInfo.LastShutdown;
            }

            // The merged incoming object replaces the cached one, so other cached fields come only
            // from the new status.
            _fileDict[path] = info;
            using var file = File.CreateText(path);
            file.Write(JsonConvert.SerializeObject(info, Formatting.Indented));
        }
        catch (Exception e)
        {
            Logger.Error($"Could not write results file for {name}. Error: {e}");
        }
    }

    private void OnSendSyncStatus(string name, string syncStatus)
    {
        try 
        {
            Logger.Debug("send sync status for " + name);
            
            var info = JsonConvert.DeserializeObject<GTUpdateInformation>(syncStatus);
            var path = GenerateFileName(name);
            
            // A sync report for a satellite that has no results file yet is dropped.
            if (!File.Exists(path)) return;
            var fileInfo = _fileDict[path];
            fileInfo.LastSyncTime = info.LastSyncTime;
            // A sync report always marks the satellite as Running.
            fileInfo.Status = "Running";
            // Keyed by environment name, so a later report for the same environment replaces the
            // earlier one.
            fileInfo.EnvInfo[info.EnvName] = info;
            
            using var file = File.CreateText(path);
            file.Write(JsonConvert.SerializeObject(fileInfo, Formatting.Indented));
        }
        catch (Exception e)
        {
            Logger.Error($"Could not write results file for {name}. Error: {e}");
        }
    }
    
    private void OnUpdateStatus(string name, string updateStatus)
    {
        try
        {
            Logger.Debug("send update status");
            var info = new GTSatelliteInformation();
            var path = GenerateFileName(name);
            if (File.Exists(path))
            {
                info = _fileDict[path];
                GTFileUtil.DeleteFile(path);
            }

            // An empty status string is stored as "Running".
            info.Status = updateStatus.IsEmpty() ? "Running" : updateStatus;
            using var file = File.CreateText(path);
            file.Write(JsonConvert.SerializeObject(info, Formatting.Indented));
        }
        catch (Exception e)
        {
            Logger.Error($"Could not write results file for {name}. Error: {e}");
        }
    }
}
