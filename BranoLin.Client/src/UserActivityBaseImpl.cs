/*
 * A gRPC service that turns a StoreUserActivityRequest into user and detail DTOs, passes them to
 * IUserActivityService and replies with whether they were stored.
 */
using Access.Client.Shared.Dtos;
using BranoLin.Client.Services;
using ConnectionSuite.Client.UserActivity;
using Grpc.Core;

namespace BranoLin.Client;

/// <summary>
/// Takes the activities that other services (the ship API) report for a user and stores them
/// with no application.
/// </summary>
public class UserActivityBaseImpl(IUserActivityService userActivityService) : UserActivity.UserActivityBase
{
    public override async Task<StoreUserActivityReply> StoreUserActivity(StoreUserActivityRequest request, ServerCallContext context)
    {
        // An optional field whose Has flag is false becomes null rather than the proto default 0
        // or empty string.
        var user = new UserActivityUserDto
        {
            Id = request.User.HasId ? request.User.Id : null,
            Email = request.User.Email,
            OriginId = request.User.HasOriginId ? request.User.OriginId : null,
            OriginEmail = request.User.HasOriginEmail ? request.User.OriginEmail : null,
        };
        var details = new UserActivityDetailsDto
        {
            ShipApi = new UserActivityShipApiDetails { Arguments = request.Arguments, Description = request.Description }
        };
        // The call's cancellation token is passed on, so a cancelled RPC also cancels the store.
        return new StoreUserActivityReply { Stored = await userActivityService.StoreUserActivity(details, user, request.IsOauth, context.CancellationToken) };
    }
}
