using System.Diagnostics;
using System.Net.Sockets;

namespace service.Tests.Support;

/// <summary>
/// A real server from Debian's packages on loopback, serving a folder: pyftpdlib's FTP server or python3's
/// http.server.
/// </summary>
public sealed class Server : IDisposable
{
    private readonly Process _process;

    private Server(string root, string arguments)
    {
        Root = root;
        Port = ServiceInstance.FreePort();
        var log = Path.Combine(ServiceInstance.NewFolder(), "server.log");
        _process = Process.Start("sh", ["-c", $"exec /usr/bin/python3 {string.Format(arguments, Port, root)} >{log} 2>&1"]);
        ServiceInstance.WaitFor(() =>
        {
            try
            {
                using var client = new TcpClient("127.0.0.1", Port);
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }, "a server on port " + Port, 20);
    }

    public string Root { get; }
    public int Port { get; }

    /// <summary>Writable FTP server; anonymous unless a user is given.</summary>
    public static Server Ftp(string root, string user = null, string password = null) =>
        new(root, "-m pyftpdlib -i 127.0.0.1 -p {0} -w -d {1}" + (user == null ? "" : $" -u {user} -P {password}"));

    public static Server Http(string root) => new(root, "-m http.server {0} --bind 127.0.0.1 --directory {1}");

    public void Dispose()
    {
        _process.Kill(true);
        _process.WaitForExit();
    }
}
