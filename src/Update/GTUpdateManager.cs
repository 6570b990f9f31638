/*
 * Keeps the service's own files current by syncing the configured update source into the
 * application directory, and restarts through an external updater when that sync changed anything.
 */
using System.Diagnostics;
using System.IO;
using service.Config;
using service.Extensions;
using service.Sync;
using service.Sync.Worker;

namespace service.Update
{
    public static class GTUpdateManager
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        public const string UpdateExe = "gts_service_update.exe";

        /// <summary>
        /// Reset at each check and set by RestartThread; GTSyncJob reads it to skip the environment
        /// sync.
        /// </summary>
        public static bool UpdateIsRunning { get; set; }

        public static void RestartThread()
        {
            UpdateIsRunning = true;
            var filename = Path.Combine(System.Environment.CurrentDirectory, "GTSUpdater.exe");
            var start = new ProcessStartInfo(filename)
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                WorkingDirectory = System.Environment.CurrentDirectory
            };
            Process.Start(start);
            Logger.Info("Shutting down");
            // The updater is started before the service stops itself with code 0.
            GTGlobals.DoStop(0);
        }

        internal static void CheckForUpdate(IGTSyncWorker worker)
        {
            UpdateIsRunning = false;
            if (GTGlobals.Config["service.update.source"].IsEmpty())
            {
                return;
            }
            var waitHandle = new System.Threading.CountdownEvent(1);
            // Runs synchronously without a license check, so it has finished and signalled before
            // Wait; UpdateService is called only if files changed.
            _ = new GTSyncer(GTGlobals.Config["service.update.source"], System.AppDomain.CurrentDomain.BaseDirectory, worker, waitHandle, UpdateService, false, true);
            waitHandle.Wait();
        }

        private static void UpdateService()
        {
            try
            {
                Logger.Info("Service needs update");
                // In development mode the change is logged but no restart happens.
                if (!GTServiceConfig.IsDevelop)
                {
                    RestartThread();
                }
            }
            catch (System.Exception ex)
            {
                Logger.Error("Update broken. \nError: {0}", ex);
            }
        }
    }
}
