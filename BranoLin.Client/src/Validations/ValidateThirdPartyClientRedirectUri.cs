/*
 * OpenIddict handler that runs while an authorization request is validated. Applications not
 * flagged as user-created pass through untouched. For user-created ones, an omitted redirect_uri
 * is filled in only when exactly one URI is registered, and a supplied one must match a registered
 * URI. Otherwise the request is rejected with invalid_request.
 */
using System;
using System.Threading.Tasks;
using BranoLin.Client.Data;
using Microsoft.Extensions.Logging;
using OpenIddict.Abstractions;
using OpenIddict.Core;
using OpenIddict.Server;

using static OpenIddict.Abstractions.OpenIddictConstants;

namespace BranoLin.Client.Validations;

/// <summary>
///     Ensure that the specified 'redirect_uri' is valid to use third party clients with.
/// </summary>
/// <remarks>
///     User registered clients can't be used with an arbitrary redirect_uri.
/// </remarks>
public sealed class
	ValidateThirdPartyClientRedirectUri : IOpenIddictServerHandler<OpenIddictServerEvents.
		ValidateAuthorizationRequestContext>
{
	private readonly OpenIddictApplicationManager<AccessApplication> _applicationManager;

	public ValidateThirdPartyClientRedirectUri(OpenIddictApplicationManager<AccessApplication> applicationManager)
		=> _applicationManager = applicationManager ?? throw new ArgumentNullException(nameof(applicationManager));

	public async ValueTask HandleAsync(OpenIddictServerEvents.ValidateAuthorizationRequestContext context)
	{
		if(context is null)
		{
			throw new ArgumentNullException(nameof(context));
		}
		
		// An unknown client id throws here instead of rejecting, so the client is expected to
		// exist by the time this handler runs.
		var application = await _applicationManager.FindByClientIdAsync(context.ClientId!) ??
		                  throw new InvalidOperationException(OpenIddictResources.GetResourceString(OpenIddictResources.ID0032)!);
		
		if(!application.UserCreated)
		{
			return;
		}
		
		if (string.IsNullOrEmpty(context.RedirectUri))
		{
			var redirectUris = await _applicationManager.GetRedirectUrisAsync(application);

			// Zero or several registered URIs leave no single choice; for example, two registered
			// URIs and no redirect_uri is rejected.
			if (redirectUris.Length != 1)
			{
				context.Logger.LogInformation(6033, OpenIddictResources.GetResourceString(OpenIddictResources.ID6033)!, "redirect_uri");

				context.Reject(
					error: Errors.InvalidRequest,
					description: OpenIddictResources.FormatID2029("redirect_uri"),
					uri: null);

				return;
			}

			// Writing the chosen URI back to the context makes the rest of the request use it as
			// if the client had sent it.
			context.SetRedirectUri(redirectUris[0]);
		}
		else if (!await _applicationManager.ValidateRedirectUriAsync(application, context.RedirectUri))
		{
			context.Logger.LogInformation(6046, OpenIddictResources.GetResourceString(OpenIddictResources.ID6046)!, context.RedirectUri);

			context.Reject(
				error: Errors.InvalidRequest,
				description: OpenIddictResources.FormatID2043("redirect_uri"),
				uri: null);
		}

	}
}
