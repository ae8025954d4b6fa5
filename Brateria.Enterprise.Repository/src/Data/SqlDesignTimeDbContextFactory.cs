/*
 * Lets Entity Framework Core design-time tools build the context without the application host. The
 * connection string comes from BRATERIA_INVENTORY_CONNECTION, or else a local default with no
 * password, and goes through InventoryDatabase.Configure; args is ignored.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace Brateria.Enterprise.Repository.Data;

internal sealed class SqlDesignTimeDbContextFactory : IDesignTimeDbContextFactory<SqlDbContext>
{
    public SqlDbContext CreateDbContext(string[] args)
    {
        var optionsBuilder = new DbContextOptionsBuilder<SqlDbContext>();
        var connectionString = Environment.GetEnvironmentVariable("BRATERIA_INVENTORY_CONNECTION")
                               ?? "Host=127.0.0.1;Port=5432;Database=Inventory;Username=inventory_app";

        InventoryDatabase.Configure(optionsBuilder, connectionString);
        return new SqlDbContext(optionsBuilder.Options);
    }
}
