/*
 * Stand-in for the vendor's native licence library gt_user_x86e_win64.dll and the licence server behind it,
 * which this machine lacks. It exports the four functions that src/Lics/GTLicenseManager.cs imports.
 * It always refuses: a checkout answers -15 ("Cannot connect to server" in GTFlexErrorTranslate) and never 1,
 * whatever feature, version, server, time or environment it is given.
 * The build (src/gts_service.csproj) compiles it with gcc for this machine; Properties/Resources.resx embeds it.
 */
#include <stdbool.h>

int Greetings(const char *server)
{
    (void)server;
    return 0;
}

int CheckoutLicense_silence(const char *feature, const char *version, const char *server)
{
    (void)feature;
    (void)version;
    (void)server;
    return -15;
}

int CheckinLicense(const char *feature, const char *version, const char *server)
{
    (void)feature;
    (void)version;
    (void)server;
    return 0;
}

int Goodbye(bool returnAllFeatures)
{
    (void)returnAllFeatures;
    return 0;
}
