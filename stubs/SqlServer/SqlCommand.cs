// Stand-in for Microsoft.Data.SqlClient: SqlCommand is an NpgsqlCommand on the PostgreSQL connection of a
// SqlConnection. Its T-SQL is rewritten to PostgreSQL when it runs (TSqlRewriter; the command keeps the rewritten text);
// errors come back as SqlException.
using System.Data;
using System.Data.Common;
using Npgsql;

namespace Microsoft.Data.SqlClient
{
    public sealed class SqlCommand : NpgsqlCommand
    {
        public SqlCommand()
        {
        }

        public SqlCommand(string cmdText)
            : base(cmdText)
        {
        }

        public SqlCommand(string cmdText, SqlConnection connection)
            : base(cmdText, connection?.Inner)
        {
        }

        public override int ExecuteNonQuery()
        {
            try
            {
                ToPostgreSql();
                return base.ExecuteNonQuery();
            }
            catch (NpgsqlException ex)
            {
                throw new SqlException(ex);
            }
        }

        /// <summary>
        /// As on SQL Server, where COUNT(*) is an int: a first column named "count" (PostgreSQL's name for
        /// an unnamed count(...), a bigint) comes back as an int when it fits.
        /// </summary>
        public override object? ExecuteScalar()
        {
            try
            {
                ToPostgreSql();
                using var reader = base.ExecuteDbDataReader(CommandBehavior.SingleRow);
                if (!reader.Read())
                    return null;
                var value = reader.GetValue(0);
                if (value is long count && count is >= int.MinValue and <= int.MaxValue && reader.GetName(0) == "count")
                    return (int)count;
                return value;
            }
            catch (NpgsqlException ex)
            {
                throw new SqlException(ex);
            }
        }

        public new SqlDataReader ExecuteReader() => (SqlDataReader)ExecuteDbDataReader(CommandBehavior.Default);

        public new SqlDataReader ExecuteReader(CommandBehavior behavior) => (SqlDataReader)ExecuteDbDataReader(behavior);

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            try
            {
                ToPostgreSql();
                return new SqlDataReader(base.ExecuteDbDataReader(behavior));
            }
            catch (NpgsqlException ex)
            {
                throw new SqlException(ex);
            }
        }

        private void ToPostgreSql() => CommandText = TSqlRewriter.Rewrite(CommandText, Connection);
    }
}
