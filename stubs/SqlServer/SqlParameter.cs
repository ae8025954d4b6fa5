// Stand-in for Microsoft.Data.SqlClient: SqlParameter is an NpgsqlParameter; SqlDbType is mapped to the
// matching PostgreSQL type.
using System.Data;
using Npgsql;
using NpgsqlTypes;

namespace Microsoft.Data.SqlClient
{
    public sealed class SqlParameter : NpgsqlParameter
    {
        public SqlParameter()
        {
        }

        public SqlParameter(string parameterName, object? value)
            : base(parameterName, value)
        {
        }

        public SqlParameter(string parameterName, SqlDbType dbType)
            : base(parameterName, ToNpgsqlDbType(dbType))
        {
        }

        public SqlParameter(string parameterName, SqlDbType dbType, int size)
            : base(parameterName, ToNpgsqlDbType(dbType), size)
        {
        }

        /// <summary>
        /// SQL Server's SqlParameter takes every SqlDbType; here Variant, Udt, Structured and other
        /// unlisted types throw NotSupportedException, and TinyInt becomes smallint, Money numeric.
        /// </summary>
        private static NpgsqlDbType ToNpgsqlDbType(SqlDbType dbType) => dbType switch
        {
            SqlDbType.BigInt => NpgsqlDbType.Bigint,
            SqlDbType.Binary or SqlDbType.VarBinary or SqlDbType.Image or SqlDbType.Timestamp => NpgsqlDbType.Bytea,
            SqlDbType.Bit => NpgsqlDbType.Boolean,
            SqlDbType.Char or SqlDbType.NChar => NpgsqlDbType.Char,
            SqlDbType.Date => NpgsqlDbType.Date,
            SqlDbType.DateTime or SqlDbType.DateTime2 or SqlDbType.SmallDateTime => NpgsqlDbType.Timestamp,
            SqlDbType.DateTimeOffset => NpgsqlDbType.TimestampTz,
            SqlDbType.Decimal or SqlDbType.Money or SqlDbType.SmallMoney => NpgsqlDbType.Numeric,
            SqlDbType.Float => NpgsqlDbType.Double,
            SqlDbType.Int => NpgsqlDbType.Integer,
            SqlDbType.Real => NpgsqlDbType.Real,
            SqlDbType.SmallInt or SqlDbType.TinyInt => NpgsqlDbType.Smallint,
            SqlDbType.Text or SqlDbType.NText => NpgsqlDbType.Text,
            SqlDbType.Time => NpgsqlDbType.Time,
            SqlDbType.UniqueIdentifier => NpgsqlDbType.Uuid,
            SqlDbType.NVarChar or SqlDbType.VarChar => NpgsqlDbType.Varchar,
            SqlDbType.Xml => NpgsqlDbType.Xml,
            _ => throw new NotSupportedException("SqlParameter of type " + dbType + " has no PostgreSQL counterpart.")
        };
    }
}
