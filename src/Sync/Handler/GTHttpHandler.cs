/*
 * Serves as a read-only back end over HTTP or HTTPS. GetFileReader opens a response stream, and
 * the base class builds existence checks, metadata and environment lists on it. Every write or
 * structural operation throws NotSupportedException, and DirExists always reports false.
 */
using System;
using System.Net.Http;
using System.Threading;
using service.Sync.Worker;
using service.Utils;

namespace service.Sync.Handler;

public class GTHttpHandler : GTAbstractHandler
{
    /// <summary>
    /// Limits concurrent request starts to 10 per handler instance. A slot is released as soon as
    /// the response stream is obtained, not when the stream has been read to the end.
    /// </summary>
    private readonly SemaphoreSlim _semaphore = new(10);

    public GTHttpHandler(IGTSyncWorker worker) : base(worker)
    {
    }

    public override void CreateDirectory(string path)
    {
        throw new NotSupportedException();
    }

    public override void DeleteFile(string path)
    {
        throw new NotSupportedException();
    }

    public override void DeleteFolder(string folder, bool recursive = false)
    {
        throw new NotSupportedException();
    }

    public override bool DirExists(string path)
    {
        return false;
    }

    public override System.IO.Stream GetFileReader(string file)
    {
        try
        {
            _semaphore.Wait();
            HttpClientHandler handler = new()
            {
                ServerCertificateCustomValidationCallback = (_, _, _, sslPolicyErrors) =>
                {
                    // With service.https.ignore.errors set to "1", every certificate is accepted
                    // and a warning is logged per handshake. Otherwise only certificates without
                    // policy errors pass.
                    if (GTGlobals.Config["service.https.ignore.errors"].Equals("1"))
                    {
                        Logger.Warn("Certificate validation disbled!");
                        return true;
                    }

                    if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
                    {
                        return true;
                    }

                    Logger.Error("Certificate Error! Because {0}", sslPolicyErrors);

                    return false;
                }
            };
            HttpClient client = new(handler);
            // Asks the server to close the connection after the response, so no connection is kept
            // for reuse.
            client.DefaultRequestHeaders.ConnectionClose = true;
            // Blocks on the task. A non-success status throws HttpRequestException, which Result
            // wraps in an AggregateException.
            return client.GetStreamAsync(file).Result;
        }
        finally
        {
            _semaphore.Release();
        }
    }

    public override void MoveDirectory(string oldPath, string newPath)
    {
        throw new NotSupportedException();
    }

    public override void SetTimeAndSecurityContext(string destinationFile, GTFileInfo key)
    {
        throw new NotSupportedException();
    }

    public override void WriteFile(System.IO.Stream reader, string destination)
    {
        throw new NotSupportedException();
    }
}
