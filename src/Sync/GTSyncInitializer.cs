/*
 * Schedules the recurring GTSyncJob from a dedicated thread that then waits on an event until Stop
 * or Dispose releases it. The thread reads the sync interval, builds the job and trigger, hands
 * them to the shared scheduler and blocks. Stop unschedules the job and wakes the thread, while
 * Dispose frees the event and interrupts the thread.
 */
using System;
using System.Threading;
using Quartz;
using service.Quartz;

namespace service.Sync
{
    public class GTSyncInitializer : IDisposable
    {
        private readonly Thread _thread;

        private ManualResetEvent _waitEvent;

        /// <summary>
        /// Job, JobKey and Trigger are assigned on the worker thread, so they stay null until that
        /// thread has run past their assignments.
        /// </summary>
        public IJobDetail Job { get; private set; }

        private JobKey JobKey { get; set; }

        public ITrigger Trigger { get; private set; }

        public GTSyncInitializer()
        {
            _thread = new Thread(() =>
            {
                var hasSyncInterval = GTGlobals.Config.TryGetValue("service.sync.interval", out var interval);
                // The interval is in minutes; without the config key it is 60, which gives one
                // sync per hour.
                var syncInterval = hasSyncInterval ? int.Parse(interval) : 60;

                JobKey = new JobKey("Main", "Syncer");

                Job = JobBuilder.Create<GTSyncJob>()
                    .WithIdentity(JobKey)
                    .Build();

                Trigger = TriggerBuilder.Create()
                    .WithIdentity(new TriggerKey("Main", "Syncer"))
                    .WithSimpleSchedule(s => { s.WithIntervalInMinutes(syncInterval).RepeatForever(); })
                    .StartNow()
                    .Build();

                // The returned task is not awaited, so the thread moves on to its wait as soon as
                // the call returns.
                GTQuartzScheduler.GetInstance().StartJobAsync(Job, Trigger, true).ConfigureAwait(false);

                _waitEvent = new ManualResetEvent(false);
                try
                {
                    _waitEvent.WaitOne();
                }
                catch (ThreadInterruptedException)
                {
                    // Dispose and Stop interrupt the wait; the thread then just ends.
                }
            });

            _thread.Start();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _waitEvent.Dispose();
            }

            try
            {
                _thread.Interrupt();
            }
            catch
            {
                // do nothing
            }
        }

        public void Stop()
        {
            try
            {
                GTQuartzScheduler.GetInstance().StopJob(JobKey);
                _waitEvent.Set();
            }
            catch
            {
                // do nothing
            }

            try
            {
                _thread.Interrupt();
                // Join waits at most 10 ms, so Stop does not block until the thread ends.
                _thread.Join(10);
            }
            catch
            {
                // do nothing
            }
        }
    }
}
