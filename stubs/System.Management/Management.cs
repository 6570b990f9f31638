// Stand-in for System.Management (WMI), part of the Windows host that this machine lacks: the package throws
// PlatformNotSupportedException off Windows. It holds only what GTAbstractInformation.GetNetShare uses, the
// instances of Win32_Share with their "Name" and "Path". On Linux a host's network shares are Samba's, so the
// instances are the [name] sections of a Samba-style file and their "path =" lines: the file named by the
// environment variable SMB_CONF_PATH, else /etc/samba/smb.conf; no such file lists no shares.
namespace System.Management;

public class ObjectGetOptions
{
}

public class ManagementBaseObject : IDisposable
{
    private readonly Dictionary<string, object> _properties = new(StringComparer.OrdinalIgnoreCase);

    public object this[string propertyName]
    {
        get => _properties[propertyName];
        internal set => _properties[propertyName] = value;
    }

    public void Dispose()
    {
    }
}

public class ManagementObjectCollection : List<ManagementBaseObject>, IDisposable
{
    public void Dispose()
    {
    }
}

public class ManagementClass : IDisposable
{
    public ManagementClass(string path, ObjectGetOptions options)
    {
    }

    public ManagementObjectCollection GetInstances()
    {
        var shares = new ManagementObjectCollection();
        var file = Environment.GetEnvironmentVariable("SMB_CONF_PATH");
        if (string.IsNullOrEmpty(file))
        {
            file = "/etc/samba/smb.conf";
        }

        if (!File.Exists(file))
        {
            return shares;
        }

        ManagementBaseObject? share = null;
        foreach (var raw in File.ReadLines(file))
        {
            var line = raw.Trim();
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                var name = line[1..^1].Trim();
                share = string.Equals(name, "global", StringComparison.OrdinalIgnoreCase) ? null : new ManagementBaseObject { ["Name"] = name };
                continue;
            }

            var index = line.IndexOf('=');
            if (share == null || index < 0 || !string.Equals(line[..index].Trim(), "path", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            share["Path"] = line[(index + 1)..].Trim();
            shares.Add(share);
        }

        return shares;
    }

    public void Dispose()
    {
    }
}
