/*
 * Quartz job that forwards stored user activities only when the ship-wide audit setting is on. It
 * first fetches the ship's user activity configuration. If UserActivityAuditEnabled is false, the
 * run ends without sending. Otherwise the service's SendUserActivity does the batching and upload.
 * Exceptions from either call are logged and swallowed.
 */
using BranoLin.Client.Services;
using Google.Protobuf.WellKnownTypes;
using Quartz;
using UserActivityClient = ConnectionSuite.Client.UserActivity.UserActivity.UserActivityClient;

namespace BranoLin.Client.ScheduledJobs;

public class SendUserActivityJob : IJob
{
    private readonly ILogger<SendUserActivityJob> _logger;
    private readonly UserActivityClient _userActivityClient;
    private readonly IUserActivityService _userActivityService;

    public SendUserActivityJob(ILogger<SendUserActivityJob> _logger, UserActivityClient _userActivityClient, IUserActivityService _userActivityService)
    {
        this._logger = _logger;
        this._userActivityClient = _userActivityClient;
        this._userActivityService = _userActivityService;
    }

    public async Task Execute(IJobExecutionContext context)
    {
        try
        {
            var shipParametersResponse = await _userActivityClient.GetUserActivityConfigurationAsync(new Empty(), cancellationToken: context.CancellationToken);
            if (!shipParametersResponse.UserActivityAuditEnabled)
            {
                _logger.LogInformation("User activity audit is disabled for current ship. Activity event sending has been skipped");
                return;
            }

            // The boolean result is not inspected; SendUserActivity catches and logs its own
            // failures.
            await _userActivityService.SendUserActivity(context.CancellationToken);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "An exception occured when processing activity events");
        }
    }
}
