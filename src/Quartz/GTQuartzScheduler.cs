/*
 * Wraps a single Quartz scheduler in a singleton that is created and started when the class is
 * first used. Callers schedule jobs and can fire them at once. They can also delete or pause jobs,
 * fire every job, or fire one job in a group whose name contains "SatShare". All scheduler calls
 * go through the one _scheduler field, which StartSchedulerAsync sets.
 */
using System.Collections.Specialized;
using Quartz;
using Quartz.Impl;
using Quartz.Impl.Matchers;

namespace service.Quartz;

public class GTQuartzScheduler
{
    public const string SatShare = "SatShare";

    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

    /// <summary>
    /// The static field builds the instance, and with it the scheduler, on first use of the class.
    /// </summary>
    private static readonly GTQuartzScheduler Instance = new();

    /// <summary>
    /// This is filled by StartSchedulerAsync during construction.
    /// </summary>
    private IScheduler _scheduler = null!;

    private GTQuartzScheduler()
    {
        // Waited for, so the scheduler is there for the first call made right after construction.
        StartSchedulerAsync().GetAwaiter().GetResult();
    }

    public static GTQuartzScheduler GetInstance() => Instance;

    public async Task StartJobAsync(IJobDetail job, ITrigger trigger, bool triggerJob)
    {
        try
        {
            // Any failure here, including a duplicate job key, is logged; the caller goes on.
            await _scheduler.ScheduleJob(job, trigger).ConfigureAwait(true);
            if (triggerJob)
            {
                await TriggerJobAsync(job.Key.Name, job.Key.Group).ConfigureAwait(true);
            }
        }
        catch (Exception e)
        {
            Logger.Error("Could not schedule job {0}. \nError: {1}", job.Key, e);
        }
    }

    public void StopJob(JobKey jobKey)
    {
        // Waited for, so the job cannot fire again once this method returns.
        _scheduler.DeleteJob(jobKey).GetAwaiter().GetResult();
    }

    internal Task PauseJobAsync(string jobName, string jobGroup)
    {
       return _scheduler.PauseJob(new JobKey(jobName, jobGroup));
    }

    internal async Task TriggerJobGroupAsync()
    {
        // Every job in every group is fired once, one after another.
        var jobKeys = await _scheduler.GetJobKeys(GroupMatcher<JobKey>.AnyGroup()).ConfigureAwait(true);
        foreach (var jobKey in jobKeys)
        {
            await _scheduler.TriggerJob(jobKey).ConfigureAwait(true);
        }
    }

    internal async Task TriggerSatJobAsync(string satName)
    {
        try
        {
            // GroupContains matches any group whose name contains "SatShare". The job name is then
            // compared without regard to case.
            var jobKeys = await _scheduler.GetJobKeys(GroupMatcher<JobKey>.GroupContains(SatShare)).ConfigureAwait(true);
            // When no job matches, First throws, the catch below ignores it, and nothing is fired.
            var jobKey = jobKeys.First((x) => string.Equals(x.Name, satName, StringComparison.OrdinalIgnoreCase));
            await _scheduler.TriggerJob(jobKey).ConfigureAwait(true);
        }
        catch
        {
            // ignore
        }
    }

    private async Task StartSchedulerAsync()
    {
        try
        {
            // Job data is stored with Quartz's binary serializer.
            var properties = new NameValueCollection
            {
                { "quartz.serializer.type", "binary" }
            };

            var schedulerFactory = new StdSchedulerFactory(properties);
            _scheduler = await schedulerFactory.GetScheduler().ConfigureAwait(true);

            await _scheduler.Start().ConfigureAwait(true);
        }
        catch (SchedulerException schedEx)
        {
            // Only scheduler errors are caught here. They go to standard error, because this runs
            // inside the singleton's construction.
            await Console.Error.WriteLineAsync(schedEx.ToString()).ConfigureAwait(true);
        }
    }

    private async Task TriggerJobAsync(string jobName, string jobGroup, Action callback = default)
    {
        await _scheduler.TriggerJob(new JobKey(jobName, jobGroup)).ConfigureAwait(true);

        // The optional callback runs after the trigger request completes. StartJobAsync passes
        // none.
        callback?.Invoke();
    }
}
