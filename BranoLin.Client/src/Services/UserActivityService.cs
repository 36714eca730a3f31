/*
 * Records user activity events in the database, uploads them in batches to an HTTP transfer-task
 * endpoint and purges old ones. Activities are stored either from a claims principal, which must
 * resolve to a registered application by client id, or from a plain user DTO with no application.
 * SendUserActivity posts activities within the retention window whose application has auditing
 * enabled or that have no application, then removes the sent rows. DeleteHistoricalUserActivity
 * removes rows older than that window. Both compute the cut-off from the same RetentionCutoffDays
 * option.
 */
using System.Text;
using System.Text.Json;
using Access.Client.Shared.Dtos;
using BranoLin.Client.Configuration;
using BranoLin.Client.Data;
using BranoLin.Client.Domain;
using OpenIddict.Core;
using BranoLin.Client.Extensions;
using Mapster;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using OpenIddict.Abstractions;

namespace BranoLin.Client.Services;

public class UserActivityService : IUserActivityService
{
    private readonly IOpenIddictApplicationManager _applicationManager;
    private readonly ApplicationDbContext _applicationDbContext;
    private readonly HttpClient _httpClient;
    private readonly IOptions<UserActivityOptions> _userActivityOptions;
    private readonly ILogger<IUserActivityService> _logger;

    public UserActivityService(IOpenIddictApplicationManager _applicationManager, ApplicationDbContext _applicationDbContext, HttpClient _httpClient, IOptions<UserActivityOptions> _userActivityOptions, ILogger<IUserActivityService> _logger)
    {
        this._applicationManager = _applicationManager;
        this._applicationDbContext = _applicationDbContext;
        this._httpClient = _httpClient;
        this._userActivityOptions = _userActivityOptions;
        this._logger = _logger;
    }

    public async Task<bool> DeleteHistoricalUserActivity(CancellationToken cancellationToken)
    {
        try
        {
            // Example: RetentionCutoffDays of 30 or -30 both give a cut-off of now minus 30 days,
            // because of Math.Abs.
            var retentionCutOffDate = DateTime.UtcNow.AddDays(-Math.Abs(_userActivityOptions.Value.RetentionCutoffDays));
            // ExecuteDeleteAsync issues one set-based delete in the database without loading rows
            // into the change tracker.
            var rowsRemovedCount = await _applicationDbContext.UserActivities
                .Where(activity => activity.Timestamp < retentionCutOffDate)
                .ExecuteDeleteAsync();

            if (rowsRemovedCount > 0)
            {
                _logger.LogInformation("Historical user activities older than {RetentionCutOffDate} were removed: {RowsRemovedCount}", retentionCutOffDate, rowsRemovedCount);
            }

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Exception occurred while removing historical user activities");
            // Failures are reported through the false result rather than thrown.
            return false;
        }
    }
    
    public async Task<bool> SendUserActivity(CancellationToken cancellationToken = default)
    {
        var activitiesSentCount = 0;
            
        try
        {
            // Activities older than the cut-off are not sent; they stay until
            // DeleteHistoricalUserActivity removes them.
            var retentionCutOffDate = DateTime.UtcNow.AddDays(-Math.Abs(_userActivityOptions.Value.RetentionCutoffDays));
            var linkTransferTaskBatchSize = _userActivityOptions.Value.LinkTransferTaskBatchSize;

            // Rows whose application has auditing disabled are never selected, so they stay stored
            // until they pass the cut-off and are purged.
            var activities = _applicationDbContext
                .Set<UserActivity>()
                .Include(x => x.Application)
                .Where(x => (x.Application.UserActivityAuditEnabled || x.Application == null) && x.Timestamp >= retentionCutOffDate).ToList();

            if (activities.Count == 0)
            {
                return true;
            }

            // Batches are posted one after another; a failed post leaves the loop, so that batch
            // and later ones stay in the table for the next run.
            foreach (var activitiesBatch in activities.SplitIntoBatches(linkTransferTaskBatchSize))
            {
                var userActivities = activitiesBatch.Select(x => new LinkTransferUserActivityDto
                {
                    Timestamp = x.Timestamp,
                    ClientId = x.Application?.ClientId,
                    ApplicationDisplayName = x.Application?.DisplayName,
                    User = x.User.Adapt<UserActivityUserDto>(),
                    IsOAuth = x.IsOAuth,
                    Details = JsonSerializer.Deserialize<UserActivityDetailsDto>(x.Details)
                });

                // Details is stored as JSON text and deserialized above, so it is sent as a nested
                // object inside the JSON array rather than as a string.
                var serializedUserActivities = JsonSerializer.Serialize(userActivities);
                var response = await _httpClient.PostAsync("/api/transfertask", new StringContent(serializedUserActivities, Encoding.UTF8));
                // A non-success status throws here, so the batch is neither counted nor marked for
                // removal.
                response.EnsureSuccessStatusCode();

                activitiesSentCount += activitiesBatch.Count;

                // Removal is only tracked here; nothing is deleted until SaveChangesAsync runs in
                // the finally block.
                _applicationDbContext.RemoveRange(activitiesBatch);
            }
            
            return true;
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Exception occurred while sending the message to LinkTransfer");
            return false;
        }
        finally
        {
            // Saving in finally commits removals for each batch already posted even when a later
            // batch fails, so those activities are not sent twice; with nothing sent, no save
            // happens.
            if (activitiesSentCount > 0)
            {
                _logger.LogInformation("User activities: {ActivitiesSentCount} successfully sent to LinkTransfer", activitiesSentCount);
                await _applicationDbContext.SaveChangesAsync();
            }
        }
    }

    /// <summary>
    /// Returns false without storing when the principal lacks an email claim, when no client id is
    /// given or found in the claims, or when no AccessApplication matches that client id. Subject
    /// and originsub claims that are absent or not numeric become null ids.
    /// </summary>
    public async Task<bool> StoreUserActivity(UserActivityDetailsDto details, System.Security.Claims.ClaimsPrincipal user, bool isOAuth, string? clientId = null, CancellationToken cancellationToken = default)
    {
        var timestamp = DateTime.UtcNow;
        
        var parsedUserId = long.TryParse(user.GetClaim(OpenIddictConstants.Claims.Subject), out var userId) ? userId : (long?)null;
        var parsedOriginUserId = long.TryParse(user.GetClaim("originsub"), out var originUserId) ? originUserId : (long?)null;
        
        var userEmail = user.GetClaim(OpenIddictConstants.Claims.Email);
        var originUserEmail = user.GetClaim("originemail");
        // An explicit clientId argument takes precedence over the principal's client id claim.
        clientId ??= user.GetClaim(OpenIddictConstants.Claims.ClientId);

        if (string.IsNullOrEmpty(userEmail))
        {
            _logger.LogError("Error occurred while storing user activity: missing user email");
            return false;
        }
        
        if (string.IsNullOrEmpty(clientId))
        {
            _logger.LogError("Error occurred while storing user activity: missing client id");
            return false;
        }
        
        if (await _applicationManager.FindByClientIdAsync(clientId, cancellationToken) is not AccessApplication application)
        {
            _logger.LogError("Error occurred while storing user activity: missing application for given client id: {ClientId}", clientId);
            return false;
        }

        var activity = new UserActivity
        {
            Details = JsonSerializer.Serialize(details),
            Timestamp = timestamp,
            User = new UserActivityUser
            {
                Id = parsedUserId,
                Email = userEmail,
                OriginId = parsedOriginUserId,
                OriginEmail = originUserEmail,
                IsPersonalLoginToStationaryAccount = IsPersonalLoginToStationaryAccount(parsedUserId, parsedOriginUserId),
            },
            IsOAuth = isOAuth,
            Application = application
        };

        await _applicationDbContext.AddAsync(activity);
        await _applicationDbContext.SaveChangesAsync();

        return true;
    }
    
    /// <summary>
    /// Stores an activity with no application and no validation; SendUserActivity includes such
    /// rows regardless of audit settings. Returns true unless saving throws.
    /// </summary>
    public async Task<bool> StoreUserActivity(UserActivityDetailsDto details, UserActivityUserDto user, bool isOAuth, CancellationToken cancellationToken = default)
    {
        var timestamp = DateTime.UtcNow;
        
        var activity = new UserActivity
        {
            Details = JsonSerializer.Serialize(details),
            Timestamp = timestamp,
            User = new UserActivityUser
            {
                Id = user.Id,
                Email = user.Email,
                OriginId = user.OriginId,
                OriginEmail = user.OriginEmail,
                IsPersonalLoginToStationaryAccount = IsPersonalLoginToStationaryAccount(user.Id, user.OriginId),
            },
            IsOAuth = isOAuth,
            Application = null
        };

        await _applicationDbContext.AddAsync(activity);
        await _applicationDbContext.SaveChangesAsync();
        
        return true;
    }

    /// <summary>
    /// True when an origin user id exists, is not 0 and differs from the user id. Examples: user 5
    /// with origin 7 gives true; origin 5, 0 or null gives false; user null with origin 7 gives
    /// true.
    /// </summary>
    private static bool IsPersonalLoginToStationaryAccount(long? userId, long? originUserId)
    {
        return originUserId is not (null or 0) && originUserId != userId;
    }
}
