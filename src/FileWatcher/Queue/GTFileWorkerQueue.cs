/*
 * Keeps an in-memory tree of one watched root folder, writes it into the root as a structure zip
 * and fans every file event out to per-share queues. Enqueue stores an event, copies it to each
 * registered share queue and wakes the worker thread, which calls Dequeue. Changed and renamed
 * events patch the tree in place; anything that cannot be applied clears _isValid, so the tree is
 * rebuilt from disk once the queue runs dry. After each drained batch the zip is rewritten, sync
 * requests may be pushed and the .syncLock file is removed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Newtonsoft.Json;
using NLog;
using service.Config;
using service.Enums;
using service.Extensions;
using service.Utils;
using Timer = System.Timers.Timer;

// ReSharper disable RedundantIfElseBlock

namespace service.FileWatcher.Queue
{
    public class GTFileWorkerQueue : GTAbstractQueue
    {
        /// <summary>
        /// Parent of the root after trimming backslashes from both ends and slashes from the end,
        /// e.g. D:\depot\prod\ gives D:\depot; null when the root has no parent.
        /// </summary>
        private readonly string _cadDepot;
        private readonly string _rootDir;
        /// <summary>
        /// Cleared whenever an event could not be applied to DirObjs; the next drained batch
        /// rebuilds the tree from disk and sets it again.
        /// </summary>
        private bool _isValid = true;

        /// <summary>
        /// Keyed by share name and filled in the background after construction, so events enqueued
        /// before a share is added never reach it.
        /// </summary>
        public ConcurrentDictionary<string, GTSatelliteShareQueue> SatShareQueue { get; } = [];

        public GTFileWorkerQueue(string dir)
        {
            _rootDir = dir;
            _cadDepot = Directory.GetParent(_rootDir.Trim('\\').TrimEnd('/'))?.FullName;
            SyncLockFile = Path.Combine(dir, ".syncLock");

            Logger.Info("Starting queue {0}", dir);

            DirObjs = new GTMetaData(dir, GTPathType.Folder, _cadDepot);
            WriteFileTreeStructure();

            // Only roots whose path contains GTGlobals.CadDepot get share queues; the task is not
            // awaited and a failure is only logged.
            if (_rootDir.Contains(GTGlobals.CadDepot))
            {
                StartSatelliteSharesAsync(dir).ContinueWith(
                    t => Logger.Error("Could not start share queues for {0}. \nError: {1}", dir, t.Exception),
                    TaskContinuationOptions.OnlyOnFaulted);
            }

            WorkerThread = new Thread(WaitForEvent);
            WorkerThread.Start();
        }

        protected override bool Dequeue()
        {
            // Without a configuration the whitelist is none, giving an empty push list, so no
            // batch pushes; an empty or whitespace whitelist makes every drained batch push.
            var pushWhiteList = GTGlobals.Config == null
                ? "none"
                : GTGlobals.Config["service.push.whitelist"];
            var isPushTime = pushWhiteList.IsEmpty();
            var pushList = GetPushList(pushWhiteList);

            while (true)
            {
                if (!FileEventQueue.IsEmpty && FileEventQueue.TryDequeue(out var fileEvent))
                {
                    // An event turns pushing on if its path, with slashes made backslashes, holds
                    // a listed name as a whole folder, e.g. D:/depot/prod/software/a.dll contains
                    // \software\; the flag then stays set for the rest of this call.
                    if (!isPushTime && pushList.Any(x => fileEvent.FullPath.Replace('/', '\\').Contains($"\\{x}\\")))
                    {
                        isPushTime = true;
                    }

                    DequeueEvent(fileEvent);

                    // With a non-zero Delay only one event is handled per call, and the call
                    // returns false before the structure is written or anything is pushed.
                    if (Delay != 0)
                    {
                        return false;
                    }
                }
                else
                {
                    try
                    {
                        if (!_isValid)
                        {
                            DirObjs = new GTMetaData(_rootDir, GTPathType.Folder, _cadDepot);
                            _isValid = true;
                        }

                        WriteFileTreeStructure();

                        if (isPushTime)
                        {
                            // Push the filetree structure to the remote 
                            // service after the last file event in a batch.
                            Logger.Info("Send sync now to satellites and shares");
                            // Needs GTGlobals.ConnectionHolder to be set; a failure here is caught
                            // below like a failed write.
                            GTGlobals.ConnectionHolder.SatelliteConnection.DoInvoke("SyncNow");
                            GTGlobals.ConnectionHolder.MainConnection.DoInvoke("SyncSharesNow");
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Can not create JSON file. \nError: {0}", ex);
                        // Any failure in this block, including the rebuild or the sync calls,
                        // deletes the structure zip.
                        GTFileUtil.DeleteFile(Path.Combine(_rootDir, "gts_filetree_structure.zip"));
                    }

                    // The lock file is removed whether or not the write succeeded.
                    if (File.Exists(SyncLockFile))
                    {
                        GTFileUtil.DeleteFile(SyncLockFile);
                    }

                    return true;
                }
            }
        }

        public override void Enqueue(GTFileEvent fileEvent)
        {
            // The event goes to this queue first, then to every share queue; a failing share queue
            // is logged and the worker thread is still woken.
            DoEnqueue(fileEvent, "GTFileWorkerQueue");
            try
            {
                if (SatShareQueue is { Count: > 0 })
                {
                    foreach (var satShare in SatShareQueue.Values)
                    {
                        satShare.Enqueue(fileEvent);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Problems with share queue for {0}. \nError: {1}", fileEvent.FullPath, ex);
            }

            ReleaseThreadLock(0);
        }

        public override void StopThread()
        {
            try
            {
                Logger.Info("Stopping worker thread");
                IsInterrupted = true;

                // Share queues are stopped before this thread is signalled; Join waits at most 10
                // ms, so the thread may still be running afterwards.
                foreach (var satShare in SatShareQueue.Values)
                {
                    satShare.StopThread();
                }

                SignalEvent.Set();
                WorkerThread.Join(10);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// A share qualifies when it has no queue yet and its environment whitelist is empty or
        /// contains the root folder's name, ignoring case; the test is a substring search on the
        /// raw list text, e.g. root prod matches prod,test.
        /// </summary>
        private bool CheckShare(GTShareConfig share)
        {
            var isEnvironmentShare = share["service.environment.whitelist"].IsEmpty()
              || share["service.environment.whitelist"].Contains(Path.GetFileName(_rootDir),
                  StringComparison.OrdinalIgnoreCase);

            return !SatShareQueue.ContainsKey(share["service.share.name"]) & isEnvironmentShare;
        }

        /// <summary>
        /// Only changes and renames are patched into the tree; created, deleted and other events
        /// just force a rebuild at the end of the batch.
        /// </summary>
        private void DequeueEvent(GTFileEvent fileEvent)
        {
            switch (fileEvent.ChangeType)
            {
                case WatcherChangeTypes.Changed:
                    OnChanged(fileEvent);
                    break;

                case WatcherChangeTypes.Renamed:
                    OnRenamed(fileEvent);
                    break;

                default:
                    _isValid = false;
                    Logger.Debug("Dequeue event is no rename and no change event. IsValid: {0}", _isValid);
                    break;
            }
        }

        /// <summary>
        /// The existing node's type decides whether it is recreated as a file or as a folder under
        /// the new name.
        /// </summary>
        private void DoChangeData(GTMetaData data, string newName)
        {
            Logger.Debug("Trying to create: New name: {0} Caddepot: {1}", newName, _cadDepot);
            if (data.Type == GTPathType.File)
                data.CreateAsFile(newName, _cadDepot);
            else
                data.CreateAsFolder(newName, _cadDepot);
        }

        /// <summary>
        /// Turns the whitelist into folder names: software expands to gts-service-latest and
        /// software, none to no names, anything else is split on commas with empty entries dropped.
        /// </summary>
        private static string[] GetPushList(string pushWhiteList)
        {
            if (string.Equals(pushWhiteList, "software", StringComparison.OrdinalIgnoreCase))
            {
                pushWhiteList = "gts-service-latest,software";
            }
            else if (string.Equals(pushWhiteList, "none", StringComparison.OrdinalIgnoreCase))
            {
                pushWhiteList = string.Empty;
            }

            return pushWhiteList.Split([","], StringSplitOptions.RemoveEmptyEntries);
        }

        private void OnChanged(GTFileEvent e)
        {
            Logger.Info(" *********************** OnChanged ***********************");
            Logger.Info("Change type: {0} Name: {1} Full path: {2}", e.ChangeType, e.Name, e.FullPath);

            // A changed path that is gone can't be patched, so the tree is marked for rebuild;
            // changes reported on folders leave the tree as it is.
            if (!File.Exists(e.FullPath))
            {
                Logger.Debug("File does not exist: {0} Running event type: {1}", e.FullPath, e.ChangeType);
                _isValid = false;
                return;
            }

            if (File.GetAttributes(e.FullPath).HasFlag(FileAttributes.Directory))
            {
                Logger.Debug("File flagged as directory: {0} Running event type: {1}", e.FullPath, e.ChangeType);
                return;
            }

            try
            {
                // E.g. full path D:\depot\prod\a\b.txt with name a\b.txt gives base D:\depot\prod\
                // and segments a and b.txt.
                var basePath = e.FullPath.Replace(e.Name, string.Empty);
                var nameList = new List<string>(e.Name.Split('\\', '/'));

                ParseObjects(nameList, DirObjs, basePath, e.FullPath);
            }
            catch (Exception ex)
            {
                Logger.Error("OnChanged failed. \nError: {0}", ex);
                _isValid = false;
            }
        }

        private void OnRenamed(GTFileEvent e)
        {
            Logger.Info("*********************** OnRenamed ***********************");
            Logger.Info("Change type: {0} Name: {1} Old name: {2} Full path: {3} Old full path: {4}",
                e.ChangeType, e.Name, e.OldName, e.FullPath, e.OldFullPath);

            if (!File.Exists(e.FullPath) && !Directory.Exists(e.FullPath))
            {
                Logger.Debug("File/Folder does not exist: {0} Running event type: {1}", e.FullPath, e.ChangeType);
                _isValid = false;
                return;
            }

            try
            {
                Logger.Debug("Running event type: {0}", e.ChangeType);
                var newName = e.FullPath;
                if (Path.GetFileName(e.OldFullPath) == "gts_filetree_structure.json")
                {
                    return;
                }

                var basePath = e.FullPath.Replace(e.Name, string.Empty);
                // The tree still holds the old names, so it is walked by the old relative path
                // while the new full path is applied at the leaf.
                var nameList = new List<string>(e.OldName.Split('\\', '/'));
                // Only events whose base path is the root itself, ignoring outer separators, are
                // applied; others are dropped without forcing a rebuild.
                if (basePath.Trim('\\', '/') == DirObjs.FullName.Trim('\\', '/'))
                {
                    ParseObjects(nameList, DirObjs, basePath, newName);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("OnRenamed failed. \nError: {0}", ex);
                _isValid = false;
            }
        }

        /// <summary>
        /// Walks one path segment per call: the first segment is matched exactly, with case,
        /// against root's children, falling back to a child named like newName's last segment; no
        /// match marks the tree invalid. With more segments the first is removed from nameList,
        /// which the caller sees, and the search recurses into the match; the last goes to
        /// DoChangeData. E.g. a, b.txt finds a, then b.txt inside it.
        /// </summary>
        private void ParseObjects(IList<string> nameList, GTMetaData root, string basePath, string newName)
        {
            try
            {
                Logger.Debug("Parse object: ");
                Logger.Debug("NameList.First: {0} NameList.Last: {1} root name: {2} base path: {3} new name: {4}",
                    nameList[0], nameList.Last(), root.Name, basePath, newName);

                var nextBasePath = basePath;
                var data = root.Data.Find(x => string.Equals(x.Name, nameList[0]));

                if (data is null)
                {
                    Logger.Debug("Object: {0} does not exist.", nameList[0]);
                    data = root.Data.Find(x =>
                        string.Equals(x.Name, newName.Split('\\', '/').Last()));

                    if (data is null)
                    {
                        _isValid = false;
                        return;
                    }
                }
                else
                {
                    Logger.Debug("data.Name: {0} .", data.Name);
                }

                if (nameList.Count > 1)
                {
                    nextBasePath = Path.Combine(nextBasePath, nameList[0]);
                    Logger.Debug("New base path: {0} Removing from name list: {1}", nextBasePath, nameList[0]);
                    nameList.RemoveAt(0);

                    ParseObjects(nameList, data, nextBasePath, newName);
                }
                else
                {
                    DoChangeData(data, newName);
                }
            }
            catch (Exception ex)
            {
                _isValid = false;
                Logger.Error("Parse object failed. \nError: {0}", ex);
            }
        }

        /// <summary>
        /// Runs on the thread pool so that building each qualifying share queue, which syncs its
        /// environment and schedules a job, does not hold up the constructor.
        /// </summary>
        private async Task StartSatelliteSharesAsync(string dir)
        {
            await Task.Run(() =>
            {
                foreach (var share in GTGlobals.SatelliteShares.Where(CheckShare))
                {
                    Logger
                        .Debug("service.satellite.share: {0}, Root dir: {1}, Handler: {2}, DirObjs.Name: {3}",
                            share["service.satellite.share"], _rootDir, share["service.share.handler"], DirObjs.Name);

                    SatShareQueue[share["service.share.name"]] = new GTSatelliteShareQueue(share,
                        Path.GetFileName(dir), DirObjs);
                }
            });
        }

        private void WriteFileTreeStructure()
        {
            GTFileUtil.WriteStructureZip(_rootDir, "gts_filetree_structure", DirObjs);
        }
    }
}
