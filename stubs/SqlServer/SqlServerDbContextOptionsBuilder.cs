// Stand-in for Microsoft.EntityFrameworkCore.SqlServer: SqlServerDbContextOptionsBuilder hands the provider
// options the code sets on to the Npgsql provider.
using Npgsql.EntityFrameworkCore.PostgreSQL.Infrastructure;

namespace Microsoft.EntityFrameworkCore.Infrastructure
{
    public class SqlServerDbContextOptionsBuilder
    {
        private readonly NpgsqlDbContextOptionsBuilder _npgsqlOptions;

        internal SqlServerDbContextOptionsBuilder(NpgsqlDbContextOptionsBuilder npgsqlOptions)
        {
            _npgsqlOptions = npgsqlOptions;
        }

        /// <summary>Retries failed commands on transient PostgreSQL errors (Npgsql's retrying execution strategy).</summary>
        public virtual SqlServerDbContextOptionsBuilder EnableRetryOnFailure()
        {
            _npgsqlOptions.EnableRetryOnFailure();
            return this;
        }
    }
}
