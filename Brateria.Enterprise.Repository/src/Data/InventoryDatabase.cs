using System.Collections.Concurrent;
using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Npgsql;

namespace Brateria.Enterprise.Repository.Data;

/// <summary>
/// The one place an inventory repository context is configured: Npgsql on the given connection
/// string, migrations from this assembly. The first time a process opens a connection to a
/// database, the pending migrations (the InventoryBaseline on an empty database) are applied
/// on a separate context before any work is done.
/// </summary>
public static class InventoryDatabase
{
    private static readonly ConcurrentDictionary<string, Lazy<bool>> Migrated = new(StringComparer.Ordinal);

    public static DbContextOptionsBuilder<SqlDbContext> Configure(DbContextOptionsBuilder<SqlDbContext> builder, string connectionString)
    {
        ArgumentNullException.ThrowIfNull(builder);
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);

        builder.UseNpgsql(connectionString, npgsql => npgsql.MigrationsAssembly(typeof(SqlDbContext).Assembly.GetName().Name));
        builder.AddInterceptors(MigrateOnFirstOpen.Instance);
        return builder;
    }

    public static SqlDbContext Create(string connectionString)
        => new(Configure(new DbContextOptionsBuilder<SqlDbContext>(), connectionString).Options);

    /// <summary>
    /// Throws when the two connection strings name different databases (host, port or database).
    /// </summary>
    public static void RequireSameDatabase(string expectedConnectionString, string? actualConnectionString)
    {
        var expected = new NpgsqlConnectionStringBuilder(expectedConnectionString);
        var actual = new NpgsqlConnectionStringBuilder(actualConnectionString ?? string.Empty);
        if (!string.Equals(expected.Host, actual.Host, StringComparison.OrdinalIgnoreCase)
            || expected.Port != actual.Port
            || !string.Equals(expected.Database, actual.Database, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("The context does not use the inventory database of this lease.");
        }
    }

    private static void EnsureMigrated(string connectionString)
    {
        var key = new NpgsqlConnectionStringBuilder(connectionString) { Password = null }.ConnectionString;
        // Lazy runs the migration once per database and process; a failure is not cached.
        var migration = Migrated.GetOrAdd(key, _ => new Lazy<bool>(() =>
        {
            var options = new DbContextOptionsBuilder<SqlDbContext>()
                .UseNpgsql(connectionString, npgsql => npgsql.MigrationsAssembly(typeof(SqlDbContext).Assembly.GetName().Name))
                .ConfigureWarnings(warnings => warnings.Ignore(RelationalEventId.PendingModelChangesWarning))
                .Options;
            using var context = new SqlDbContext(options);
            context.Database.Migrate();
            return true;
        }));
        try
        {
            _ = migration.Value;
        }
        catch
        {
            Migrated.TryRemove(new KeyValuePair<string, Lazy<bool>>(key, migration));
            throw;
        }
    }

    private sealed class MigrateOnFirstOpen : DbConnectionInterceptor
    {
        public static readonly MigrateOnFirstOpen Instance = new();

        public override InterceptionResult ConnectionOpening(DbConnection connection, ConnectionEventData eventData, InterceptionResult result)
        {
            EnsureMigrated(eventData.Context?.Database.GetConnectionString() ?? connection.ConnectionString);
            return result;
        }

        public override ValueTask<InterceptionResult> ConnectionOpeningAsync(DbConnection connection, ConnectionEventData eventData, InterceptionResult result, CancellationToken cancellationToken = default)
        {
            EnsureMigrated(eventData.Context?.Database.GetConnectionString() ?? connection.ConnectionString);
            return ValueTask.FromResult(result);
        }
    }
}
