/*
 * Records user activity, sends it on and prunes old records, each call reporting success as a
 * bool; a record is stored either from a signed-in principal with an optional client id or from a
 * user DTO.
 */
using System.Security.Claims;
using Access.Client.Shared.Dtos;

namespace BranoLin.Client.Services;

public interface IUserActivityService
{
    Task<bool> DeleteHistoricalUserActivity(CancellationToken cancellationToken);
    Task<bool> SendUserActivity(CancellationToken cancellationToken = default);
    Task<bool> StoreUserActivity(UserActivityDetailsDto details, ClaimsPrincipal user, bool isOAuth, string? clientId = null, CancellationToken cancellationToken = default);
    Task<bool> StoreUserActivity(UserActivityDetailsDto details, UserActivityUserDto user, bool isOAuth, CancellationToken cancellationToken = default);
}
