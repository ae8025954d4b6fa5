/*
 * Names six lookup database backends with fixed values zero to five.
 */
namespace Brateria.Enterprise.Scripting.Objects
{

    public enum LookupDatabaseTypes
    {
        Odbc = 0,
        SqlServer = 1,
        Oracle = 2,
        File = 3,
        PostgreSql = 4,
        MySql = 5
    }
}
