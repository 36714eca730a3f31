using BranoLin.Client.Domain;
using Microsoft.EntityFrameworkCore;
using OpenIddict.EntityFrameworkCore.Models;

namespace BranoLin.Client.Data;

/// <summary>
/// The OpenIddict applications, authorizations, scopes and tokens (through UseOpenIddict in
/// Startup) and the user activity kept for the link client.
/// </summary>
public class ApplicationDbContext(DbContextOptions<ApplicationDbContext> options) : DbContext(options)
{
    public DbSet<UserActivity> UserActivities => Set<UserActivity>();

    protected override void OnModelCreating(ModelBuilder builder)
    {
        base.OnModelCreating(builder);
        builder.Entity<UserActivity>().OwnsOne(activity => activity.User);
    }
}

/// <summary>
/// A client application: UserCreated for those that come from the link client's configuration.
/// </summary>
public class AccessApplication : OpenIddictEntityFrameworkCoreApplication<Guid, AccessAuthorization, AccessToken>
{
    public bool UserCreated { get; set; }
    public bool UserActivityAuditEnabled { get; set; }
}

public class AccessAuthorization : OpenIddictEntityFrameworkCoreAuthorization<Guid, AccessApplication, AccessToken>
{
}

public class AccessScope : OpenIddictEntityFrameworkCoreScope<Guid>
{
}

public class AccessToken : OpenIddictEntityFrameworkCoreToken<Guid, AccessApplication, AccessAuthorization>
{
}
