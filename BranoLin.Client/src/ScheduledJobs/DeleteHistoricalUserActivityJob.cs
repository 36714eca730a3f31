/*
 * Quartz job that asks the user activity service to delete activity records older than the
 * retention cut-off, passing on the job's cancellation token. Any exception is logged and
 * swallowed, so the scheduler sees the run as completed. The service's boolean result is not
 * checked.
 */
using BranoLin.Client.Services;
using Quartz;

namespace BranoLin.Client.ScheduledJobs;

public class DeleteHistoricalUserActivityJob : IJob
{
    private readonly ILogger<DeleteHistoricalUserActivityJob> _logger;
    private readonly IUserActivityService _userActivityService;

    public DeleteHistoricalUserActivityJob(ILogger<DeleteHistoricalUserActivityJob> _logger, IUserActivityService _userActivityService)
    {
        this._logger = _logger;
        this._userActivityService = _userActivityService;
    }

    public async Task Execute(IJobExecutionContext context)
    {
        try
        {
            await _userActivityService.DeleteHistoricalUserActivity(context.CancellationToken);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "An exception occured when processing activity events");
        }
    }
}
