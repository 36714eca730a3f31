/*
 * Helpers for the sign-on pages and service setup. The account round-trips through a claims cookie
 * of the "RoleInitialSetup" scheme: StoreUserInfo signs it in, and a later request reads it back
 * with GetUserInfo. Other helpers cut sequences into lists and register the user activity service
 * with its options.
 */
using System.Security.Claims;
using BranoLin.Client.Configuration;
using BranoLin.Client.Domain;
using BranoLin.Client.Services;
using ConnectionSuite.Client.Shared.Extensions;
using Microsoft.AspNetCore.Authentication;

namespace BranoLin.Client.Extensions;

public static class HttpContextExtensions
{
    /// <summary>
    /// AuthorizationController.Logout signs this scheme out by the same name.
    /// </summary>
    const string Scheme = "RoleInitialSetup";

    /// <summary>Keeps the account between the sign-on pages, in the "RoleInitialSetup" cookie.</summary>
    public static Task StoreUserInfo(this HttpContext context, AccountDomain account)
    {
        var identity = new ClaimsIdentity(new[]
        {
            new Claim(nameof(AccountDomain.Id), account.Id.ToString()),
            new Claim(nameof(AccountDomain.Email), account.Email),
            new Claim(nameof(AccountDomain.Name), account.Name),
            new Claim(nameof(AccountDomain.RequiresHire), account.RequiresHire.ToString()),
        }, Scheme);
        return context.SignInAsync(Scheme, new ClaimsPrincipal(identity));
    }

    public static async Task<AccountDomain?> GetUserInfo(this HttpContext context)
    {
        var result = await context.AuthenticateAsync(Scheme);
        if (!result.Succeeded)
            return null;
        // A missing claim reads as "", so long.Parse or bool.Parse throw FormatException when the
        // cookie lacks Id or RequiresHire.
        string Claim(string type) => result.Principal!.FindFirstValue(type) ?? "";
        return new AccountDomain
        {
            Id = long.Parse(Claim(nameof(AccountDomain.Id))),
            Email = Claim(nameof(AccountDomain.Email)),
            Name = Claim(nameof(AccountDomain.Name)),
            RequiresHire = bool.Parse(Claim(nameof(AccountDomain.RequiresHire))),
        };
    }
}

public static class EnumerableExtensions
{
    public static IEnumerable<List<T>> SplitIntoBatches<T>(this IEnumerable<T> items, int batchSize)
    {
        // A size below 1 is raised to 1; e.g. five items with size 2 give lists of 2, 2 and 1, and
        // with size 0 five lists of one.
        return items.Chunk(Math.Max(batchSize, 1)).Select(batch => batch.ToList());
    }
}

public static class ServiceCollectionExtensions
{
    /// <summary>The user activity service, posting to the link client, and its options.</summary>
    public static IServiceCollection AddActivityAuditService(this IServiceCollection services, IConfiguration configuration)
    {
        // Registers UserActivityService as IUserActivityService behind an HTTP client, with the
        // setting name LinkClientAddress.
        services.ConfigureHttpClient<IUserActivityService, UserActivityService>("LinkClientAddress");
        // Keys missing from the section keep the defaults of 30 days and batches of 100.
        services.Configure<UserActivityOptions>(configuration.GetSection(nameof(UserActivityOptions)));
        return services;
    }
}
