/*
 * Runs the config-fetching Quartz job on demand when a notification with a particular topic
 * arrives, so updated configuration is pulled without waiting for the job's schedule. Handle
 * inspects the topic, and TriggerJobManually asks the scheduler from the injected factory to fire
 * the job if it is registered.
 */
using LanvoTec.Messages;
using MediatR;
using Microsoft.Extensions.Logging;
using Quartz;

namespace BranoLin.Client.Common.Handlers;

public class LanvoTecMessageHandler(ILogger<LanvoTecMessageHandler> logger, ISchedulerFactory factory) : INotificationHandler<LanvoTecNotification>
{
    private readonly ILogger<LanvoTecMessageHandler> _logger = logger;
    private readonly ISchedulerFactory _factory = factory;

    public async Task Handle(LanvoTecNotification notification, CancellationToken cancellationToken)
    {
        var topic = notification.Topic;
        // Topics other than the one case below fall through and are ignored without logging.
        switch (topic)
        {
            case "GarratoSeafarerOnPrem.ConfigChanged":
            {
                await TriggerJobManually(cancellationToken);
                break;
            }
        }
    }

    private async Task TriggerJobManually(CancellationToken cancellationToken)
    {
        var scheduler = await _factory.GetScheduler(cancellationToken);

        // The name must match the key the job was registered under, or only the warning below is
        // logged.
        var jobKey = new JobKey("GetConfigJob");

        var jobExists = await scheduler.CheckExists(jobKey, cancellationToken);

        if (jobExists)
        {
            // TriggerJob fires the job immediately, separate from its regular trigger.
            await scheduler.TriggerJob(jobKey, cancellationToken);

            _logger.LogInformation("Job {JobKey} triggered manually.", jobKey);
        }
        else
        {
            _logger.LogWarning("Job {JobKey} does not exist.", jobKey);
        }
    }
}
