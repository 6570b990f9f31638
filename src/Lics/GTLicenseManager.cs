/*
 * Calls a native FLEXlm-style licensing DLL through P/Invoke to check the "gts_service" feature,
 * version 12.0, in and out. One static semaphore guards the DLL calls from every instance and from
 * UnLoad. The constructor calls Greetings with the configured server. CheckOutLicense keeps a
 * successful result in _answer and updates the static HasLicense. CheckInLicense clears that
 * cached result, and UnLoad calls Goodbye to return all features.
 */
using System.Runtime.InteropServices;
using NLog;
using service.Extensions;

namespace service.Lics;

public class GTLicenseManager : IDisposable
{
    public const string DllName = "gt_user_x86e_win64.dll";

    private const string MainFeature = "gts_service";

    private const string Version = "12.0";

    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    private static readonly SemaphoreSlim Semaphore = new(1);

    private readonly string _licServer;

    private readonly bool _loud;

    /// <summary>
    /// A value of 1 means a license is held. Anything else means none is.
    /// </summary>
    private int _answer;

    public GTLicenseManager(bool loud)
    {
        Semaphore.Wait();
        try
        {
            _loud = loud;
            // An empty setting falls back to the port@host form "7766@localhost".
            _licServer = GTGlobals.Config["service.lic.server"].IsEmpty() ? "7766@localhost" : GTGlobals.Config["service.lic.server"];
            Greetings(_licServer);
        }
        finally
        {
            Semaphore.Release();
        }
    }

    /// <summary>
    /// This is static, so it reflects the most recent checkout by any instance.
    /// </summary>
    public static bool HasLicense { get; private set; }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            Semaphore?.Dispose();
        }
    }

    public void CheckInLicense()
    {
        try
        {
            Semaphore.Wait();
            // The cache is cleared before the native check-in, so the next CheckOutLicense goes
            // back to the DLL.
            _answer = 0;
            CheckinLicense(MainFeature, Version, _licServer);
        }
        catch (System.Exception e)
        {
            Logger.Error(e);
        }
        finally
        {
            Semaphore.Release();
        }
    }

    public bool CheckOutLicense()
    {
        // A license already held returns at once, without the semaphore or a native call.
        if (_answer == 1)
        {
            return true;
        }
        
        Semaphore.Wait();
        try
        {
            // In loud mode a failure code is also translated and logged. Otherwise only the raw
            // result is kept.
            _answer = _loud ? CheckoutLicense() : CheckoutLicense_silence(MainFeature, Version, _licServer);
        }
        catch (System.Exception exception)
        {
            // An exception from the DLL counts as no license. Because _answer is 0, the check
            // below logs again.
            _answer = 0;
            Logger.Error("No free license for application {0} on server {1}. \nError: {2}",
                MainFeature, _licServer, exception);
            HasLicense = false;
        }
        finally
        {
            Semaphore.Release();
        }

        // Only exactly 1 counts as success. Zero and every negative code fail.
        if (_answer != 1)
        { 
            Logger.Error("No free license for application {0} on server {1}.", MainFeature, _licServer);
            HasLicense = false;
        }
        else
        {
            HasLicense = true;
        }

        return HasLicense;
    }

    public static void UnLoad()
    {
        try
        {
            Semaphore.Wait();
            Goodbye(true);
        }
        catch (System.Exception exception)
        {
            Logger.Error(exception);
        }
        finally
        {
            Semaphore.Release();
        }
    }

    /// <summary>
    /// For example, a return of -4 logs "Maximum number of users reached" followed by the feature,
    /// version and server that were tried. The failure code is still returned to the caller.
    /// </summary>
    private int CheckoutLicense()
    {
        int answer = CheckoutLicense_silence(MainFeature, Version, _licServer);

        if (answer == 1)
        {
            return answer;
        }
        
        var translate = new GTFlexErrorTranslate();

        if (translate.TryGetValue(answer, out var error))
        {
            Logger.Error(error);
        }
        else
        {
            Logger.Error("Can not obtain license, cause of error {0}", answer);
        }
        
        Logger.Error("Tried to get license {0}/{1} from server {2}", MainFeature, Version, _licServer);

        return answer;
    }

    /// <summary>
    /// All imports use StdCall. The strings use DllImport's default ANSI marshaling, and bool is
    /// passed as a 4-byte Win32 BOOL.
    /// </summary>
    [DllImport(DllName, EntryPoint = "CheckinLicense", CallingConvention = CallingConvention.StdCall)]
    private static extern int CheckinLicense(string feature, string version, string server);

    [DllImport(DllName, EntryPoint = "CheckoutLicense_silence", CallingConvention = CallingConvention.StdCall)]
    private static extern int CheckoutLicense_silence(string feature, string version, string server);

    [DllImport(DllName, EntryPoint = "Goodbye", CallingConvention = CallingConvention.StdCall)]
    private static extern int Goodbye(bool returnAllFeatures);

    [DllImport(DllName, EntryPoint = "Greetings", CallingConvention = CallingConvention.StdCall)]
    private static extern int Greetings(string server);
}
