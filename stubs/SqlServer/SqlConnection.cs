// Stand-in for Microsoft.Data.SqlClient: SqlConnection opens an NpgsqlConnection to PostgreSQL. The connection
// string may be SQL Server style or Npgsql style (see SqlConnectionStringBuilder).
using System.Data;
using System.Data.Common;
using Npgsql;

namespace Microsoft.Data.SqlClient
{
    public sealed class SqlConnection : DbConnection, ICloneable
    {
        private string _connectionString = string.Empty;

        public SqlConnection()
        {
            Inner = new NpgsqlConnection();
        }

        public SqlConnection(string connectionString)
            : this()
        {
            ConnectionString = connectionString;
        }

        /// <summary>The PostgreSQL connection that does the work.</summary>
        public NpgsqlConnection Inner { get; }

        [System.Diagnostics.CodeAnalysis.AllowNull]
        public override string ConnectionString
        {
            get => _connectionString;
            set
            {
                // The getter returns the string as it was set, password included, where SqlClient
                // drops the password after opening unless Persist Security Info is true.
                _connectionString = value ?? string.Empty;
                Inner.ConnectionString = string.IsNullOrWhiteSpace(_connectionString)
                    ? string.Empty
                    : new SqlConnectionStringBuilder(_connectionString).ToNpgsql();
            }
        }

        public override string Database => Inner.Database;

        public override string DataSource => Inner.DataSource;

        public override string ServerVersion => Inner.ServerVersion;

        public override ConnectionState State => Inner.State;

        public override int ConnectionTimeout => Inner.ConnectionTimeout;

        public override void ChangeDatabase(string databaseName) => Inner.ChangeDatabase(databaseName);

        public override void Close() => Inner.Close();

        public override void Open()
        {
            try
            {
                Inner.Open();
            }
            catch (NpgsqlException ex)
            {
                throw new SqlException(ex);
            }
        }

        public override async Task OpenAsync(CancellationToken cancellationToken)
        {
            try
            {
                await Inner.OpenAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (NpgsqlException ex)
            {
                throw new SqlException(ex);
            }
        }

        public new SqlCommand CreateCommand() => new SqlCommand(string.Empty, this);

        protected override DbCommand CreateDbCommand() => CreateCommand();

        /// <summary>
        /// This gives an NpgsqlTransaction, not a SqlTransaction as SqlClient does, so a cast to
        /// SqlTransaction fails.
        /// </summary>
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => Inner.BeginTransaction(isolationLevel);

        public object Clone() => new SqlConnection(_connectionString);

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
