/*
 * Mirrors one watched environment onto one satellite share through the share's sync worker, whose
 * source handler reads local files and whose destination handler writes to the share. The
 * constructor makes sure the environment folder exists on the share, prunes stale environment
 * folders, starts a full sync, schedules a repeating Quartz job carrying this queue and starts the
 * worker thread. Events forwarded by the file worker queue are then replayed one by one on the
 * share, and SyncNow runs a full sync and waits for it.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Quartz;
using service.Config;
using service.Extensions;
using service.Quartz;
using service.Sync;
using service.Sync.Handler;
using service.Sync.Worker;
using service.Utils;

namespace service.FileWatcher.Queue
{
    public class GTSatelliteShareQueue : GTAbstractQueue
    {
        /// <summary>
        /// Destination folder for this environment: the share root combined by the destination
        /// handler with the environment folder name.
        /// </summary>
        private readonly string _environment;
        /// <summary>
        /// Only the handler value file lets DeleteFalseShares prune anything.
        /// </summary>
        private readonly string _fileHandleString;
        private readonly string _name;
        private readonly IGTSyncWorker _worker;

        public GTSatelliteShareQueue(GTShareConfig share, string environmentName, GTMetaData mainDirObjs)
        {
            _name = share["service.share.name"];
            _worker = share.GetShareWorker();
            // The same tree object the owning worker queue held when this queue was built; its
            // FullName is the local source of full syncs.
            DirObjs = mainDirObjs;
            _environment =
                _worker.DestinationHandler.Combine(share["service.satellite.share"], environmentName);
            _fileHandleString = share["service.share.handler"];
            SyncLockFile = _worker.DestinationHandler.Combine(_environment, ".syncLock");

            Logger.Info("Starting sharequeue {0}", _environment);

            DoSyncEnv();

            // Minutes between scheduled syncs, 480 (8 hours) when share.sync.interval is missing;
            // GTGlobals.Config must be loaded, and a non-numeric value makes int.Parse throw and
            // the constructor fail.
            int interval = GTGlobals.Config.TryGetValue("share.sync.interval", out var configuredInterval) ? int.Parse(configuredInterval) : 8 * 60;
            var jobKey = new JobKey(share["service.share.name"], "SatShare");

            var job = JobBuilder.Create<GTSatelliteSyncJob>()
                .WithIdentity(jobKey)
                .Build();

            // The job receives this queue through its data map; job and trigger keys both use the
            // share name in group SatShare.
            job.JobDataMap["shareQueue"] = this;

            var triggerBuilder = TriggerBuilder.Create()
                .WithIdentity(new TriggerKey(share["service.share.name"], "SatShare"));
            var trigger = triggerBuilder
                .WithSimpleSchedule(s => s.WithIntervalInMinutes(interval).RepeatForever())
                .StartNow()
                .Build();

            // The scheduling task is not awaited, so the constructor continues without knowing
            // whether the job was started.
            GTQuartzScheduler.GetInstance().StartJobAsync(job, trigger, true).ConfigureAwait(false);

            WorkerThread = new Thread(WaitForEvent);
            WorkerThread.Start();
        }

        /// <summary>
        /// Replays queued events until the queue is empty, then removes the lock file and returns
        /// true; an exception stops the loop, leaving later events queued, but still leads to the
        /// same cleanup.
        /// </summary>
        protected override bool Dequeue()
        {
            try
            {
                while (true)
                {
                    if (!FileEventQueue.IsEmpty && FileEventQueue.TryDequeue(out var fileEvent))
                    {
                        DequeueEvent(fileEvent);

                        // With a non-zero Delay only one event is replayed per call and the lock
                        // file is kept.
                        if (Delay != 0)
                        {
                            return false;
                        }
                    }
                    else
                    {
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Could not sync {0}. \nError: {1}", _environment, ex);
            }

            if (File.Exists(SyncLockFile))
            {
                GTFileUtil.DeleteFile(SyncLockFile);
            }

            return true;
        }

        public override void Enqueue(GTFileEvent fileEvent)
        {
            DoEnqueue(fileEvent, "GTSatelliteShareQueue");
            ReleaseThreadLock(0);
        }

        public override void StopThread()
        {
            try
            {
                // Stale environment folders are pruned before the thread is signalled; Join waits
                // at most 10 ms.
                DeleteFalseShares();

                Logger.Info("Stopping Worker Thread");
                IsInterrupted = true;

                SignalEvent.Set();
                WorkerThread.Join(10);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// Blocks until the syncer signals the countdown once; without that signal it waits
        /// forever, as Wait has no timeout.
        /// </summary>
        public void SyncNow()
        {
            var countDown = new CountdownEvent(1);
            // ReSharper disable once ObjectCreationAsStatement
            new GTSyncer(DirObjs.FullName, _environment, _worker, countDown, _name, null);
            countDown.Wait();
        }

        /// <summary>
        /// For each configured share, not only this queue's, lists its environment folders through
        /// this queue's destination handler and deletes those with no local folder under
        /// GTGlobals.CadDepot, plus, when the share has a whitelist, local environments not in it.
        /// E.g. local prod, test, dev, share holding prod and old, whitelist prod,test: old and dev
        /// are chosen; old is deleted, dev skipped as it isn't on the share.
        /// </summary>
        private void DeleteFalseShares()
        {
            if (_fileHandleString != "file")
            {
                return;
            }

            var envs = new DirectoryInfo(GTGlobals.CadDepot).GetDirectories()
                .Select(x => x.Name).ToList();

            foreach (var share in GTGlobals.SatelliteShares)
            {
                var envDirs = _worker.DestinationHandler.GetShareEnvs(share["service.satellite.share"]);

                var delEnvs = envDirs.Except(envs).ToList();
                // Whitelist entries are trimmed and compared exactly, unlike CheckShare's
                // case-insensitive substring test.
                var whiteList = share["service.environment.whitelist"].Split(',', StringSplitOptions.TrimEntries);
                if (!share["service.environment.whitelist"].IsEmpty())
                {
                    delEnvs.AddRange(envs.Except(whiteList));
                }

                foreach (var del in delEnvs.Where(del =>
                    _worker.DestinationHandler.DirExists(
                        _worker.DestinationHandler.Combine(share["service.satellite.share"], del))))
                {
                    _worker.DestinationHandler.DeleteFolder(
                        _worker.DestinationHandler.Combine(share["service.satellite.share"], del), true);
                }
            }
        }

        private void DequeueEvent(GTFileEvent fileEvent)
        {
            switch (fileEvent.ChangeType)
            {
                case WatcherChangeTypes.Changed:
                    OnChanged(fileEvent);
                    break;

                case WatcherChangeTypes.Created:
                    OnCreated(fileEvent);
                    break;

                case WatcherChangeTypes.Deleted:
                    OnDeleted(fileEvent);
                    break;

                case WatcherChangeTypes.Renamed:
                    OnRenamed(fileEvent);
                    break;

                default:
                    Logger.Debug("Dequeue event is no rename, change, create or delete event.");
                    break;
            }
        }

        private void DoSyncEnv()
        {
            EnvironmentCheck();

            // Unlike SyncNow, the countdown is never waited on here, so the constructor does not
            // wait for it.
            var countDown = new CountdownEvent(1);
            // ReSharper disable once ObjectCreationAsStatement
            new GTSyncer(DirObjs.FullName, _environment, _worker, countDown, _name, null);
        }

        private void EnvironmentCheck()
        {
            // A failure to create the folder is only logged; pruning still runs.
            if (!_worker.DestinationHandler.DirExists(_environment))
            {
                try
                {
                    _worker.DestinationHandler.CreateDirectory(_environment);
                }
                catch (Exception ex)
                {
                    Logger.Error("Directory {0} could not be created. \nError: {1}", _environment, ex);
                }
            }

            DeleteFalseShares();
        }

        private void OnChanged(GTFileEvent e)
        {
            var local = e.FullPath;
            var remote = Path.Combine(_environment, e.Name);

            try
            {
                // If the local path is already gone, GetAttributes throws; as in every handler
                // here, the error is logged at debug level and the event dropped.
                if (File.GetAttributes(local).HasFlag(FileAttributes.Directory))
                {
                    Logger.Debug("Directory {0} changed.", local);
                }
                else
                {
                    // Changed files are copied in full from the local path to the same relative
                    // path on the share.
                    var sourceFileStream = _worker.SourceHandler.GetFileReader(local);
                    _worker.DestinationHandler.WriteFile(sourceFileStream, remote);
                    Logger.Info("Changed file {0}", remote);
                }
            }
            catch (Exception ex)
            {
                Logger.Debug(ex);
            }
        }

        private void OnCreated(GTFileEvent e)
        {
            var local = e.FullPath;
            var remote = Path.Combine(_environment, e.Name);

            try
            {
                if (File.GetAttributes(local).HasFlag(FileAttributes.Directory))
                {
                    _worker.DestinationHandler.CreateDirectory(remote);
                    Logger.Info("Directory {0} created.", remote);
                }
                else
                {
                    var sourceFileStream = _worker.SourceHandler.GetFileReader(local);
                    _worker.DestinationHandler.WriteFile(sourceFileStream, remote);
                    Logger.Info("File {0} created.", remote);
                }
            }
            catch (Exception ex)
            {
                Logger.Debug(ex);
            }
        }

        private void OnDeleted(GTFileEvent e)
        {
            // The local item no longer exists, so the share decides: a folder there is removed
            // recursively, anything else is deleted as a file.
            var remote = Path.Combine(_environment, e.Name);

            try
            {
                if (_worker.DestinationHandler.DirExists(remote))
                {
                    _worker.DestinationHandler.DeleteFolder(remote, true);
                    Logger.Info("Directory {0} deleted.", remote);
                }
                else
                {
                    _worker.DestinationHandler.DeleteFile(remote);
                    Logger.Info("File {0} deleted.", remote);
                }
            }
            catch (Exception ex)
            {
                Logger.Debug(ex);
            }
        }

        private void OnRenamed(GTFileEvent e)
        {
            var oldName = Path.Combine(_environment, e.OldName);
            var local = e.FullPath;
            var remote = Path.Combine(_environment, e.Name);

            try
            {
                // Folders are moved on the share; files are deleted under the old name and copied
                // again from the local file under the new one.
                if (File.GetAttributes(local).HasFlag(FileAttributes.Directory))
                {
                    _worker.DestinationHandler.MoveDirectory(oldName, remote);
                    Logger.Info("Directory {0} renamed to {1}.", oldName, remote);
                }
                else
                {
                    _worker.DestinationHandler.DeleteFile(oldName);
                    var sourceFileStream = _worker.SourceHandler.GetFileReader(local);
                    _worker.DestinationHandler.WriteFile(sourceFileStream, remote);
                    Logger.Info("File {0} renamed to {1}", oldName, remote);
                }
            }
            catch (Exception ex)
            {
                Logger.Debug(ex);
            }
        }
    }
}
