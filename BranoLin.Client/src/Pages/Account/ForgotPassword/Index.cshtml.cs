/*
 * Takes an email for a password reset and passes it to the account service. It then moves on to
 * the request-sent page, or goes back to login when GoBack is pressed.
 */
using System;
using System.Threading.Tasks;
using Access.Client.Shared;
using Access.Client.Shared.Account;
using Grpc.Core;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace BranoLin.Client.Pages.Account.ForgotPassword
{
    public class IndexModel : PageModel
    {
        private readonly AccountClient _accountClient;

        public IndexModel(
            AccountClient _accountClient)
        {
            this._accountClient = _accountClient;
        }

        [BindProperty]
        public InputModel Input { get; set; }

        public IActionResult OnGet(string returnUrl)
        {
            // A missing return URL becomes the app root, resolved against the path base.
            if (returnUrl == null)
                returnUrl = Url.Content("~/");

            Input = new InputModel();
            Input.ReturnUrl ??= returnUrl;

            return Page();
        }

        public async Task<IActionResult> OnPost()
        {
            if (Input?.Button == "GoBack")
                return RedirectToPage("/Account/Login/Index", new { returnUrl = Input?.ReturnUrl });

            try
            {
                await _accountClient.RequestPasswordChangeAsync(new RequestPasswordChangeRequest
                {
                    // An empty field binds as null, which the message does not take; "" gets the
                    // service's own answer.
                    Email = Input?.Username ?? ""
                });
            }
            catch (RpcException rpcException)
            {
                // A gRPC failure shows the status detail from the service under the email field
                // and keeps the user on the page.
                ModelState.AddModelError("Input.Username", rpcException.Status.Detail);
                return Page();

            }

            // Any call that does not throw leads to the request-sent page, carrying the return URL
            // forward.
            return RedirectToPage("/Account/ForgotPassword/RequestSent/Index", new { returnUrl = Input?.ReturnUrl });
        }
    }

    public class InputModel
    {
        public string ReturnUrl { get; set; }
        public string Username { get; set; }
        public string Button { get; set; }
        public bool ResetPasswordRequested { get; set; }
    }
}
