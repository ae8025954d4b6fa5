/*
 * Flattens an exception and all its nested exceptions, depth first, into one line joined by " -->
 * ". PostgreSQL errors add their SQLSTATE and any non-empty schema, table, column and constraint
 * names ahead of the server message.
 */
using Npgsql;
using System.Data.Common;

namespace Brateria.Enterprise.Activities.Inventory.Services;

public static class InventoryExceptionDiagnostics
{
    public static string Describe(Exception exception)
    {
        var messages = new List<string>();
        AppendException(exception, messages);
        return string.Join(" --> ", messages);
    }
    private static void AppendException(Exception error, List<string> messages)
    {
        if (error is PostgresException pg)
        {
            var context = new List<string> { "SQLSTATE " + pg.SqlState };
            if (!string.IsNullOrEmpty(pg.SchemaName)) context.Add("schema=" + pg.SchemaName);
            if (!string.IsNullOrEmpty(pg.TableName)) context.Add("table=" + pg.TableName);
            if (!string.IsNullOrEmpty(pg.ColumnName)) context.Add("column=" + pg.ColumnName);
            if (!string.IsNullOrEmpty(pg.ConstraintName)) context.Add("constraint=" + pg.ConstraintName);
            messages.Add("PostgreSQL [" + string.Join(", ", context) + "]: " + pg.MessageText);
        }
        else messages.Add(error.GetType().Name + ": " + error.Message);
        // An AggregateException recurses into every inner exception, because its InnerException
        // property only gives the first one.
        if (error is AggregateException aggregate) foreach (var child in aggregate.InnerExceptions) AppendException(child, messages);
        else if (error.InnerException is not null) AppendException(error.InnerException, messages);
    }
}
