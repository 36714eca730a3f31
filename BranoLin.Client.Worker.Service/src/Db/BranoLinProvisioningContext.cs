/*
 * Defines the EF Core context that stores accounts waiting for provisioning and AD provisioning
 * configurations, plus a factory that EF Core design-time tools use to build it.
 */
using System.Reflection;
using BranoLin.Client.Worker.Service.Db.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore.Infrastructure;
using System.Data.Common;

namespace BranoLin.Client.Worker.Service.Db;

public class BranoLinProvisioningContext(DbContextOptions options) : DbContext(options)
{
    public DbSet<AccountToBeProvisionedEntity> AccountToBeProvisionedEntities => Set<AccountToBeProvisionedEntity>();
    public DbSet<AdProvisioningConfigurationEntity> AdProvisioningConfigurations => Set<AdProvisioningConfigurationEntity>();

    protected override void OnModelCreating(ModelBuilder builder)
    {
        // Picks up every IEntityTypeConfiguration in this assembly, so entity mappings live in
        // separate classes.
        builder.ApplyConfigurationsFromAssembly(typeof(BranoLinProvisioningContext).Assembly);
        base.OnModelCreating(builder);
    }
}

public class BranoLinProvisioningContextDesignFactory : IDesignTimeDbContextFactory<BranoLinProvisioningContext>
{
    /// <summary>
    /// The args passed by the tooling are not used; the context always targets the SQLite file
    /// below.
    /// </summary>
    public BranoLinProvisioningContext CreateDbContext(string[] args)
    {
        var optionsBuilder = new DbContextOptionsBuilder<BranoLinProvisioningContext>();
        var options = optionsBuilder.UseSqlite(InitializeSQLiteConnection()).Options;
        return new BranoLinProvisioningContext(options);
    }

    private static SqliteConnection InitializeSQLiteConnection()
    {
        // A relative file name, so it resolves against the tool's current working directory.
        var connString = "Data Source=BranoLin.Provisioning.sqlite3";

        var sqliteConnection = new SqliteConnection(connString);
        // The connection is opened before it is handed to UseSqlite.
        sqliteConnection.Open();
        return sqliteConnection;
    }
}
