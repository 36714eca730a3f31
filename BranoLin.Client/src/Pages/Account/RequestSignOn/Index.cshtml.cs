/*
 * Backs a Razor page where a signed-in user requests a sign-on hire period. A GET loads the
 * current user and ship name through BuildModels. It redirects to login when there is no user, and
 * to the pending page when the account already has a pending hire. A POST is routed by the pressed
 * button: logout signs out and returns to login. A sign-on request registers a hire from now until
 * the chosen date, records a user activity and redirects by the returned hire status.
 */
using Access.Client.Shared;
using Access.Client.Shared.Dtos;
using BranoLin.Client.Domain;
using BranoLin.Client.Extensions;
using BranoLin.Client.Services;
using BranoLin.Client.Utils;
using Google.Protobuf.WellKnownTypes;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Logging;
using AccountClient = Access.Client.Shared.Account.AccountClient;
using ShipClient = ConnectionSuite.Client.Ship.Ship.ShipClient;
using DateTime = System.DateTime;
using Timestamp = Google.Protobuf.WellKnownTypes.Timestamp;

namespace BranoLin.Client.Pages.Account.RequestSignOn;

public class IndexModel : PageModel
{
    private readonly AccountClient _accountClient;
    private readonly ShipClient _shipClient;
    private readonly IUserActivityService _userActivityService;
        
    /// <summary>
    /// Bound from the posted form on POST; on GET it is filled by BuildModels instead.
    /// </summary>
    [BindProperty]
    public InputModel Input { get; set; } = null!;
    public AccountDomain Account { get; set; } = null!;
    public string? ShipName { get; set; }

    public IndexModel(AccountClient accountClient, ShipClient shipClient, IUserActivityService userActivityService)
    {
        _accountClient = accountClient;
        _shipClient = shipClient;
        _userActivityService = userActivityService;
    }
        
    /// <summary>
    /// Account stays null when BuildModels finds no user info, which is what sends the visitor to
    /// login here.
    /// </summary>
    public async Task<IActionResult> OnGet(string? returnUrl = null)
    {
        await BuildModels(returnUrl);

        if (Account == null)
        {
            return RedirectToPage("/Account/Login/Index", new { returnUrl = Input?.ReturnUrl });
        }

        // The hire is looked up by the account's email; any status other than Pending falls
        // through to render the request form.
        var hire = await _accountClient.GetAccountHireAsync(new GetAccountHireRequest { Username = this.Account.Email});
        switch (hire)
        {
            case { Status: HireStatus.Pending }:
                return RedirectToPage("/Account/RequestSignOn/Pending/Index", new { returnUrl = Input?.ReturnUrl });
        }

        return Page();
    }
        
    public async Task<IActionResult> OnPost()
    {
        // The value of the pressed submit button picks the action; an unknown or missing value
        // just re-renders the page.
        switch (Input?.Button)
        {
            case "Logout":
                await HttpContext.SignOutAsync("RoleInitialSetup");
                return RedirectToPage("/Account/Login/Index", new { returnUrl = Input?.ReturnUrl });
            
            case "RegisterSignOn":
                var userInfo = await HttpContext.GetUserInfo();
                if (userInfo == null)
                {
                    return RedirectToPage("/Account/Login/Index", 
                        new { returnUrl = Input?.ReturnUrl });
                }

                // SpecifyKind relabels the posted date as UTC without shifting its clock value;
                // Timestamp.FromDateTime rejects dates whose kind is not UTC.
                var toDate = DateTime.SpecifyKind(Input.To, DateTimeKind.Utc);
                // if toDate is in the past, use today's date
                if (toDate.Date < DateTime.UtcNow.Date)
                {
                    toDate = DateTime.UtcNow;
                }

                // The hire always starts at the current time, so the posted Input.From value is
                // not used.
                var result = await _accountClient.RegisterHireAsync(new RegisterHireRequest
                {
                    FromDate = Timestamp.FromDateTime(DateTime.UtcNow),
                    ToDate = Timestamp.FromDateTime(toDate),
                    AccountId = userInfo.Id
                });
                
                // Recorded without an application, so the activity is later sent regardless of any
                // application's audit setting.
                await _userActivityService.StoreUserActivity(
                    UserActivityAccessDetailsHelper.HireRequested(result), 
                    new UserActivityUserDto { Id = userInfo.Id, Email = userInfo.Email },
                    isOAuth: true);

                // Statuses other than Approved or Pending break out of the switch and re-render
                // the page.
                switch (result)
                {
                    case { Status: HireStatus.Approved }:
                        return RedirectToPage("/Account/ChooseRole/Index", new { returnUrl = Input?.ReturnUrl });
                    case { Status: HireStatus.Pending }:
                        return RedirectToPage("/Account/RequestSignOn/Pending/Index", new { returnUrl = Input?.ReturnUrl });
                }

                break;
        }

        return Page();
    }

    public async Task BuildModels(string? returnUrl)
    {
        Input ??= this.Input = new() { ReturnUrl = returnUrl, From = DateTime.UtcNow };
        var currentUserInfo = await HttpContext.GetUserInfo();
        if (currentUserInfo == null)
        {
            return;
        }

        this.Account = currentUserInfo;
        // A null ship response leaves ShipName null rather than failing.
        var shipInfo = await _shipClient.GetShipInfoAsync(new Empty()); 
        ShipName = shipInfo?.Name;
    }
}

public class InputModel
{
    public string? ReturnUrl { get; set; }
    public DateTime From { get; set; }
    public DateTime To { get; set; }
    public string? Button { get; set; }
}
