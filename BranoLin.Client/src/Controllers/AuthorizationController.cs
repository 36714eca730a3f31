/*
 * Turns OpenIddict server requests into sign-ins. Authorize reuses the Access cookie session, or
 * challenges to it when there is none. The token endpoint reissues the stored principal for code
 * and refresh grants, and for the password grant it checks the credentials through the Account
 * gRPC client. Authorize and the password grant both build their principal in CreatePrincipal,
 * which sets scopes, resources and destinations. A successful password sign-in is recorded through
 * the user activity service before SignIn, and failed credentials come back as invalid_grant
 * through Forbid.
 */
using System.Security.Claims;
using Access.Client.Shared;
using BranoLin.Client.Domain;
using BranoLin.Client.Services;
using BranoLin.Client.Utils;
using Grpc.Core;
using Mapster;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Mvc;
using OpenIddict.Abstractions;
using OpenIddict.Server.AspNetCore;
using static OpenIddict.Abstractions.OpenIddictConstants;

namespace BranoLin.Client.Controllers;

/// <summary>
/// The OpenID Connect endpoints that Startup passes through: authorize (signed-in users of the
/// "Access" cookie, implicit consent), token (code, refresh token and password grants), logout and
/// userinfo.
/// </summary>
public class AuthorizationController : Controller
{
    private readonly IOpenIddictScopeManager _scopeManager;
    private readonly Access.Client.Shared.Account.AccountClient _accountClient;
    private readonly IUserActivityService _userActivityService;

    public AuthorizationController(IOpenIddictScopeManager _scopeManager, Access.Client.Shared.Account.AccountClient _accountClient, IUserActivityService _userActivityService)
    {
        this._scopeManager = _scopeManager;
        this._accountClient = _accountClient;
        this._userActivityService = _userActivityService;
    }

    [HttpGet("~/connect/authorize"), HttpPost("~/connect/authorize"), IgnoreAntiforgeryToken]
    public async Task<IActionResult> Authorize()
    {
        // Null means OpenIddict did not handle this request, so there is nothing to answer; the
        // token endpoint checks the same way.
        var request = HttpContext.GetOpenIddictServerRequest() ?? throw new InvalidOperationException("The OpenID Connect request cannot be retrieved.");

        // Not signed in yet: the cookie scheme sends the browser to the login page and back here.
        var result = await HttpContext.AuthenticateAsync(CookieAuthenticationDefaults.AuthenticationScheme);
        if (!result.Succeeded)
        {
            // Parameters are taken from the form for POST and from the query otherwise, so a
            // posted authorize request comes back as a GET; e.g. form fields client_id=a and
            // scope=openid become ?client_id=a&scope=openid on RedirectUri.
            var parameters = Request.HasFormContentType ? Request.Form.ToList() : Request.Query.ToList();
            return Challenge(new AuthenticationProperties { RedirectUri = Request.PathBase + Request.Path + QueryString.Create(parameters) },
                CookieAuthenticationDefaults.AuthenticationScheme);
        }

        // Claims come from the cookie principal and scopes as requested; signing in with the
        // OpenIddict scheme makes the server write the authorize response.
        return SignIn(await CreatePrincipal(result.Principal!.Claims, request.GetScopes()), OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
    }

    [HttpPost("~/connect/token"), IgnoreAntiforgeryToken, Produces("application/json")]
    public async Task<IActionResult> Exchange()
    {
        var request = HttpContext.GetOpenIddictServerRequest() ?? throw new InvalidOperationException("The OpenID Connect request cannot be retrieved.");

        if (request.IsAuthorizationCodeGrantType() || request.IsRefreshTokenGrantType())
        {
            // The principal that the code or refresh token was issued for.
            var result = await HttpContext.AuthenticateAsync(OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
            // The name and role claim types are set so the new identity maps Name and Role to the
            // OpenIddict claim types.
            var identity = new ClaimsIdentity(result.Principal!.Claims, OpenIddictServerAspNetCoreDefaults.AuthenticationScheme, Claims.Name, Claims.Role);
            // Destinations are set again so the reissued tokens carry every claim in both the
            // access and the identity token.
            identity.SetDestinations(GetDestinations);
            return SignIn(new ClaimsPrincipal(identity), OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
        }

        if (request.IsPasswordGrantType())
        {
            AccountDto? account;
            try
            {
                // An RpcException ends as invalid_grant with the status detail; a reply without
                // SuccessfulAuthenticationReply leaves account null and gets the generic message
                // below.
                var reply = await _accountClient.AuthenticateAsync(new AuthenticationRequest { Username = request.Username, Password = request.Password });
                account = reply.SuccessfulAuthenticationReply?.AccountDto;
            }
            catch (RpcException rpcException)
            {
                return Forbid(InvalidGrant(rpcException.Status.Detail), OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
            }

            if (account == null)
                return Forbid(InvalidGrant("Invalid email or password"), OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);

            // Mapster maps the DTO to AccountDomain, whose claims ClaimHelper builds; scopes,
            // resources and destinations are then added as in Authorize.
            var principal = await CreatePrincipal(ClaimHelper.GetClaimsFromUser(account.Adapt<AccountDomain>()), request.GetScopes());
            // The bool result is not checked, so a failed store does not stop the token from being
            // issued.
            await _userActivityService.StoreUserActivity(UserActivityAccessDetailsHelper.Success, principal, isOAuth: true, request.ClientId);
            return SignIn(principal, OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
        }

        // Any other grant type, e.g. client_credentials, ends here as an exception instead of an
        // OAuth error.
        throw new InvalidOperationException("The specified grant type is not supported.");
    }

    /// <summary>Logout requests are not validated (Startup); any post_logout_redirect_uri is followed.</summary>
    [HttpGet("~/connect/logout"), HttpPost("~/connect/logout"), IgnoreAntiforgeryToken]
    public async Task<IActionResult> Logout()
    {
        // Both cookies are cleared: the Access session and the RoleInitialSetup cookie that holds
        // the account between the sign-on pages.
        await HttpContext.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
        await HttpContext.SignOutAsync("RoleInitialSetup");
        // Without a post_logout_redirect_uri the browser goes to the application root.
        return Redirect(HttpContext.GetOpenIddictServerRequest()?.PostLogoutRedirectUri ?? Url.Content("~/"));
    }

    /// <summary>
    /// Only requests whose access token the OpenIddict server scheme validates reach Userinfo; a
    /// claim the token lacks is returned as null.
    /// </summary>
    [Authorize(AuthenticationSchemes = OpenIddictServerAspNetCoreDefaults.AuthenticationScheme)]
    [HttpGet("~/connect/userinfo"), HttpPost("~/connect/userinfo"), IgnoreAntiforgeryToken, Produces("application/json")]
    public IActionResult Userinfo()
    {
        return Ok(new Dictionary<string, string?>
        {
            [Claims.Subject] = User.GetClaim(Claims.Subject),
            [Claims.Email] = User.GetClaim(Claims.Email),
            [Claims.Name] = User.GetClaim(Claims.Name),
        });
    }

    /// <summary>The claims with the requested scopes and the resources (clients) that may introspect them.</summary>
    private async Task<ClaimsPrincipal> CreatePrincipal(IEnumerable<Claim> claims, System.Collections.Immutable.ImmutableArray<string> scopes)
    {
        var identity = new ClaimsIdentity(claims, OpenIddictServerAspNetCoreDefaults.AuthenticationScheme, Claims.Name, Claims.Role);
        identity.SetScopes(scopes);
        var resources = new List<string>();
        // Each resource the scope manager lists for the granted scopes is collected before
        // SetResources, which takes the full list at once.
        await foreach (var resource in _scopeManager.ListResourcesAsync(scopes))
            resources.Add(resource);
        identity.SetResources(resources);
        identity.SetDestinations(GetDestinations);
        return new ClaimsPrincipal(identity);
    }

    /// <summary>
    /// The claim is ignored: every claim goes to both tokens.
    /// </summary>
    private static IEnumerable<string> GetDestinations(Claim claim) => [Destinations.AccessToken, Destinations.IdentityToken];

    /// <summary>
    /// OpenIddict reads these properties on Forbid to write the error response with error
    /// invalid_grant and the given description.
    /// </summary>
    private static AuthenticationProperties InvalidGrant(string description) => new(new Dictionary<string, string?>
    {
        [OpenIddictServerAspNetCoreConstants.Properties.Error] = Errors.InvalidGrant,
        [OpenIddictServerAspNetCoreConstants.Properties.ErrorDescription] = description
    });
}
