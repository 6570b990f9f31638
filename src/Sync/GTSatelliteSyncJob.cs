/*
 * Quartz job that takes the share queue from its job data and triggers an immediate sync of it,
 * logging any failure instead of letting it reach the scheduler.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using NLog;
using Quartz;
using service.FileWatcher.Queue;
using FileInfo = System.IO.FileInfo;

namespace service.Sync
{
    [DisallowConcurrentExecution]
    public class GTSatelliteSyncJob : IJob
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        public async Task Execute(IJobExecutionContext context)
        {
            try
            {
                var data = context.JobDetail.JobDataMap;
                // The "shareQueue" entry must hold a GTSatelliteShareQueue; a value of another
                // type throws an InvalidCastException, which the catch below logs.
                var queue = (GTSatelliteShareQueue)data["shareQueue"];
                queue.SyncNow();
                await Task.Delay(1);
            }
            catch (Exception e)
            {
                Logger.Error(e);
                Logger.Error(e.Message);
            }
        }
    }
}
