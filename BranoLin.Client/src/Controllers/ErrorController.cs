using BranoLin.Client.ViewModels.Shared;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Mvc;
using OpenIddict.Server.AspNetCore;

namespace BranoLin.Client.Controllers;

/// <summary>
/// The page that status codes re-execute to, showing the OpenID Connect error of the request if any.
/// </summary>
public class ErrorController : Controller
{
    [Route("error"), IgnoreAntiforgeryToken]
    public IActionResult Error()
    {
        var response = HttpContext.GetOpenIddictServerResponse();
        return View(new ErrorViewModel { Error = response?.Error, ErrorDescription = response?.ErrorDescription });
    }
}
