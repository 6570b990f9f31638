/*
 * Synchronizes one environment folder from a source, guarded by a license check and lock files.
 * The first constructor registers the environment in the shared EnvironmentsAtSync set and does
 * nothing if it is already there; the second neither checks nor registers. DoWork waits for a
 * source lock to clear and holds its own lock file while the worker copies. It then unregisters,
 * signals the caller's CountdownEvent, reports status and removes its lock, and it runs the
 * callback if files changed.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using service.Config;
using service.Info;
using service.Sync.Worker;

namespace service.Sync
{
    public class GTSyncer
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        private readonly string _name;
        private readonly bool _needsLicense;
        /// <summary>
        /// True only when the first constructor added the environment, so only that syncer removes
        /// it again.
        /// </summary>
        private readonly bool _registered;
        private readonly IGTSyncWorker _syncWorker;

        private bool _cadDepotChanged;

        public GTSyncer(string sourceFolder, string environment, IGTSyncWorker worker, CountdownEvent waitHandle, Action action = null, bool needsLicense = true, bool sync = false)
        {
            // An environment that is already being synced makes this constructor return without
            // doing any work or signalling waitHandle.
            if (GTGlobals.EnvironmentsAtSync.Contains(environment))
            {
                return;
            }

            GTGlobals.EnvironmentsAtSync.Add(environment);
            _registered = true;
            _needsLicense = needsLicense;
            _syncWorker = worker;
            _name = GTServiceConfig.ComputerName;
            // With sync true the work runs on the caller's thread and has finished, including the
            // waitHandle signal, by the time the constructor returns.
            if (sync)
            {
                DoWork(sourceFolder, environment, waitHandle, action);
            }
            else
            {
                new System.Threading.Thread(() => DoWork(sourceFolder, environment, waitHandle, action)).Start();
            }
        }

        public GTSyncer(string sourceFolder, string environment, IGTSyncWorker worker, CountdownEvent waitHandle,
            string computerName, Action action = null)
        {
            _needsLicense = true;
            _syncWorker = worker;
            _name = computerName ?? GTServiceConfig.ComputerName;
            new System.Threading.Thread(() => DoWork(sourceFolder, environment, waitHandle, action)).Start();
        }

        private void DoWork(string sourceFolder, string environment, CountdownEvent waitHandle, Action action)
        {
            if (environment == null || sourceFolder == null)
            {
                return;
            }

            Thread.Sleep(10);

            // Starts at 1 so the worker can add one count per file to copy; that extra count is
            // signalled after DoSync, before the wait.
            CountdownEvent waitEvent = new CountdownEvent(1);

            if (_needsLicense)
            {
                var licenseOk = GTGlobals.LicenseManager.CheckOutLicense();
                if (!licenseOk)
                {
                    GTShutdownInfo info = new GTShutdownInfo()
                    {
                        ErrorMessage =
                            "No valid license found on server " + GTGlobals.Config["service.lic.server"],
                        ShutDownTime = DateTime.UtcNow.ToString()
                    };
                    Logger.Error("No valid license found on server {0}", GTGlobals.Config["service.lic.server"]);
                    Logger.Error("Synchronization disabled!");
                    info.SendShutdownInfo();
                    // This failure path must unregister and signal by itself, because it returns
                    // before the try block whose finally does so.
                    if (_registered)
                    {
                        GTGlobals.EnvironmentsAtSync.Remove(environment);
                    }

                    waitHandle.Signal();
                    return;
                }
            }

            Logger.Info("Starting synchronize {0}", environment);
            var syncLock = _syncWorker.SourceHandler.Combine(sourceFolder, ".syncLock");
            var destination = _syncWorker.SourceHandler.Combine(environment, ".syncLock");
            var syncWatch = new Stopwatch();
            GTUpdateInformation updateInfo = new GTUpdateInformation(environment);

            int i = 0;
            try
            {
                // Polls the source lock at most 31 times, 60 seconds apart, so for roughly 31
                // minutes; after that the sync goes ahead even if the lock is still present.
                while (_syncWorker.SourceHandler.FileExists(syncLock) && i <= 30)
                {
                    Logger.Debug("Found syncLock for environment {0}. Waiting 60 sec.", environment);
                    Thread.Sleep(60000);
                    i++;
                }

                Logger.Debug("Creating syncLock file. {0}", destination);
                // The local lock file stays open for the whole sync and is closed when the using
                // block ends, before finally deletes it.
                using (System.IO.File.Create(destination))
                {
                    syncWatch.Start();
                    _cadDepotChanged = _syncWorker.DoSync(sourceFolder, environment.TrimEnd('\\', '/'), waitEvent, updateInfo,
                        _name);
                    waitEvent.Signal();
                    waitEvent.Wait();
                }
            }
            catch (Exception ex)
            {
                // Any failure while waiting, locking or syncing is recorded on updateInfo, which
                // finally still sends.
                const string msg = "Couldn't create objects for comparison. Most likely source data is updated right now.";
                updateInfo.ErrorCount++;
                updateInfo.Error = msg;
                Logger.Error("{0} \nError: {1}", msg, ex);
            }
            finally
            {
                // The finally block releases the environment this syncer registered and signals
                // waitHandle even after an error, so GTSyncJob's Wait cannot hang on it.
                if (_registered)
                {
                    GTGlobals.EnvironmentsAtSync.Remove(environment);
                }

                syncWatch.Stop();
                Logger.Info("Synchronization of {0} took : {1}", System.IO.Path.GetFileName(environment), syncWatch.Elapsed);
                waitHandle.Signal();
                Logger.Info("Waiting for {0} environments to update", waitHandle.CurrentCount);

                SendUpdateInfo(updateInfo);

                if (_syncWorker.DestinationHandler.FileExists(destination))
                {
                    _syncWorker.DestinationHandler.DeleteFile(destination);
                }

                // The callback runs last, after the status report and lock cleanup, and only when
                // DoSync reported a change.
                if (_cadDepotChanged && action != null)
                {
                    action();
                }
            }
        }

        private void SendUpdateInfo(GTUpdateInformation updateInfo)
        {
            updateInfo.SendStatus(_syncWorker, _name);
        }
    }
}
