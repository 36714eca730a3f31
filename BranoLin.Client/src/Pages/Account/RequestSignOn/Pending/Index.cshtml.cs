/*
 * Holds a user whose hire request is waiting and checks its status on each visit. OnGet loads the
 * stored account and asks the account service for its hire status by email. An approved status
 * moves on to role choice, a denied one signs out to login, and any other status shows the waiting
 * page. A post only acts on Logout.
 */
using System.Threading.Tasks;
using Access.Client.Shared;
using Access.Client.Shared.Account;
using BranoLin.Client.Domain;
using BranoLin.Client.Extensions;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace BranoLin.Client.Pages.Account.RequestSignOn.Pending
{
    public class IndexModel : PageModel
    {
        private readonly AccountClient _accountClient;

        [BindProperty]
        public InputModel Input { get; set; }

        public AccountDomain Account { get; private set; }

        public IndexModel(
            AccountClient accountClient)
        {
            _accountClient = accountClient;
        }

        public async Task<IActionResult> OnGet(string returnUrl = null)
        {
            await BuildModels(returnUrl);

            // BuildModels has already set Input, so this redirect keeps the return URL.
            if (Account == null)
                return RedirectToPage("/Account/Login/Index", new { returnUrl = Input?.ReturnUrl });

            var getAccountHireRequest = new GetAccountHireRequest
            {
                Username = this.Account.Email
            };
            var accountHireReply = await _accountClient.GetAccountHireAsync(getAccountHireRequest);

            switch (accountHireReply.Status)
            {
                case HireStatus.Approved:
                    return RedirectToPage("/Account/ChooseRole/Index", new { returnUrl = Input?.ReturnUrl });
                case HireStatus.Denied:
                    // Denied ends the RoleInitialSetup sign-in, so the user must log in again.
                    await HttpContext.SignOutAsync("RoleInitialSetup");
                    return RedirectToPage("/Account/Login/Index", new { returnUrl = Input?.ReturnUrl });
            }

            return Page();
        }

        public async Task<IActionResult> OnPost()
        {
            if (Input?.Button == "Logout")
            {
                await HttpContext.SignOutAsync("RoleInitialSetup");
                return RedirectToPage("/Account/Login/Index", new { returnUrl = Input?.ReturnUrl });
            }

            // Any other post re-renders without calling BuildModels, so Account is not loaded for
            // that render.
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
            {
                return;
            }

            Account = accountUserInfo;
        }
    }

    [ValidateAntiForgeryToken]
    public class InputModel
    {
        public string ReturnUrl { get; set; }
        public string Button { get; set; }
    }
}
