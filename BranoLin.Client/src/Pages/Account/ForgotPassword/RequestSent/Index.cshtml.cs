/*
 * Confirms that a reset request was sent and lists the approver names from the account service.
 * Any post goes back to login with the return URL.
 */
using System.Linq;
using System.Threading.Tasks;
using Access.Client.Shared;
using Access.Client.Shared.Account;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace BranoLin.Client.Pages.Account.ForgotPassword.RequestSent
{
    public class IndexModel : PageModel
    {
        private readonly AccountClient _accountClient;

        public IndexModel(AccountClient _accountClient)
        {
            this._accountClient = _accountClient;
            // Starts empty so the view sees an array even before OnGet has loaded the names.
            ApproverAccounts = [];
        }

        [BindProperty]
        public InputModel Input { get; set; }

        public string[] ApproverAccounts { get; set; }

        public async Task<IActionResult> OnGet(string returnUrl)
        {
            if (returnUrl == null)
                returnUrl = Url.Content("~/");

            Input = new InputModel();
            Input.ReturnUrl ??= returnUrl;

            var replyGetApproversOfRequestReset = await _accountClient.GetApproversOfRequestResetPasswordAsync(new GetApproversOfRequestResetPasswordRequest());

            // Copies the reply's repeated names into a plain array for the view.
            ApproverAccounts = replyGetApproversOfRequestReset.Names.Select(x => x).ToArray();
            return Page();
        }

        public IActionResult OnPost()
        {
            return RedirectToPage("/Account/Login/Index", new { returnUrl = Input?.ReturnUrl });
        }
    }

    public class InputModel
    {
        public string ReturnUrl { get; set; }
        public string Button { get; set; }
    }
}
