/*
 * Checks an email and password against the account service and decides where the user goes next.
 * On success the account is stored in the HTTP context with a derived RequiresHire flag. The user
 * is then sent to change password, request sign-on or role choice, in that order of priority. On a
 * gRPC failure a failed-login activity is recorded for the entered email, and the status code
 * picks between a direct-login-disabled modal, the service's message or a generic error. The
 * ForgotPassword button skips all of this.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using BranoLin.Client.Domain;
using BranoLin.Client.Pages.Shared.DisplayTemplates;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Logging;
using Grpc.Core;
using System.Security.Principal;
using Access.Client.Shared;
using Mapster;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using BranoLin.Client.Services;
using BranoLin.Client.Extensions;
using BranoLin.Client.Utils;

namespace BranoLin.Client.Pages.Account.Login;

[AllowAnonymous]
public class IndexModel : PageModel
{
    private readonly Access.Client.Shared.Account.AccountClient _accountClient;
    private readonly IUserActivityService _userActivityService;

    public IndexModel(Access.Client.Shared.Account.AccountClient _accountClient, IUserActivityService _userActivityService, ILogger<IndexModel> _logger)
    {
        this._accountClient = _accountClient;
        this._userActivityService = _userActivityService;
    }

    [BindProperty]
    public InputModel Input { get; set; }

    public IActionResult OnGet(string returnUrl = null)
    {
        if (returnUrl == null)
            returnUrl = Url.Content("~/");

        Input = new InputModel();
        Input.ReturnUrl ??= returnUrl;

        return Page();
    }

    public async Task<IActionResult> OnPost()
    {
        if (Input?.Button == "ForgotPassword")
            return RedirectToPage("/Account/ForgotPassword/Index", new { returnUrl = Input?.ReturnUrl });

        // The first check catches attribute errors such as a malformed email. EmailAddress lets
        // null through, so the explicit blank checks below are still needed.
        if (!ModelState.IsValid)
            return Page();

        AddModelErrorIfNullOrWhitespace(Input.Username, nameof(Input.Username), "Username is required");
        AddModelErrorIfNullOrWhitespace(Input.Password, nameof(Input.Password), "Password is required");

        if (!ModelState.IsValid)
            return Page();

        try
        {
            var authReply = await _accountClient.AuthenticateAsync(new AuthenticationRequest
            {
                Username = Input.Username,
                Password = Input.Password
            });

            // A reply without the successful case is treated as bad credentials, and no activity
            // is recorded for it.
            if (authReply.SuccessfulAuthenticationReply == null)
            {
                ModelState.AddModelError("Input.Username", "Invalid email or password");
                return Page();
            }

            var account = authReply.SuccessfulAuthenticationReply.AccountDto;
            
            var storedUserInfo = account.Adapt<AccountDomain>();
            // Example: HasHire false and IsStationary false give true and lead to the request
            // sign-on page; either flag true gives false.
            storedUserInfo.RequiresHire = !account.HasHire && !account.IsStationary;
            // The account is stored before any redirect because the change-password and role pages
            // read it back through GetUserInfo.
            await HttpContext.StoreUserInfo(storedUserInfo);

            // A password equal to the username, ignoring case, forces a change even when the
            // service does not ask for one.
            if (account.ForceChangePassword || Input.Username.Equals(Input.Password, StringComparison.CurrentCultureIgnoreCase))
            {
                return RedirectToPage("/Account/ChangePassword/Index", new { returnUrl = Input.ReturnUrl });
            }

            if (storedUserInfo.RequiresHire)
                return RedirectToPage("/Account/RequestSignOn/Index", new { returnUrl = Input.ReturnUrl });

            return RedirectToPage("/Account/ChooseRole/Index", new { returnUrl = Input.ReturnUrl });
        }
        catch (RpcException rpcException)
        {
            // No account is known at this point, so the activity principal carries only the
            // entered email.
            var initialClaims = PrepareInitialClaims();
            var clientId = PageModelHelper.GetClientIdFromReturnUrl(Input.ReturnUrl);
            await _userActivityService.StoreUserActivity(UserActivityAccessDetailsHelper.Failed(rpcException.Status.Detail), initialClaims, isOAuth: true, clientId, default);
            // PermissionDenied shows the direct-login-disabled modal instead of a field error.
            if (rpcException.StatusCode == Grpc.Core.StatusCode.PermissionDenied)
            {
                ShowUserDirectLoginForbidden();
                return Page();
            }

            // show invalid credentials to user
            if (rpcException.StatusCode == Grpc.Core.StatusCode.Unauthenticated)
            {
                ModelState.AddModelError("Input.Username", rpcException.Status.Detail);
                return Page();
            }

            ModelState.AddModelError("Input.Username", "Something went wrong");
            return Page();
        }
    }

    private void ShowUserDirectLoginForbidden()
    {
        Input.InfoModal = new InfoModal
        {
            Title = "Direct Login Disabled",
            Message = "Your organisation has disabled direct login to this account. Please log in with your personal account and select the account you want to access from the list of  available role accounts.",
            Show = true,
            OkButton = "Okay",
        };
    }

    private ClaimsPrincipal PrepareInitialClaims()
    {
        var claims = new List<Claim> {
            new Claim("email", Input.Username)
        };

        var identity = new ClaimsIdentity("Cookies");
        identity.AddClaim(claims.FirstOrDefault());

        var claimsPrincipal = new ClaimsPrincipal(identity);
        return claimsPrincipal;
    }

    private void AddModelErrorIfNullOrWhitespace(string fieldValue, string fieldName, string errorMessage)
    {
        if (string.IsNullOrWhiteSpace(fieldValue))
            ModelState.AddModelError(fieldName, errorMessage);
    }
}

[ValidateAntiForgeryToken]
public class InputModel
{
    [EmailAddress]
    public string Username { get; set; }
    public string Password { get; set; }
    public string ReturnUrl { get; set; }
    public InfoModal InfoModal { get; set; }
    public string Button { get; set; }
}
