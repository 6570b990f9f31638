/*
 * Runs one full synchronization pass, scheduled without overlap. It first lets the update check
 * replace the service, then reconciles the local depot's environment folders against the remote
 * list and the optional whitelist. Stale folders are deleted, and every remaining environment gets
 * its own worker and a GTSyncer thread. A CountdownEvent sized to the environment count blocks the
 * pass until those syncers have signalled, and any exception is logged and ends the pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using service.Config;
using service.Extensions;
using service.Info;
using service.Sync.Handler;
using service.Sync.Worker;
using service.Update;
using service.Utils;
using Quartz;
using NLog;


namespace service.Sync
{
    [DisallowConcurrentExecution]
    public class GTSyncJob : IJob
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();


        private const string LogSeparator = "############################################################################";
        public async Task Execute(IJobExecutionContext context)
        {
            try
            {
                var worker = CreateHandler();
                Logger.Info(LogSeparator);
                Logger.Info("##################        Synchronization started         ##################");
                Logger.Info(LogSeparator);

                // The update check runs first and synchronously; if it decided to restart the
                // service, the pass stops here after a 10 second pause instead of syncing
                // environments.
                GTUpdateManager.CheckForUpdate(worker);
                if (GTUpdateManager.UpdateIsRunning)
                {
                    Logger.Info(LogSeparator);
                    Logger.Info("##################        Synchronization finished        ##################");
                    Logger.Info(LogSeparator);
                    Logger.Info("Waiting for restart");
                    Thread.Sleep(10000);
                    return;
                }

                var hasSource = GTGlobals.Config.TryGetValue("service.sync.source", out var source);
                if (!hasSource)
                {
                    throw new ArgumentException("service.sync.source must be filled");
                }

                var dest = GTGlobals.CadDepot;

                // CreateDir only logs failures, so a depot that still cannot be created surfaces
                // at GetDirectories below and lands in the outer catch.
                if (!System.IO.Directory.Exists(dest))
                {
                    CreateDir(dest);
                }

                // Any structure zip left in the depot root is removed at the start of each pass.
                var destStructureZip = System.IO.Path.Combine(dest, "gts_caddepot_structure.zip");
                if (System.IO.File.Exists(destStructureZip))
                {
                    GTFileUtil.DeleteFile(destStructureZip);
                }

                var clientDirectories =
                    new System.IO.DirectoryInfo(dest).GetDirectories().Select(x => x.Name).ToList();
                var remoteDirectories = worker.SourceHandler.GetEnvironmentNames(source, dest).ToList();
                // Comparisons ignore case. Example: with local folders {A, B}, remote {a, C} and
                // whitelist "C", the local-only B is marked, then the remote a is marked for
                // missing the whitelist, leaving only C to sync.
                var toDelete = clientDirectories.Except(remoteDirectories, StringComparer.OrdinalIgnoreCase).ToList();

                if (!GTGlobals.Config["service.environment.whitelist"].IsEmpty())
                {
                    var envWhitelist = GTGlobals.Config["service.environment.whitelist"].Split(',', StringSplitOptions.TrimEntries);
                    toDelete.AddRange(remoteDirectories.Except(envWhitelist, StringComparer.OrdinalIgnoreCase));
                }

                var environmentNames = remoteDirectories.Except(toDelete, StringComparer.OrdinalIgnoreCase).ToList();
                // The count must equal the number of syncers started, since it is decremented from
                // each GTSyncer's DoWork; with zero environments the event starts set and Wait
                // returns at once.
                using var waitHandle = new CountdownEvent(environmentNames.Count());

                // Old folders are gone before any syncer starts writing into the depot.
                await DeleteOldEnvironments(dest, toDelete).ConfigureAwait(false);
                StartEnvironmentUpdater(source, dest, environmentNames, waitHandle);
                waitHandle.Wait();

                Logger.Info("All environments up to date....");
                GTGlobalSyncInformation.Reset(System.Environment.MachineName);

                Logger.Info(LogSeparator);
                Logger.Info("##################        Synchronization finished        ##################");
                Logger.Info(LogSeparator);
            }
            catch (Exception e)
            {
                Logger.Error(e);
                Logger.Error(e.Message);
            }
        }

        private static void CreateDir(string dir)
        {
            Logger.Info("Directory {0} does not exists and will be created", dir);
            try
            {
                System.IO.Directory.CreateDirectory(dir);
            }
            catch (Exception e)
            {
                Logger.Error("Directory {0} could not be created. Please check \"service.sync.handler\" in conf\\gt_service_main.cfg. \nError: {1}", dir, e);
            }
        }

        /// <summary>
        /// Maps service.sync.handler, compared case-insensitively, to the source handler type,
        /// while the destination is always the local file system. A missing or unknown value sends
        /// a shutdown notice and throws, which aborts the current pass.
        /// </summary>
        private static IGTSyncWorker CreateHandler()
        {
            var hasHandler = GTGlobals.Config.TryGetValue("service.sync.handler", out var handlerValue);
            var value = hasHandler ? handlerValue : string.Empty;

            if (value.Equals("file", StringComparison.OrdinalIgnoreCase))
            {
                return new GTSyncWorker<GTFileSystemHandler, GTFileSystemHandler>();
            }
            else if (value.Equals("ftp", StringComparison.OrdinalIgnoreCase))
            {
                return new GTSyncWorker<GTFtpHandler, GTFileSystemHandler>();
            }
            else if (value.Equals("http", StringComparison.OrdinalIgnoreCase))
            {
                return new GTSyncWorker<GTHttpHandler, GTFileSystemHandler>();
            }
            else
            {
                var info = new GTShutdownInfo { ErrorMessage = "service.sync.handler must be filled", ShutDownTime = DateTime.UtcNow.ToString() };
                info.SendShutdownInfo();
                throw new ArgumentException("service.sync.handler must be filled");
            }
        }

        /// <summary>
        /// Deletes each folder recursively on a pool thread, one after another; a folder that is
        /// already missing is skipped, and a failure is logged so the remaining deletions still
        /// run.
        /// </summary>
        private static async Task DeleteOldEnvironments(string destinationFolder, List<string> toDelete)
        {
            foreach (var delete in toDelete)
            {
                try
                {
                    var path = System.IO.Path.Combine(destinationFolder, delete);
                    if (System.IO.Directory.Exists(path) == false)
                    {
                        continue;
                    }
                    await System.Threading.Tasks.Task.Run(() => System.IO.Directory.Delete(path, true)).ConfigureAwait(false);
                    Logger.Info("Deleting {0}", path);
                }
                catch (Exception e)
                {
                    Logger.Error("Could not delete {0}. \nError: {1}", delete, e);
                }
            }
        }

        /// <summary>
        /// Creates each environment's folder, then starts a GTSyncer for it with license checking
        /// on. A fresh worker is made per environment because a worker keeps per-run copy lists and
        /// counters that its DoSync resets, so a shared worker would mix concurrent runs.
        /// </summary>
        private void StartEnvironmentUpdater(string sourceFolder, string destinationFolder,
            IEnumerable<string> environmentNames, CountdownEvent waitHandle)
        {
            foreach (var name in environmentNames)
            {
                var destEnv = System.IO.Path.Combine(destinationFolder, name);
                try
                {
                    System.IO.Directory.CreateDirectory(destEnv); // every environment has its own folder
                    Logger.Info("Creating {0}", destEnv);
                }
                catch (Exception e)
                {
                    Logger.Error("Cannot create {0}. \nError: {1}", destEnv, e);
                }

                var worker = CreateHandler();
                var sourceEnv = worker.SourceHandler.GenerateSourceFolderPath(sourceFolder, name);
                // These arguments select the constructor with no action, license required and sync
                // false, so DoWork runs on its own thread and this loop does not wait.
                _ = new GTSyncer(sourceEnv, destEnv, worker, waitHandle, null, true);
            }
        }
    }
}
