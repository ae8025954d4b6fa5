/*
 * Moves batches of objects into PostgreSQL through binary COPY. Table flattens objects into a
 * DataTable by reflection. StageAsync creates a temporary table inside the caller's transaction
 * and fills it via CopyAsync. UpsertAsync opens its own transaction, takes the inventory write
 * lock, stages the rows, then runs an UPDATE and an INSERT from the staged table. Type supplies
 * the column mapping to both CREATE and COPY, so the declared and written types agree.
 */
using Microsoft.EntityFrameworkCore;
using Npgsql;
using Brateria.Enterprise.Repository.Data;
using System.Data;
using System.Text.Json;

namespace Brateria.Enterprise.Repository.Helpers;

internal static class PostgresBulk
{
    /// <summary>
    /// Doubles embedded quotes, so a"b becomes "a""b".
    /// </summary>
    internal static string Quote(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

    internal static DataTable Table<T>(IEnumerable<T> rows)
    {
        var props = typeof(T).GetProperties()
            .Where(p => p.CanRead)
            .ToArray();
        var table = new DataTable();
        foreach (var prop in props)
        {
            // Nullable types are unwrapped, so int? gives an int column. Enums become int columns,
            // and other reference types except byte[] and string become string columns, because
            // the row loop writes them as JSON text.
            var type = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
            if (type.IsEnum)
            {
                type = typeof(int);
            }
            if (type != typeof(byte[]) && !type.IsValueType && type != typeof(string))
            {
                type = typeof(string);
            }
            var column = table.Columns.Add(prop.Name, type);
            if (type == typeof(DateTime))
            {
                // Matches SpecifyKind in the row loop and the "timestamp without time zone" column
                // type.
                column.DateTimeMode = DataSetDateTime.Unspecified;
            }
        }
        foreach (var row in rows)
        {
            var values = props.Select(p =>
            {
                var value = p.GetValue(row);
                // Title and MetaTitle string values are passed through
                // InventoryTitleStorage.Encode before staging.
                if (value is string text && p.Name is "Title" or "MetaTitle")
                {
                    value = InventoryTitleStorage.Encode(text);
                }
                if (value is Enum enumValue)
                {
                    value = Convert.ToInt32(enumValue);
                }
                else if (value is DateTime date)
                {
                    value = DateTime.SpecifyKind(date, DateTimeKind.Unspecified);
                }
                else if (value is not null and not string and not byte[] && !value.GetType().IsValueType)
                {
                    // Object values are serialized with the web JSON options, matching the string
                    // column chosen above.
                    value = JsonSerializer.Serialize(value, JsonSerializerOptions.Web);
                }
                // Nulls become DBNull so that DataRow.IsNull in CopyAsync detects them.
                return value ?? DBNull.Value;
            }).ToArray();
            table.Rows.Add(values);
        }
        return table;
    }

    /// <summary>
    /// Maps a column's CLR type to its SQL type name and Npgsql type. Strings get the inventory_ci
    /// collation, and any other type, such as char, throws.
    /// </summary>
    private static (string Sql, NpgsqlTypes.NpgsqlDbType Type) Type(DataColumn c)
    {
        var t = c.DataType;
        return t switch
        {
            var x when x == typeof(long) => ("bigint", NpgsqlTypes.NpgsqlDbType.Bigint),
            var x when x == typeof(int) => ("integer", NpgsqlTypes.NpgsqlDbType.Integer),
            var x when x == typeof(short) => ("smallint", NpgsqlTypes.NpgsqlDbType.Smallint),
            var x when x == typeof(bool) => ("boolean", NpgsqlTypes.NpgsqlDbType.Boolean),
            var x when x == typeof(Guid) => ("uuid", NpgsqlTypes.NpgsqlDbType.Uuid),
            var x when x == typeof(byte[]) => ("bytea", NpgsqlTypes.NpgsqlDbType.Bytea),
            var x when x == typeof(DateTime) => ("timestamp without time zone", NpgsqlTypes.NpgsqlDbType.Timestamp),
            var x when x == typeof(double) => ("double precision", NpgsqlTypes.NpgsqlDbType.Double),
            var x when x == typeof(float) => ("real", NpgsqlTypes.NpgsqlDbType.Real),
            var x when x == typeof(decimal) => ("numeric", NpgsqlTypes.NpgsqlDbType.Numeric),
            var x when x == typeof(string) => ("text COLLATE inventory_ci", NpgsqlTypes.NpgsqlDbType.Text),
            _ => throw new NotSupportedException($"Unsupported COPY column {c.ColumnName}: {c.DataType}"),
        };
    }

    internal static async Task StageAsync(SqlDbContext db, string name, DataTable table, CancellationToken ct)
    {
        // ON COMMIT DROP ties the temp table's lifetime to the transaction, so staging is refused
        // without one.
        if (db.Database.CurrentTransaction is null)
        {
            throw new InvalidOperationException("COPY staging requires a transaction.");
        }
        var cols = table.Columns.Cast<DataColumn>().ToArray();
        await using (var create = InventoryPostgres.Command(db, $"CREATE TEMP TABLE {Quote(name)} ({string.Join(',', cols.Select(c => Quote(c.ColumnName) + " " + Type(c).Sql))}) ON COMMIT DROP"))
        {
            await create.ExecuteNonQueryAsync(ct);
        }
        await CopyAsync(db, name, table, ct);
    }

    internal static async Task CopyAsync(SqlDbContext db, string name, DataTable table, CancellationToken ct)
    {
        var cols = table.Columns.Cast<DataColumn>().ToArray();
        var connection = (NpgsqlConnection)db.Database.GetDbConnection();
        // Columns are listed in DataTable order, and each row writes its values in that same
        // order.
        await using var copy = await connection.BeginBinaryImportAsync($"COPY {Quote(name)} ({string.Join(',', cols.Select(c => Quote(c.ColumnName)))}) FROM STDIN (FORMAT BINARY)", ct);
        foreach (DataRow row in table.Rows)
        {
            await copy.StartRowAsync(ct);
            foreach (var col in cols)
            {
                if (row.IsNull(col))
                {
                    await copy.WriteNullAsync(ct);
                }
                else
                {
                    await copy.WriteAsync(row[col], Type(col).Type, ct);
                }
            }
        }
        // Without this call the import is not committed.
        await copy.CompleteAsync(ct);
    }

    /// <summary>Inserts new rows and updates existing ones, keeping stored values where a staged one is null.</summary>
    internal static Task UpsertAsync(SqlDbContext db, string tableName, DataTable data, string[] keys, CancellationToken cancellationToken)
        => UpsertAsync(db, tableName, data, keys, true, true, true, cancellationToken);

    internal static async Task UpsertAsync(SqlDbContext db, string tableName, DataTable data, string[] keys, bool preserve, bool insert, bool update, CancellationToken ct)
    {
        // With no rows, no transaction, lock or SQL is created.
        if (data.Rows.Count == 0)
        {
            return;
        }
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        // The lock is taken before staging, so the lease check and both statements run under it.
        await InventoryWriteLock.AcquireAsync(db, ct);
        await StageAsync(db, "enrichment", data, ct);
        if (data.Columns.Contains("DocumentId"))
        {
            // DocumentId values are cast to long, and each distinct id is checked once.
            InventoryWriteLock.RequireUnleased(db, data.Rows.Cast<DataRow>().Select(r => (long)r["DocumentId"]).Distinct().ToArray());
        }
        var cols = data.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToArray();
        // Keys and CreatedAt are excluded from the SET list, so an update never rewrites a row's
        // creation time.
        var changed = cols.Except(keys).Where(x => x != "CreatedAt").ToArray();
        // DISTINCT ON the keys keeps at most one staged row per key, so each target row matches
        // one source row.
        var source = $"(SELECT DISTINCT ON ({string.Join(',', keys.Select(Quote))}) * FROM enrichment ORDER BY {string.Join(',', keys.Select(Quote))})";
        var join = string.Join(" AND ", keys.Select(k => "d." + Quote(k) + "=s." + Quote(k)));
        // If a staged UpdatedAt is null, the current UTC time is used. ExtractedAt and ExportedAt
        // fall back to the stored value, then to the current time. Otherwise, a null falls back to
        // the stored value when preserve is set, and State always does.
        string Value(string c) => c switch
        {
            "UpdatedAt" => "COALESCE(s." + Quote(c) + ",timezone('UTC',clock_timestamp()))",
            "ExtractedAt" or "ExportedAt" => "COALESCE(s." + Quote(c) + ",d." + Quote(c) + ",timezone('UTC',clock_timestamp()))",
            _ when preserve || c == "State" => "COALESCE(s." + Quote(c) + ",d." + Quote(c) + ")",
            _ => "s." + Quote(c),
        };
        // When update is false the SQL starts empty, so only the insert runs.
        var sql = update ? $"UPDATE {Quote(tableName)} d SET {string.Join(',', changed.Select(c => Quote(c) + "=" + Value(c)))} FROM {source} s WHERE {join};" : "";
        if (insert)
        {
            // The INSERT runs after the UPDATE in the same command, so keys that were just updated
            // already exist and NOT EXISTS skips them. Null timestamp columns default to the
            // current UTC time.
            sql += $" INSERT INTO {Quote(tableName)} ({string.Join(',', cols.Select(Quote))}) SELECT {string.Join(',', cols.Select(col => col is "CreatedAt" or "UpdatedAt" or "ExtractedAt" or "ExportedAt" or "AddedAt" or "ChangedAt" ? "COALESCE(s." + Quote(col) + ",timezone('UTC',clock_timestamp()))" : "s." + Quote(col)))} FROM {source} s WHERE NOT EXISTS(SELECT 1 FROM {Quote(tableName)} d WHERE {join});";
        }
        await using (var cmd = InventoryPostgres.Command(db, sql))
        {
            await cmd.ExecuteNonQueryAsync(ct);
        }
        await tx.CommitAsync(ct);
        // Clears tracked entities, because the raw SQL changed rows that EF Core does not see.
        db.ChangeTracker.Clear();
    }
}
