using Brateria.Enterprise.Common;

namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// Connection to a relational database (SQL Server, Oracle, ODBC...) and the table to read.
/// </summary>
public interface IRelationalDataBaseSettings
{
    string ConnectionString { get; set; }

    RelationalDbTypes DbType { get; set; }

    OracleConnectionTypes OracleConnectionType { get; set; }

    string OracleSchema { get; set; }

    string Table { get; set; }
}
