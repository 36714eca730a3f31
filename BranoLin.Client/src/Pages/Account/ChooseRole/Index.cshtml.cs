/*
 * Lets an account that has passed the login step pick which role account to act as, then signs in
 * with a cookie for it. BuildModels loads the stored account and its roles from the account
 * service, drops the personal account and puts the role saved in a cookie first. A post reloads
 * the roles, checks that the posted AccountId is among them, remembers it in the cookie, records a
 * success activity and signs in persistently. When the list is empty, the GET handler posts the
 * personal account's own Id through the same path.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Access.Client.Shared;
using Access.Client.Shared.Account;
using BranoLin.Client.Services;
using BranoLin.Client.Utils;
using Grpc.Core;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Logging;
using BranoLin.Client.Extensions;
using BranoLin.Client.Domain;
using static BranoLin.Client.Utils.UserActivityAccessDetailsHelper;
using System;

namespace BranoLin.Client.Pages.Account.ChooseRole;

[AllowAnonymous]
public class IndexModel : PageModel
{
    private readonly AccountClient _accountClient;
    private readonly IUserActivityService _userActivityService;
    /// <summary>
    /// This cookie holds the Id of the last role picked. BuildModels reads it to sort that role to
    /// the top, and OnPost writes it after a valid choice.
    /// </summary>
    public const string LastChosenRoleCookieName = "LastChosenRoleId";

    [BindProperty]
    public InputModel Input { get; set; }

    public AccountDomain Account { get; set; }
    public AccountRoleDto[] Roles { get; set; } = [];

    public IndexModel(AccountClient accountClient, IUserActivityService userActivityService)
    {
        _accountClient = accountClient;
        _userActivityService = userActivityService;
    }

    public async Task<IActionResult> OnGet(string returnUrl)
    {
        await BuildModels(returnUrl);

        if (Account == null)
            return RedirectToPage("/Account/Login/Index", new { returnUrl });

        // Only one role available for user, perform login back end
        if (Roles.Length == 0)
        {
            var onPostResult = await PerformLoginToSingleAccountRole();
            return onPostResult;
        }

        return Page();
    }

    public async Task<IActionResult> OnPost()
    {
        await BuildModels(Input.ReturnUrl);

        if (Account == null)
            return RedirectToPage("/Account/Login/Index", new { returnUrl = Input.ReturnUrl });

        if (ModelState.IsValid)
        {
            // A Logout choice signs out of the RoleInitialSetup scheme before any role lookup, so
            // no role is needed for it.
            if (Input.Button == "Logout")
            {
                await HttpContext.SignOutAsync("RoleInitialSetup");
                return RedirectToPage("/Account/Login/Index", new { returnUrl = Input.ReturnUrl });
            }

            var accountUserInfo = await HttpContext.GetUserInfo();
            if (accountUserInfo == null)
            {
                return RedirectToPage("/Account/Login/Index", new { returnUrl = Input.ReturnUrl });
            }
            Account = accountUserInfo;

            GetAccountRolesReply replyGetAccountRoles = await _accountClient.GetAccountRolesAsync(new GetAccountRolesRequest
            {
                AccountId = Account.Id
            });

            // Matching against the raw reply rather than Roles lets the single-role path choose
            // the personal account, which Roles filters out. An Id not in the reply falls through
            // and re-renders the page.
            var accountRole = replyGetAccountRoles.AccountRoles.FirstOrDefault(x => x.AccountId == Input.AccountId);

            if (accountRole != null)
            {
                SaveLastChosenRoleId(accountRole.AccountId);

                var roleToSwitchTo = new AccountDomain
                {
                    Id = accountRole.AccountId,
                    Email = accountRole.Email,
                    Name = accountRole.Name
                };

                // Claims come from the chosen role together with the logged-in account. The
                // activity record gets the client Id taken from the return URL.
                var claims = roleToSwitchTo.GetClaimsFromUser(Account);

                var identity = new ClaimsIdentity(claims, "Cookies");
                var principal = new ClaimsPrincipal(identity);

                var clientId = PageModelHelper.GetClientIdFromReturnUrl(Input.ReturnUrl);
                await _userActivityService.StoreUserActivity(Success, principal, isOAuth: true, clientId, default);

                var authProperties = new AuthenticationProperties()
                {
                    IsPersistent = true,
                };

                // Signs in under the default scheme with a persistent cookie, so the session
                // outlives the browser session.
                await HttpContext.SignInAsync(principal, authProperties);

                // Without a return URL the sign-in lands on the site root.
                return LocalRedirect(Input.ReturnUrl ?? "~/");
            }
        }

        return Page();
    }

    public async Task BuildModels(string returnUrl)
    {
        if (Input == null)
        {
            var inputModel = new InputModel
            {
                ReturnUrl = returnUrl
            };
            Input = inputModel;
        }

        var accountUserInfo = await HttpContext.GetUserInfo();
        if (accountUserInfo == null)
            return;
        
        Account = accountUserInfo;

        GetAccountRolesReply replyGetAccountRoles = await _accountClient.GetAccountRolesAsync(new GetAccountRolesRequest
        {
            AccountId = Account.Id,
        });

        var lastChosenRoleId = GetLastChosenRoleId();

        var roleDetails = new List<AccountRoleDto>();
        // Example: the cookie holds 42, and the roles are 17 named Beta, 42 named Zed and 9 named
        // Alpha. Role 42 comes first because true sorts above false under descending order, then 9
        // and 17 follow by name. Email only breaks ties between equal names.
        roleDetails.AddRange(replyGetAccountRoles.AccountRoles
            .Where(x => x.AccountId != Account.Id) // filter out personal account
            .OrderByDescending(x => x.AccountId == lastChosenRoleId)
            .ThenBy(x => x.Name)
            .ThenBy(x => x.Email));

        Roles = roleDetails.ToArray();
    }

    private long? GetLastChosenRoleId()
    {
        // Returns null when the cookie is missing or is not a valid long, so no role is sorted to
        // the top.
        if(Request.Cookies.TryGetValue(LastChosenRoleCookieName, out var cookieValue))
        {
            if(long.TryParse(cookieValue, out var roleId))
            {
                return roleId;
            }
        }

        return default;
    }

    private void SaveLastChosenRoleId(long roleId)
    {
        // The cookie is kept for a year from now, is readable only by the server, and is sent on
        // top-level cross-site navigations under Lax.
        var cookieOptions = new CookieOptions
        {
            Expires = new DateTimeOffset(DateTime.Now.AddYears(1)),
            HttpOnly = true,
            Secure = false,
            SameSite = SameSiteMode.Lax
        };

        Response.Cookies.Append(LastChosenRoleCookieName, roleId.ToString(), cookieOptions);
    }

    private async Task<IActionResult> PerformLoginToSingleAccountRole()
    {
        // The posted Id is the personal account's own. OnPost signs in with it only if the roles
        // reply lists it; otherwise the page renders with no roles.
        Input.AccountId = Account.Id;
        var result = await OnPost();
        return result;
    }

}

public class InputModel
{
    public long AccountId { get; set; }
    public string ReturnUrl { get; set; }
    public string Button { get; set; }
}
