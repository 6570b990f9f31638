/*
 * Performs one sync run for a pair of source and destination handlers. DoSync resets per-run
 * state, initializes the source and lets the destination reconcile. It then scans source files in
 * parallel to mark those missing or changed locally, copies the marked files in parallel, and
 * requests metadata if the tree zip is absent. The caller's CountdownEvent gets one count per
 * marked file and one signal per copy attempt, and progress totals go to GTGlobalSyncInformation.
 * Per-run state lives in fields, so one instance must not run DoSync concurrently.
 */
using service.Info;
using service.Sync.Handler;
using service.Utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using service.Extensions;

namespace service.Sync.Worker
{
    public class GTSyncWorker<S, D> : IGTSyncWorker where S : IGTSyncHandler where D : IGTSyncHandler
    {
        private int _filesToCopy;
        private long _sizeToCopy;
        private readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Maps each marked source file to its local destination path; ResetLists rebuilds it at
        /// the start of each run.
        /// </summary>
        private ConcurrentDictionary<GTFileInfo, string> _toCopy;

        public IGTSyncWriteHandler DestinationHandler { get; }

        public IGTSyncReadHandler SourceHandler { get; }

        public GTSyncWorker()
        {
            SourceHandler = new GTSyncSourceHandler<S>(this);
            DestinationHandler = new GTSyncDestinationHandler<D>(this);
        }

        /// <summary>
        /// Reads from source joined with the file's name, so callers pass the file's own source
        /// directory; it then writes the file and applies its times and security data.
        /// </summary>
        public void CopyFile(string source, string destination, GTFileInfo key)
        {
            var sourceStream = SourceHandler.GetFileReader(SourceHandler.Combine(source, key.Name));

            DestinationHandler.WriteFile(sourceStream, destination);
            DestinationHandler.SetTimeAndSecurityContext(destination, key);
        }

        public bool DoSync(string sourceFolder, string environment, CountdownEvent waitEvent, GTUpdateInformation updateInfo, string name)
        {
            ResetLists();

            // The local tree zip is removed before syncing and is only requested again at the end
            // if it is still missing.
            DestinationHandler.DeleteFile(Path.Combine(environment, "gts_filetree_structure.zip"));

            var initError = SourceHandler.Init(sourceFolder, environment);

            if (initError.IsEmpty() == false)
            {
                updateInfo.ErrorCount++;
                updateInfo.Error = initError;
                return false;
            }
            
            var environmentChanged = DestinationHandler.DoSync(environment, SourceHandler);

            var sourceRoot = SourceHandler.GetRoot();
            var destRootDir = DestinationHandler.GetRoot();

            var copyList = new List<GTFileInfo>(SourceHandler.Files);
            // SearchFilesToCopy stands on the left of the || so it always runs, even when the
            // destination has already reported a change.
            environmentChanged =
                SearchFilesToCopy(copyList, sourceRoot, destRootDir, environment, waitEvent, name) ||
                environmentChanged;

            CopyFiles(waitEvent, name);

            var zipPath = Path.Combine(DestinationHandler.GetRoot(), environment, "gts_filetree_structure.zip");
            if (!File.Exists(zipPath))
            {
                SourceHandler.GetMetaData(environment);
                
            }

            return environmentChanged;
        }

        /// <summary>
        /// Only adjusts progress totals: the skipped names are already in _toCopy and are still
        /// copied unless CopyFiles' own check on the destination path skips them.
        /// </summary>
        private void AddFileInfo(GTFileInfo fi)
        {
            if (string.Equals(fi.Name, "gt_user_x86e_win64.dll", StringComparison.OrdinalIgnoreCase))
            { // skip user dlls
                return;
            }
            if (string.Equals(fi.Name, "SQLite.Interop.dll", StringComparison.OrdinalIgnoreCase))
            { // skip sqlite interops
                return;
            }
            if (fi.Name.EndsWith("~tmp", StringComparison.OrdinalIgnoreCase))
            { // skip temp files
                return;
            }

            // Uses Interlocked because the scan calls this from parallel threads.
            Interlocked.Increment(ref _filesToCopy);
            Interlocked.Add(ref _sizeToCopy, fi.Length);
        }

        /// <summary>
        /// Search for changes in the files.
        /// </summary>
        private bool CheckForChanges(GTFileInfo fi, string clientFile, CountdownEvent waitEvent)
        {
            var isDifferent = false;
            try
            {
                _logger.Debug("Checking file {0} for changes.", fi.FullName);

                // A missing local file is always marked; an existing one is marked only when
                // IsDifferent says so.
                if (!File.Exists(clientFile))
                {
                    _logger.Debug("File {0} not exists local. Mark for copy", clientFile);
                }
                else
                {
                    var clientFileInfo = new GTFileInfo(new FileInfo(clientFile));

                    if (!IsDifferent(fi, clientFileInfo))
                    {
                        return false;
                    }
                }

                isDifferent = true;

                _toCopy.TryAdd(fi, clientFile);
                AddFileInfo(fi);

                // Each marked file adds one count, matched by the single Signal per entry in
                // CopyFiles.
                waitEvent.AddCount();
            }
            catch (Exception ex)
            {
                // An exception raised before the file is marked leaves the result false and the
                // file uncopied.
                _logger.Error("Error checking difference {0} / {1} Cause: {2}", fi.FullName, clientFile, ex.Message);
                _logger.Debug(ex);
            }

            return isDifferent;
        }

        private void CopyFiles(CountdownEvent waitEvent, string name)
        {

            GTGlobalSyncInformation.SendStartCopy();

            // Uses two workers on machines with fewer than 4 processors and four otherwise; for
            // example, 2 cores give 2 and 16 cores give 4.
            var opt = new ParallelOptions
            {
                MaxDegreeOfParallelism = Environment.ProcessorCount < 4 ? 2 : 4
            };

            System.Threading.Tasks.Parallel.ForEach(_toCopy, opt, (kvp, _) =>
            {
                Thread.Sleep(10);
                try
                {
                    // The user dll is not written, yet it is still reported as finished with its
                    // length.
                    if (!kvp.Value.EndsWith("gt_user_x86e_win64.dll"))
                    {
                        CopyFile(kvp.Key.DirectoryName, kvp.Value, kvp.Key);
                    }

                    GTGlobalSyncInformation.SendFinishedFile(kvp.Key.Length, name);
                    _logger.Info("Copied File: {0}", kvp.Key.FullName);
                }
                catch (Exception e)
                {
                    _logger.Error("Could not copy file: {0}", e);
                }
                finally
                {
                    // Signals in finally so that a failed copy still releases its count.
                    waitEvent.Signal();
                }
            });
        }

        private bool IsDifferent(GTFileInfo remoteFileInfo, GTFileInfo clientFileInfo)
        {
            // A file counts as different when the sizes differ or the write times are more than
            // one second apart: the same size with 10:00:00.4 and 10:00:01.2 UTC gives 0.8 s, so
            // the file counts as unchanged.
            var isDifferent = remoteFileInfo.Length != clientFileInfo.Length ||
                              Math.Abs((clientFileInfo.LastWriteTimeUtc - remoteFileInfo.LastWriteTimeUtc)
                                  .TotalSeconds) > 1;

            _logger.Debug(isDifferent ? "File {0} is different. Mark for copy" : "File {0} has not changed.",
                remoteFileInfo.FullName);

            return isDifferent;
        }

        private void ResetLists()
        {
            _toCopy = new ConcurrentDictionary<GTFileInfo, string>();
            _filesToCopy = 0;
            _sizeToCopy = 0;
            DestinationHandler.Clear();
            SourceHandler.Clear();
        }


        private bool SearchFilesToCopy(IEnumerable<GTFileInfo> sourceFiles, string sourceRoot, string destRootDir,
            string environment, CountdownEvent waitEvent, string name)
        {
            _logger.Info("Searching for modified files in {0}", environment);
            var cadDepotChanged = false;

            var opt = new ParallelOptions
            {
                MaxDegreeOfParallelism = Environment.ProcessorCount < 4 ? 2 : 4
            };

            System.Threading.Tasks.Parallel.ForEach(sourceFiles, opt, (fi, _) =>
            {
                Thread.Sleep(10);
                if (fi == null)
                {
                    return;
                }

                // Maps the source path, taken relative to the source root, onto the destination
                // root.
                var clientFile = DestinationHandler.Combine(destRootDir, SourceHandler.GetRelative(fi.FullName, sourceRoot));

                // The shared flag is written from parallel threads, and only ever set to true.
                if (CheckForChanges(fi, clientFile, waitEvent))
                {
                    cadDepotChanged = true;
                }
            });

            // Parallel.ForEach returns only after every item is processed, so the totals are
            // complete here.
            GTGlobalSyncInformation.AddFilesToSync(_sizeToCopy, _filesToCopy, name);
            return cadDepotChanged;
        }
    }
}
