// Stand-in for Microsoft.Data.SqlClient: SqlDataAdapter fills DataSets/DataTables through a SqlCommand on PostgreSQL.
using System.Data.Common;

namespace Microsoft.Data.SqlClient
{
    /// <summary>
    /// Only SelectCommand is retyped here; SqlClient also types Insert, Update and DeleteCommand.
    /// </summary>
    public sealed class SqlDataAdapter : DbDataAdapter
    {
        public SqlDataAdapter()
        {
        }

        public SqlDataAdapter(string selectCommandText, SqlConnection selectConnection)
        {
            SelectCommand = new SqlCommand(selectCommandText, selectConnection);
        }

        public new SqlCommand? SelectCommand
        {
            get => (SqlCommand?)base.SelectCommand;
            set => base.SelectCommand = value;
        }
    }
}
