/*
 * Serves the page where an account that has passed the login step sets a new password before going
 * on. Both handlers first call BuildModels, which fills an unbound Input with the return URL and
 * the password policy from the account service, and which reads the account kept in the HTTP
 * context. Without that account the user is sent back to login. A post passes attribute
 * validation, a check against the email and the policy regex, then asks the account service to
 * change the password. On success it routes to sign-on request or role choice by the account's
 * RequiresHire flag.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Access.Client.Shared;
using Access.Client.Shared.Account;
using BranoLin.Client.Extensions;
using BranoLin.Client.Services;
using Mapster;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace BranoLin.Client.Pages.Account.ChangePassword;

[AllowAnonymous]
public class IndexModel : PageModel
{
    private readonly AccountClient _accountClient;

    [BindProperty]
    public InputModel Input { get; set; }

    public BranoLin.Client.Domain.AccountDomain Account { get; set; }

    public IndexModel(
        AccountClient accountClient)
    {
        _accountClient = accountClient;
    }

    public async Task<IActionResult> OnGet(string returnUrl)
    {
        await BuildModels(returnUrl);

        if (Account == null)
            return RedirectToPage("/Account/Login/Index", new { returnUrl });

        return Page();
    }

    public async Task<IActionResult> OnPost()
    {
        // Input is already bound from the form here, so BuildModels skips the policy fetch and
        // PasswordPolicy keeps its bound value; only Account is loaded.
        await BuildModels(Input.ReturnUrl);

        if (Account == null)
            return RedirectToPage("/Account/Login/Index", new { returnUrl = Input.ReturnUrl });

        // Covers the attributes on InputModel: both fields required, at most 128 characters, and
        // the confirmation matching the new password.
        if (!ModelState.IsValid)
            return Page();

        // The comparison ignores case under the current culture, so a new password that differs
        // from the email only in letter case is still rejected.
        if (Account.Email.Equals(Input.NewPassword, StringComparison.CurrentCultureIgnoreCase))
        {
            ModelState.AddModelError("Input.NewPassword", "New password must be different from the email address");
            return Page();
        }

        if (!Regex.IsMatch(Input.NewPassword, Input.PasswordPolicy.PasswordRegex))
        {
            ModelState.AddModelError("Input.NewPassword", "Password doesn't meet the required criteria");
            return Page();
        }

        // Only the change call is guarded: a gRPC failure becomes a generic field error, while a
        // reply carrying the failure case shows the service's own message.
        try
        {
            var reply = await _accountClient.ChangeAccountPasswordAsync(new ChangeAccountPasswordRequest
            {
                Username = Account.Email,
                NewPassword = Input.NewPassword
            });

            if (reply.ReplyCase == ChangeAccountPasswordReply.ReplyOneofCase.FailedChangeAccountPasswordReply)
            {
                ModelState.AddModelError("Input.NewPassword", reply.FailedChangeAccountPasswordReply.ErrorMessage);
                return Page();
            }
        }
        catch (Grpc.Core.RpcException)
        {
            ModelState.AddModelError("Input.NewPassword", "Error occurred while changing password");
            return Page();
        }

        // This is the same routing as a successful login. Accounts flagged RequiresHire go to
        // request sign-on, and all others go to role choice.
        if (Account.RequiresHire)
            return RedirectToPage("/Account/RequestSignOn/Index", new { returnUrl = Input.ReturnUrl });

        return RedirectToPage("/Account/ChooseRole/Index", new { returnUrl = Input.ReturnUrl });
    }

    public async Task BuildModels(string returnUrl)
    {
        if (Input == null)
        {
            var inputModel = new InputModel
            {
                ReturnUrl = returnUrl,
            };
            Input ??= inputModel;

            var replyPasswordPolicy = await _accountClient.GetAccountPasswordPolicyAsync(new GetAccountPasswordPolicyRequest());
            Input.PasswordPolicy = replyPasswordPolicy.Adapt<BranoLin.Client.Domain.PasswordPolicy>();
        }

        var accountUserInfo = await HttpContext.GetUserInfo();
        if (accountUserInfo == null)
            return;

        Account = accountUserInfo;

    }
}

public class InputModel
{
    public required string ReturnUrl { get; set; }
    public BranoLin.Client.Domain.PasswordPolicy PasswordPolicy { get; set; }
    [Required(ErrorMessage = "New password field is required"), MaxLength(128)]
    public string NewPassword { get; set; }
    [Required(ErrorMessage = "Confirm new password field is required")]
    [Compare("NewPassword", ErrorMessage = "New password and confirm new password fields must match")]
    public string ConfirmNewPassword { get; set; }
}
