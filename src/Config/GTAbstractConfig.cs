/*
 * Holds settings as a string-to-string dictionary. Subclasses fill in defaults through
 * SetDefaults, and values from a key=value text file can then be laid over them with
 * ReadConfigFile. Only keys already present are updated, and unknown keys are logged, so the
 * defaults set which keys a file may contain.
 */
using System.Linq;
using System.Runtime.Serialization;
using NLog;
using service.Extensions;

namespace service.Config;

[Serializable]
public abstract class GTAbstractConfig : Dictionary<string, string>
{
    [NonSerialized]
    protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    protected GTAbstractConfig(SerializationInfo info, StreamingContext context) : base(info, context)
    {
    }

    protected GTAbstractConfig()
    {
    }

    protected GTAbstractConfig(string cfgPath)
    {
        SetDefaults(cfgPath);
    }

    protected abstract void SetDefaults(string cfgPath);

    protected void ReadConfigFile(string cfgPath)
    {
        using var sr = new StreamReader(cfgPath);
        while (true)
        {
            var line = sr.ReadLine();
            if (line == null) break;
            
            try
            {
                // An empty line has no '=', so this check skips it before First() is reached;
                // lines starting with ';' are comments.
                if (!line.Contains('=') || line.First() == ';') continue;

                // Splits at the first '=', so "a=b=c" gives key "a" and value "b=c".
                var index = line.IndexOf('=');
                var key = line[..index].Trim();
                var value = line[(index + 1)..].Trim();
                
                if (ContainsKey(key))
                {
                    // An empty value keeps the default, except for the whitelist key, where an
                    // empty value overwrites it.
                    if (!string.Equals(this[key], value) &&
                        (!value.IsEmpty() || string.Equals(key, GTAbstractConfig.ServiceEnvWhiteList)))
                        this[key] = value;
                    continue;
                }
                
                Logger.Info("ERROR: Key \"{0}\" from file\"{1}\" does not exist", key, Path.GetFileName(cfgPath));
            }
            catch (Exception e)
            {
                Logger.Error("Line \"{0}\" has an invalid format. \nError: {1}", line, e);
            }
        }
    }
    
    public const string FileSync = "file";
    public const string HttpSync = "http";
    public const string FtpSync = "ftp";
    
    public const string ServiceEnvWhiteList = "service.environment.whitelist";
}
