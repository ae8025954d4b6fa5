/*
 * Recomputes a SHA-256 content hash for each inventory folder and stores it on the folder row.
 * CalculateAsync holds a database-wide advisory lock for the whole run. It takes a highest folder
 * Id as a snapshot, then walks folders in Id order in batches of 128, passing each to
 * CalculateFolderAsync in its own short transaction. That method checks the folder's hierarchy,
 * hashes the sorted document hashes of its subtree and writes the result. LogEqualContentsAsync
 * then reports groups of folders that share a hash, and all commands go through Command on the
 * context's single open connection.
 */
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Npgsql;
using Brateria.Enterprise.Repository.Data;
using Brateria.Enterprise.Repository.Helpers;
using Brateria.Enterprise.Repository.Workflows;
using NpgsqlTypes;
namespace Brateria.Enterprise.Repository.Services;
public sealed class FolderContentHashService(SqlDbContext db)
{
    private readonly SqlDbContext _db = db;
    /// <summary>
    /// Key for the session-level advisory lock that lets only one run at a time work on this
    /// database. Runs in other processes are blocked as well.
    /// </summary>
    private const long RunLock = 641987226035;
    private const string Tree = "WITH RECURSIVE subtree AS (\r\n    SELECT \"Id\", \"ParentDocumentFolderId\", \"InventorySourceId\" FROM \"DocumentFolders\" WHERE \"Id\"=@id\r\n    UNION SELECT f.\"Id\", f.\"ParentDocumentFolderId\", f.\"InventorySourceId\"\r\n    FROM \"DocumentFolders\" f JOIN subtree s ON f.\"ParentDocumentFolderId\"=s.\"Id\"\r\n), ancestors AS (\r\n    SELECT \"Id\", \"ParentDocumentFolderId\", \"InventorySourceId\" FROM \"DocumentFolders\" WHERE \"Id\"=@id\r\n    UNION SELECT f.\"Id\", f.\"ParentDocumentFolderId\", f.\"InventorySourceId\"\r\n    FROM \"DocumentFolders\" f JOIN ancestors a ON f.\"Id\"=a.\"ParentDocumentFolderId\"\r\n), nodes AS (SELECT * FROM subtree UNION SELECT * FROM ancestors)";
    public async Task<FolderHashRunResult> CalculateAsync(FolderHashCalculationMode mode, Action<FolderHashRunResult>? progress = null, Action<string>? log = null, CancellationToken cancellationToken = default, long? sourceId = null, IReadOnlyCollection<long>? folderIds = null)
    {
        if (!Enum.IsDefined(mode)) throw new ArgumentOutOfRangeException(nameof(mode));
        if (!_db.Database.IsNpgsql()) throw new NotSupportedException("Folderinhoudshashes vereisen PostgreSQL.");
        // Each folder commits its own transaction, so a caller's transaction would conflict with
        // BeginTransactionAsync.
        if (_db.Database.CurrentTransaction is not null) throw new InvalidOperationException("Folderberekening beheert eigen transacties.");
        var timer = Stopwatch.StartNew();
        var total = new FolderHashRunResult(0, 0, 0, 0, 0, 0, TimeSpan.Zero);
        var locked = false;
        long? activeId = null;
        // The connection is opened explicitly so EF keeps it open for the whole run. The advisory
        // lock belongs to this session and would be lost if the connection were closed between
        // commands.
        await _db.Database.OpenConnectionAsync(cancellationToken);
        NpgsqlCommand command;
        try
        {
            command = Command($"SELECT pg_try_advisory_lock({RunLock})");
            // The try variant returns false at once instead of waiting for another run.
            try { locked = (bool)(await command.ExecuteScalarAsync(cancellationToken))!; }
            finally { await command.DisposeAsync(); }
            if (!locked) throw new InvalidOperationException("Er loopt al een folderhashberekening voor deze Inventory-database.");
            if (mode == FolderHashCalculationMode.Missing) log?.Invoke("Alleen ontbrekende folderhashes: bestaande hashes worden NIET opnieuw gecontroleerd. Kies na inhoudswijzigingen alle folderhashes herberekenen.");
            // Non-positive and duplicate ids are dropped, and a null or empty collection means all
            // folders. If no id is left, an empty array is kept and the batch query then matches
            // no folder.
            var selected = folderIds is { Count: > 0 } ? folderIds.Where(id => id > 0).Distinct().ToArray() : null;
            if (selected is not null)
            {
                command = Command("SELECT count(*) FROM \"DocumentFolders\" WHERE \"Id\"=ANY(@selected) AND (@source IS NULL OR \"InventorySourceId\"=@source)");
                // The ids are distinct, so a count equal to the array length means every selected
                // folder exists and belongs to the source.
                try { Scope(command, sourceId, selected); if ((long)(await command.ExecuteScalarAsync(cancellationToken))! != selected.Length) throw new InvalidOperationException("One or more selected folders do not belong to the inventory source."); }
                finally { await command.DisposeAsync(); }
            }
            var maxId = 0L;
            // The highest Id is read under the inventory write lock, and that transaction is
            // committed immediately. Folders inserted later fall outside @max and are neither
            // hashed nor reported.
            await using (var tx = await _db.Database.BeginTransactionAsync(cancellationToken))
            {
                await InventoryWriteLock.AcquireAsync(_db, cancellationToken);
                command = Command("SELECT COALESCE(max(\"Id\"),0) FROM \"DocumentFolders\"");
                try { maxId = (long)(await command.ExecuteScalarAsync(cancellationToken))!; await tx.CommitAsync(cancellationToken); }
                finally { await command.DisposeAsync(); }
            }
            var after = 0L;
            // Keyset paging: each batch starts after the last Id of the previous batch, and an
            // empty batch ends the loop. These reads run outside any transaction.
            while (true)
            {
                var ids = new List<long>(128);
                command = Command("SELECT \"Id\" FROM \"DocumentFolders\" WHERE \"Id\">@after AND \"Id\"<=@max\r\n    AND (@source IS NULL OR \"InventorySourceId\"=@source) AND (@selected IS NULL OR \"Id\"=ANY(@selected))\r\nORDER BY \"Id\" LIMIT 128");
                try
                {
                    command.Parameters.AddWithValue("after", after);
                    command.Parameters.AddWithValue("max", maxId);
                    Scope(command, sourceId, selected);
                    await using var reader = await command.ExecuteReaderAsync(cancellationToken);
                    while (await reader.ReadAsync(cancellationToken)) ids.Add(reader.GetInt64(0));
                }
                finally { await command.DisposeAsync(); }
                if (ids.Count == 0) break;
                foreach (var id in ids)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Recorded so the failure log can name the folder that was being processed.
                    activeId = id;
                    var result = await CalculateFolderAsync(id, mode, log, cancellationToken);
                    // Viewed grows for every folder, including early returns, while the other
                    // counts come from the folder's result.
                    total = total with { Viewed = total.Viewed + 1, Calculated = total.Calculated + result.Calculated, Changed = total.Changed + result.Changed, Skipped = total.Skipped + result.Skipped, Incomplete = total.Incomplete + result.Incomplete, Elapsed = timer.Elapsed };
                    activeId = null;
                    progress?.Invoke(total);
                }
                after = ids[^1];
            }
            await LogEqualContentsAsync(maxId, mode, log, cancellationToken);
            total = total with { Elapsed = timer.Elapsed };
            log?.Invoke($"Folderhashberekening voltooid: {total}. Gewijzigd telt gewijzigde inhoudshashes; ook onvolledige berekeningen krijgen een berekendatum.");
            return total;
        }
        catch (Exception ex)
        {
            // Cancellation is logged but not counted as a failure, and the original exception is
            // rethrown.
            total = total with { Failed = total.Failed + (ex is OperationCanceledException ? 0 : 1), Elapsed = timer.Elapsed };
            log?.Invoke($"Folderhashberekening gestopt; folder={activeId?.ToString() ?? "-"}; {ex.GetType().Name}: {ex.Message}. {total}");
            throw;
        }
        finally
        {
            // Unlocking ignores the run's token, so a cancelled run still releases the lock. The
            // inner finally closes the connection even if the unlock fails.
            try { if (locked) { command = Command($"SELECT pg_advisory_unlock({RunLock})"); try { await command.ExecuteScalarAsync(CancellationToken.None); } finally { await command.DisposeAsync(); } } }
            finally { await _db.Database.CloseConnectionAsync(); }
        }
    }

    /// <summary>
    /// Works in one ReadCommitted transaction per folder under the inventory write lock. Hierarchy
    /// or document problems store a null hash but still set the calculation time.
    /// </summary>
    private async Task<FolderHashRunResult> CalculateFolderAsync(long id, FolderHashCalculationMode mode, Action<string>? log, CancellationToken ct)
    {
        await using var tx = await _db.Database.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);
        await InventoryWriteLock.AcquireAsync(_db, ct);
        NpgsqlCommand command;
        byte[]? old;
        command = Command("SELECT \"ContentHash\" FROM \"DocumentFolders\" WHERE \"Id\"=@id", id);
        // If the folder row has disappeared, the method returns before any write, and disposing
        // the transaction rolls it back.
        try { await using var reader = await command.ExecuteReaderAsync(ct); if (!await reader.ReadAsync(ct)) return new(0,0,0,1,0,0,default); old = reader.IsDBNull(0) ? null : (byte[])reader[0]; }
        finally { await command.DisposeAsync(); }
        if (mode == FolderHashCalculationMode.Missing && old is not null) return new(0,0,0,1,0,0,default);
        var invalid = false;
        // Yields one row for each node in the subtree or ancestor chain whose parent is missing or
        // belongs to another source. It adds one more row if no ancestor has a null parent, which
        // covers a cycle or a broken chain.
        command = Command(Tree + "SELECT n.\"Id\", n.\"ParentDocumentFolderId\", 'ontbrekende ouder of bronoverschrijdende koppeling'\r\nFROM nodes n LEFT JOIN \"DocumentFolders\" p ON p.\"Id\"=n.\"ParentDocumentFolderId\"\r\nWHERE n.\"ParentDocumentFolderId\" IS NOT NULL AND (p.\"Id\" IS NULL OR p.\"InventorySourceId\"<>n.\"InventorySourceId\")\r\nUNION ALL SELECT @id, NULL::bigint, 'cyclische of onvolledige ouderketen'\r\nWHERE NOT EXISTS (SELECT 1 FROM ancestors WHERE \"ParentDocumentFolderId\" IS NULL)", id);
        try
        {
            await using var reader = await command.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct)) { invalid = true; log?.Invoke($"Folder {id}: ongeldige hiërarchie; folder={reader.GetInt64(0)}, ouder={(reader.IsDBNull(1)?"NULL":reader.GetInt64(1))}: {reader.GetString(2)}."); }
        }
        finally { await command.DisposeAsync(); }
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Only top-level documents are read. Ordering by Hash and then Id makes the digest depend
        // on the multiset of document hashes, not on folder layout, and duplicate documents count
        // twice.
        command = Command(Tree + "SELECT d.\"Id\", d.\"DocumentFolderId\", d.\"Hash\", d.\"InventorySourceId\"=s.\"InventorySourceId\" AS same_source\r\nFROM \"Documents\" d JOIN subtree s ON s.\"Id\"=d.\"DocumentFolderId\"\r\nWHERE d.\"ParentDocumentId\" IS NULL ORDER BY d.\"Hash\", d.\"Id\"", id);
        byte[]? digest;
        try
        {
            await using var reader = await command.ExecuteReaderAsync(CommandBehavior.SequentialAccess, ct);
            while (await reader.ReadAsync(ct))
            {
                var document = reader.GetInt64(0); var folder = reader.GetInt64(1); var value = reader.IsDBNull(2) ? null : (byte[])reader[2]; var sameSource = reader.GetBoolean(3);
                // A valid document hash is exactly 32 bytes and shares its folder's source. After
                // the first problem, appending stops but reading continues, so every problem is
                // logged.
                if (value is null || value.Length != 32 || !sameSource) { invalid = true; log?.Invoke($"Folder {id}: onvolledig; document={document}, folder={folder}, hashbytes={value?.Length.ToString() ?? "NULL"}, bronkoppeling={(sameSource ? "geldig" : "ongeldig")}."); }
                else if (!invalid) hash.AppendData(value);
            }
        }
        finally { await command.DisposeAsync(); }
        // A subtree without documents still gets a digest, the SHA-256 of no input.
        digest = invalid ? null : hash.GetHashAndReset();
        // Null to digest counts as changed, digest to null counts as changed, and null to null
        // does not. Two digests count as changed only if their bytes differ.
        var changed = old is null ? digest is not null : digest is null || !old.AsSpan().SequenceEqual(digest);
        // clock_timestamp gives the actual write time rather than the transaction start time.
        command = Command("UPDATE \"DocumentFolders\" SET \"ContentHash\"=@hash, \"ContentHashCalculatedAt\"=clock_timestamp() WHERE \"Id\"=@id", id);
        // The explicit Bytea type keeps the parameter typed when the value is DBNull.
        try { command.Parameters.Add(new() { ParameterName = "hash", NpgsqlDbType = NpgsqlDbType.Bytea, Value = (object?)digest ?? DBNull.Value }); await command.ExecuteNonQueryAsync(ct); }
        finally { await command.DisposeAsync(); }
        await tx.CommitAsync(ct);
        return new(0,invalid?0:1,changed?1:0,0,invalid?1:0,0,default);
    }
    /// <summary>
    /// Does nothing without a log callback. Rows are sorted by hash, so a header is written once
    /// per group that has more than one folder up to maxId.
    /// </summary>
    private async Task LogEqualContentsAsync(long maxId, FolderHashCalculationMode mode, Action<string>? log, CancellationToken ct)
    {
        if (log is null) return;
        NpgsqlCommand command = Command("WITH groups AS (SELECT \"ContentHash\" FROM \"DocumentFolders\" WHERE \"Id\"<=@max AND \"ContentHash\" IS NOT NULL\r\n    GROUP BY \"ContentHash\" HAVING count(*)>1)\r\nSELECT f.\"ContentHash\", f.\"Id\", s.\"Id\", s.\"Name\", COALESCE(NULLIF(s.\"Location\",''), s.\"SourceIdentifier\"), f.\"RelativePath\"\r\nFROM \"DocumentFolders\" f JOIN groups g ON g.\"ContentHash\"=f.\"ContentHash\"\r\n    JOIN \"InventorySources\" s ON s.\"Id\"=f.\"InventorySourceId\" WHERE f.\"Id\"<=@max\r\nORDER BY f.\"ContentHash\", s.\"Id\", f.\"Id\"");
        try
        {
            command.Parameters.AddWithValue("max", maxId);
            await using var reader = await command.ExecuteReaderAsync(ct);
            string? previous = null;
            // Used to label groups whose folders contained no documents.
            var empty = Convert.ToHexString(SHA256.HashData(ReadOnlySpan<byte>.Empty));
            while(await reader.ReadAsync(ct))
            {
                var h=Convert.ToHexString((byte[])reader[0]);
                if(h!=previous)
                {
                    log(
                        $"Gelijke folderinhoud; SHA-256={h}; {(h==empty?"lege folders":"niet-lege inhoud")}"
                        +(mode==FolderHashCalculationMode.Missing?"; bestaande hashes niet opnieuw gecontroleerd":"")+".");
                    previous=h;
                }
                // Joins the source Location, or SourceIdentifier when Location is empty, to the
                // relative path. For example, "X:\root\" and "a\b" become "X:\root\a\b".
                var path=reader.GetString(4).TrimEnd('\\','/')+"\\"+reader.GetString(5);
                log($"  SHA-256={h}; bron={reader.GetInt64(2)} ({reader.GetString(3)}); folder={reader.GetInt64(1)}; pad={path}");
            }
        }
        finally { await command.DisposeAsync(); }
    }
    private NpgsqlCommand Command(string sql, long? id = null)
    {
        // Binds the command to the context's connection and current transaction, which is null
        // between folder transactions. The timeout is the context's value, or 30 seconds when it
        // has none.
        var command = new NpgsqlCommand(sql, (NpgsqlConnection)_db.Database.GetDbConnection(), (NpgsqlTransaction?)_db.Database.CurrentTransaction?.GetDbTransaction()) { CommandTimeout = _db.Database.GetCommandTimeout() ?? 30 };
        if (id is { } value) command.Parameters.AddWithValue("id", value);
        return command;
    }
    private static void Scope(NpgsqlCommand command, long? source, long[]? selected)
    {
        command.Parameters.Add(new() { ParameterName = "source", NpgsqlDbType = NpgsqlDbType.Bigint, Value = (object?)source ?? DBNull.Value });
        command.Parameters.Add(new() { ParameterName = "selected", NpgsqlDbType = NpgsqlDbType.Array | NpgsqlDbType.Bigint, Value = (object?)selected ?? DBNull.Value });
    }
}
