/*
 * Writes an embedded binary to a folder and then checks its Authenticode signing certificate.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using NLog;

namespace service.Lics;

public static class GTResourceExtractor
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    public static void Extract(byte[] resource, string dllPath, string filename)
    {
        Directory.CreateDirectory(dllPath);
        bool exist;
        // Both hashes are upper-case hex without dashes, so a plain string comparison tells
        // whether the file on disk already matches the resource.
        string resourceHash = BitConverter.ToString(SHA256.HashData(resource)).Replace("-", string.Empty);
        string filepath = Path.Combine(dllPath, filename);
        if (File.Exists(filepath))
        {
            byte[] bytes = File.ReadAllBytes(filepath);
            string fileHash = BitConverter.ToString(SHA256.HashData(bytes)).Replace("-", string.Empty);
            exist = resourceHash == fileHash;
        }
        else
        {
            exist = false;
        }
        
        // A matching file is left untouched. A missing or different file is overwritten.
        if (!exist)
        {
            File.WriteAllBytes(filepath, resource);
        }

        try
        {
            // Any failure to read or check the signer certificate becomes an
            // AccessViolationException. The written file stays on disk.
            var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(filepath));
            cert.Verify();
        }
        catch
        {
            Logger.Info(filepath + " is not verified!. Aborting.");
            throw new AccessViolationException("dll is corrupt.");
        }
    }
}
