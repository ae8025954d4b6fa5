// Stand-in for Microsoft.EntityFrameworkCore.SqlServer: UseSqlServer configures the Npgsql provider against
// PostgreSQL, makes the SQL Server column types of the model fit PostgreSQL, and creates the model's schema
// when a context first meets a database that has none of its tables.
using System.Data.Common;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.SqlServer.StandIn;

namespace Microsoft.EntityFrameworkCore
{
    public static class SqlServerDbContextOptionsExtensions
    {
        public static DbContextOptionsBuilder UseSqlServer(
            this DbContextOptionsBuilder optionsBuilder,
            string? connectionString,
            Action<SqlServerDbContextOptionsBuilder>? sqlServerOptionsAction = null)
        {
            // Null or blank strings are passed through untranslated; any other SQL Server
            // connection string is reparsed and converted to Npgsql's form.
            var npgsqlConnectionString = string.IsNullOrWhiteSpace(connectionString)
                ? connectionString
                : new SqlConnectionStringBuilder(connectionString).ToNpgsql();
            optionsBuilder.UseNpgsql(npgsqlConnectionString, npgsql => sqlServerOptionsAction?.Invoke(new SqlServerDbContextOptionsBuilder(npgsql)));
            return SqlServerStandInOptionsExtension.Apply(optionsBuilder);
        }

        public static DbContextOptionsBuilder UseSqlServer(
            this DbContextOptionsBuilder optionsBuilder,
            DbConnection connection,
            Action<SqlServerDbContextOptionsBuilder>? sqlServerOptionsAction = null)
        {
            // A SqlConnection is unwrapped to its inner connection for Npgsql; any other
            // DbConnection is handed on unchanged.
            DbConnection npgsqlConnection = connection is SqlConnection sqlConnection ? sqlConnection.Inner : connection;
            optionsBuilder.UseNpgsql(npgsqlConnection, npgsql => sqlServerOptionsAction?.Invoke(new SqlServerDbContextOptionsBuilder(npgsql)));
            return SqlServerStandInOptionsExtension.Apply(optionsBuilder);
        }

        public static DbContextOptionsBuilder<TContext> UseSqlServer<TContext>(
            this DbContextOptionsBuilder<TContext> optionsBuilder,
            string? connectionString,
            Action<SqlServerDbContextOptionsBuilder>? sqlServerOptionsAction = null)
            where TContext : DbContext
            => (DbContextOptionsBuilder<TContext>)UseSqlServer((DbContextOptionsBuilder)optionsBuilder, connectionString, sqlServerOptionsAction);

        public static DbContextOptionsBuilder<TContext> UseSqlServer<TContext>(
            this DbContextOptionsBuilder<TContext> optionsBuilder,
            DbConnection connection,
            Action<SqlServerDbContextOptionsBuilder>? sqlServerOptionsAction = null)
            where TContext : DbContext
            => (DbContextOptionsBuilder<TContext>)UseSqlServer((DbContextOptionsBuilder)optionsBuilder, connection, sqlServerOptionsAction);
    }
}
