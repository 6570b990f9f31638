/*
 * Holds process-wide static state that the service shares between its parts: configuration,
 * connections, licence manager, caddepot path, satellite shares, and a stop callback set at
 * startup.
 */
using service.Config;
using service.Connection;
using service.Lics;
using System;
using System.Collections.Generic;

namespace service
{
    public static class GTGlobals
    {
        public static string? CadDepot { get; set; }

        public static GTServiceConfig? Config { get; set; }

        public static GTConnectionHolder? ConnectionHolder { get; set; }

        /// <summary>
        /// Set by GTStarterService.ExecuteAsync to its DoStop method, so other code can stop the
        /// service with a code. It is null until then.
        /// </summary>
        public static Action<int>? DoStop { get; set; }

        public static List<string> EnvironmentsAtSync { get; set; } = [];

        public static GTLicenseManager? LicenseManager { get; set; }

        public static List<GTShareConfig> SatelliteShares { get; set; } = [];
    }
}
