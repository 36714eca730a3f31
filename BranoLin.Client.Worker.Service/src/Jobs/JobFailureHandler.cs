using System.Collections.Concurrent;
using Quartz;

namespace BranoLin.Client.Worker.Service.Jobs;

/// <summary>
/// Counts attempts per job in the JobDataMap and, on failure, reschedules with a growing delay
/// until MaxRetries is passed, then restores the trigger seen on the first run.
/// </summary>
public class JobFailureHandler(ILogger<JobFailureHandler> logger) : IJobListener
{
    private readonly ILogger<JobFailureHandler> _logger = logger;

    public string Name => "FailJobListener";

    /// <summary>
    /// Static and keyed by job name, so the first trigger a job ran with is kept across listener
    /// instances and is never replaced.
    /// </summary>
    private static ConcurrentDictionary<string, ITrigger> _originalTriggers = new();

    public Task JobToBeExecuted(IJobExecutionContext context, CancellationToken ct)
    {
        // Only the first run records the trigger; later runs come from retry triggers, which must
        // not replace the original.
        if (!context.JobDetail.JobDataMap.Contains(Constants.NumTriesKey))
        {
            context.JobDetail.JobDataMap.Put(Constants.NumTriesKey, 0);
            _originalTriggers.TryAdd(context.JobDetail.Key.Name, context.Trigger);
        }

        var numTries = context.JobDetail.JobDataMap.GetIntValue(Constants.NumTriesKey);
        // Incremented before execution, so the count includes the current attempt.
        context.JobDetail.JobDataMap.Put(Constants.NumTriesKey, ++numTries);

        return Task.CompletedTask;
    }

    public Task JobExecutionVetoed(IJobExecutionContext context, CancellationToken ct)
    {
        return Task.CompletedTask;
    }

    public async Task JobWasExecuted(IJobExecutionContext context,
        JobExecutionException? jobException, CancellationToken ct)
    {
        // No exception occurred so we can remove the retry times
        if (jobException == null)
        {
            // Success resets the counter, so the next failure starts again at the shortest delay.
            context.JobDetail.JobDataMap.Put(Constants.NumTriesKey, 0);
            // A retry that succeeds hands the job back to its regular trigger, unless that one is
            // still scheduled (a manual run failed).
            if (context.Trigger.Key.Group == Constants.TriggerGroup &&
                _originalTriggers.TryGetValue(context.JobDetail.Key.Name, out var regularTrigger) &&
                await context.Scheduler.GetTrigger(regularTrigger.Key, ct) == null)
            {
                await context.Scheduler.RescheduleJob(context.Trigger.Key, regularTrigger, ct);
            }
            return;
        }

        var numTries = context.JobDetail.JobDataMap.GetIntValue(Constants.NumTriesKey);

        // Definition of a new retry trigger.
        ITrigger retryTrigger;

        // There has been a failure. Therefore we need to check the number of times
        // we have already attempted to run the job.
        if (numTries > Constants.MaxRetries)
        {
            _logger.LogInformation(
                "Job with ID and type: {0}, {1} has run {2} times and has failed each time.",
                context.JobDetail.Key, context.JobDetail.JobType, Constants.MaxRetries);

            // Release the counter
            context.JobDetail.JobDataMap.Put(Constants.NumTriesKey, 0);

            var originalTrigger = _originalTriggers[context.JobDetail.Key.Name];

            // Replaces the retry trigger that just fired with the stored original, resuming the
            // regular cadence.
            await context.Scheduler.RescheduleJob(context.Trigger.Key, originalTrigger, default);
        }

        // It's less than the preconfigured amount of retries. Therefore we restart the job in x seconds
        else
        {
            // Delay grows linearly: WaitInterval 5 gives 5, 10 and 15 seconds after attempts 1, 2
            // and 3.
            retryTrigger = TriggerBuilder.Create()
                .WithIdentity(Guid.NewGuid().ToString(), Constants.TriggerGroup)
                .StartAt(DateTime.Now.AddSeconds(Constants.WaitInterval * numTries))
                .Build();

            _logger.LogInformation(
                "Job with ID and type: {0}, {1} has thrown the exception with message: {2}. Running again in {3} seconds.",
                context.JobDetail.Key, context.JobDetail.JobType, jobException.Message,
                Constants.WaitInterval * numTries);

            // Swaps out the current trigger, so during retries the job has only the retry trigger
            // and not its regular one.
            await context.Scheduler.RescheduleJob(context.Trigger.Key, retryTrigger, default);
        }
    }
}

public class Constants
{
    public const string RepeatForeverTriggerKey = "RepeatForeverTrigger";
    public const string NumTriesKey = "NumTries";
    public const string TriggerGroup = "RetryTriggers";
    public const int MaxRetries = 3;
    public const int WaitInterval = 5;
}
