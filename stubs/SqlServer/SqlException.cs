// Stand-in for Microsoft.Data.SqlClient: SqlException carries the PostgreSQL (Npgsql) error it stands for.
using System.Data.Common;
using Npgsql;

namespace Microsoft.Data.SqlClient
{
    public sealed class SqlException : DbException
    {
        internal SqlException(NpgsqlException inner)
            : base(inner.Message, inner)
        {
        }

        /// <summary>The PostgreSQL SQLSTATE of the error (SQL Server error numbers do not exist here).</summary>
        public override string? SqlState => (InnerException as NpgsqlException)?.SqlState;
    }
}
