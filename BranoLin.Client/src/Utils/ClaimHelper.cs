/*
 * Builds the claim sets written into a user's identity and reads single claim values back from an
 * authentication result. The two-account overload puts a second account's id and email under
 * "originsub" and "originemail" beside the first account's own sub, email and name claims.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using BranoLin.Client.Domain;
using Microsoft.AspNetCore.Authentication;

using static OpenIddict.Abstractions.OpenIddictConstants;

namespace BranoLin.Client.Utils;

public static class ClaimHelper
{
    public static IEnumerable<Claim> GetClaimsFromUser(AccountDomain user)
    {
        return new List<Claim>{
            new(Claims.Subject, user.Id.ToString()),
            new(Claims.Email, user.Email),
            new(Claims.Name, user.Name)
        };
    }

    public static IEnumerable<Claim> GetClaimsFromUser(this AccountDomain user, AccountDomain originUser)
    {
        var claims = new List<Claim>();
        claims.AddRange(GetClaimsFromUser(user));
        claims.Add(new Claim("originsub", originUser.Id.ToString()));
        claims.Add(new Claim("originemail", originUser.Email));
        return claims;
    }
    
    public static string GetClaimValue(AuthenticateResult result, string claimType)
    {
	    // Returns the first match only; a null principal or an absent claim type gives an empty
	    // string, never null.
	    var value = result.Principal?.Claims.FirstOrDefault(x => x.Type == claimType)?.Value;
	    return value ?? string.Empty;
    }
}
