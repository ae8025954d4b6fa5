/*
 * Builds a SqlDbContext for SQL Server when the EF Core design-time tools need one. It takes the
 * connection string from an environment variable and falls back to a fixed local default.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Brateria.Enterprise.Structures.DbContexts;
using System;

namespace Brateria.Enterprise.Structures.DbContexts
{
    // Provides a design-time only DbContext factory so dotnet ef can create the context.
    internal sealed class SqlDesignTimeDbContextFactory : IDesignTimeDbContextFactory<SqlDbContext>
    {
        public SqlDbContext CreateDbContext(string[] args)
        {
            var builder = new DbContextOptionsBuilder<SqlDbContext>();
            var connectionString = Environment.GetEnvironmentVariable("BRATERIA_EF_CONNECTION_STRING");
            // A variable that is unset, empty or whitespace-only counts as missing and selects the
            // default.
            builder.UseSqlServer(string.IsNullOrWhiteSpace(connectionString)
                ? "Data Source=localhost\\sqlexpress; Initial Catalog=BrateriaInternal60; Integrated Security=True;Encrypt=False;TrustServerCertificate=Yes;"
                : connectionString);

            return new SqlDbContext(builder.Options);
        }
    }
}
