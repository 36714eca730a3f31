using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace BranoLin.Client.Common.Extensions;

public static class HostExtensions
{
    /// <summary>
    /// Creates the database of the context, or brings it up to its last migration.
    /// </summary>
    public static async Task MigrateDbContext<TContext>(this IHost host) where TContext : DbContext
    {
        using var scope = host.Services.CreateScope();
        await scope.ServiceProvider.GetRequiredService<TContext>().Database.MigrateAsync();
    }
}
