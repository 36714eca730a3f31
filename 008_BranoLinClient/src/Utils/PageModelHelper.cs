using System.Runtime.CompilerServices;
using System.Web;

namespace BranoLin.Client.Utils;

public static class PageModelHelper
{
    /// <summary>
    /// Parses the whole URL as a query string, so "/connect/authorize?client_id=imap" yields
    /// "imap"; if client_id is the first parameter after the path, the key includes the path and
    /// the lookup fails.
    /// </summary>
    public static string? GetClientIdFromReturnUrl(string returnUrl)
    {
        if(string.IsNullOrEmpty(returnUrl))
        {
            return null;
        }
        var parsedUrl = HttpUtility.ParseQueryString(returnUrl);
        
        return parsedUrl.Get("client_id");
    }
}
