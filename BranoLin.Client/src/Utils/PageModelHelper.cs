using System.Runtime.CompilerServices;
using System.Web;

namespace BranoLin.Client.Utils;

public static class PageModelHelper
{
    /// <summary>
    /// Parses the query of the URL, so "/connect/authorize?client_id=imap" yields "imap".
    /// </summary>
    public static string? GetClientIdFromReturnUrl(string returnUrl)
    {
        if(string.IsNullOrEmpty(returnUrl))
        {
            return null;
        }
        var parsedUrl = HttpUtility.ParseQueryString(returnUrl[(returnUrl.IndexOf('?') + 1)..]);
        
        return parsedUrl.Get("client_id");
    }
}
