/*
 * Describes a service for status reports. The constructor fills in the start time, version and
 * license server, and clears the shutdown and sync fields. Name, NetShareName, NetSharePath,
 * ServiceType and Status are left for derived classes to set. GetNetShare asks WMI for the
 * machine's shares and turns the one that points at GTGlobals.CadDepot into a UNC path.
 */
using System.Diagnostics;
using System.Management;
using System.Runtime.Serialization;
using NLog;
using service.Config;

namespace service.Info;

[Serializable]
public abstract class GTAbstractInformation
{
    protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// This deserialization constructor sets no property here, so every property starts out null.
    /// </summary>
    protected GTAbstractInformation(SerializationInfo info, StreamingContext context)
    {
    }

    protected GTAbstractInformation()
    {
        DateTime processStartTime = Process.GetCurrentProcess().StartTime.ToUniversalTime();
        // The process start is converted to UTC but formatted with the current culture, so the
        // text differs between machine locales.
        LastStarted = processStartTime.ToString();
        // This stays null when the assembly carries no version.
        Version = typeof(GTStarterService).Assembly.GetName().Version?.ToString();
        LicenseServer = GTGlobals.Config["service.lic.server"];
        // Empty strings rather than null mark "not yet happened" for shutdown and sync.
        LastShutdown = string.Empty;
        ShutdownReason = string.Empty;
        LastSyncTime = string.Empty;
    }

    public string LastShutdown { get; set; }

    public string LastStarted { get; set; }

    public string LastSyncTime { get; set; }

    public string LicenseServer { get; set; }

    public string Name { get; set; }

    public string NetShareName { get; set; }

    public string NetSharePath { get; set; }

    public string ServiceType { get; set; }

    public string ShutdownReason { get; set; }

    public string Status { get; set; }

    public string Version { get; set; }

    protected static string GetNetShare()
    {
        using var wmiClass = new ManagementClass("Win32_Share", new ObjectGetOptions());
        using var shares = wmiClass.GetInstances();
        foreach (var share in shares)
        {
            // Each share object is disposed at the end of its own iteration, including the one
            // returned from.
            using var shareObject = share;
            // Trailing slashes are trimmed on both sides and case is ignored, so a share path
            // "d:\depot\" matches a depot of "D:\Depot".
            if (
                string.Equals(share["Path"].ToString().TrimEnd('\\', '/'),
                    GTGlobals.CadDepot.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
            {
                // This builds a UNC path such as \\HOST\ShareName from the configured computer
                // name and the share's name.
                return
                    $"\\\\{GTServiceConfig.ComputerName}\\{share["Name"]}";
            }
        }

        // A fixed text is returned instead of null, so callers receive it as the share value.
        return "Net Share not found";
    }
}
