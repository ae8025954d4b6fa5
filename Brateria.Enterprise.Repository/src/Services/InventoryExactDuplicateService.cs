/*
 * Recomputes exact-duplicate links for Inventory documents in PostgreSQL. Among documents sharing
 * a 32-byte hash, the lowest Id is canonical and the others point to it. RecalculateAffectedAsync
 * runs inside the caller's transaction for given hashes and ids. RecalculateAllAsync pages through
 * every valid hash and then every document without one, committing each batch separately while
 * holding a session advisory lock. Both paths reach UpdateAsync, which first previews counts and
 * refuses leased rows, then applies only the rows whose values differ.
 */
using System.Diagnostics;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Npgsql;
using NpgsqlTypes;
using Brateria.Enterprise.Repository.Data;
using Brateria.Enterprise.Repository.Helpers;

namespace Brateria.Enterprise.Repository.Services;

/// <summary>
/// Counts are summed across batches by Add; Elapsed is the running time of the whole call.
/// </summary>
public sealed record ExactDuplicateProgress(long Groups, long Documents, long Changed,
    long MissingHashes, TimeSpan Elapsed);

public sealed class InventoryExactDuplicateService(SqlDbContext context)
{
    /// <summary>
    /// Key for a session-level advisory lock, so that only one full rebuild runs per database at a
    /// time.
    /// </summary>
    private const long RebuildLock = 641987226034L;
    /// <summary>
    /// Shared CTE prefix where groups finds MIN Id per requested hash. For example, if ids 5, 9 and
    /// 12 share a hash, 5 gets exact NULL and 9 and 12 get exact 5 with duplicate true. A canonical
    /// row stays a duplicate only when IsTextDuplicateOfId is set. Listed ids with a null or
    /// wrong-length hash get exact NULL and missing true. changes keeps rows that differ, using IS
    /// DISTINCT FROM so that NULLs compare correctly.
    /// </summary>
    private const string Desired = """
WITH groups AS (
    SELECT "Hash", MIN("Id") AS canonical FROM "Documents"
    WHERE "Hash" = ANY(@hashes) GROUP BY "Hash"
), desired AS (
    SELECT d."Id", CASE WHEN d."Id" <> g.canonical THEN g.canonical END AS exact,
        (d."Id" <> g.canonical OR d."IsTextDuplicateOfId" IS NOT NULL) AS duplicate, false AS missing
    FROM "Documents" d JOIN groups g ON d."Hash" = g."Hash"
    UNION ALL
    SELECT d."Id", NULL::bigint,
        CASE WHEN d."IsTextDuplicateOfId" IS NOT NULL THEN true ELSE NULL::boolean END, true
    FROM "Documents" d WHERE d."Id" = ANY(@ids)
        AND (d."Hash" IS NULL OR octet_length(d."Hash") <> 32)
), changes AS (
    SELECT w.* FROM desired w JOIN "Documents" d ON d."Id" = w."Id"
    WHERE d."IsExactDuplicateOfId" IS DISTINCT FROM w.exact OR d."IsDuplicate" IS DISTINCT FROM w.duplicate
)
""";

    public async Task<ExactDuplicateProgress> RecalculateAffectedAsync(IEnumerable<byte[]> hashes,
        IReadOnlyCollection<long> documentIds, CancellationToken ct = default)
    {
        // Without the caller's transaction, the write lock and the update would not be held
        // together.
        if (context.Database.CurrentTransaction is null)
            throw new InvalidOperationException("Exact duplicate updates require the Inventory update transaction.");
        await InventoryWriteLock.AcquireAsync(context, ct).ConfigureAwait(false);
        // Distinct on byte[] compares references, so hashes are deduplicated through ordinal hex
        // strings and decoded back. Null entries and entries that are not 32 bytes are dropped.
        var deduplicated = hashes.Where(h => h is { Length: 32 })
            .Select(h => Convert.ToHexString(h)).Distinct(StringComparer.Ordinal)
            .Select(Convert.FromHexString).ToArray();
        return await UpdateAsync(deduplicated, documentIds.Distinct().ToArray(), ct).ConfigureAwait(false);
    }

    public async Task<ExactDuplicateProgress> RecalculateAllAsync(Action<ExactDuplicateProgress>? progress = null,
        CancellationToken ct = default)
    {
        // Each batch begins and commits its own transaction, so an existing one is rejected.
        if (context.Database.CurrentTransaction is not null)
            throw new InvalidOperationException("A full duplicate rebuild manages its own transactions.");
        var timer = Stopwatch.StartNew();
        var total = new ExactDuplicateProgress(0, 0, 0, 0, TimeSpan.Zero);
        var acquired = false;
        // The connection is opened explicitly so that the session advisory lock and every batch
        // share one connection.
        await context.Database.OpenConnectionAsync(ct).ConfigureAwait(false);
        try
        {
            // The try variant returns false at once instead of waiting for a running rebuild.
            await using (var command = Command($"SELECT pg_try_advisory_lock({RebuildLock})"))
                acquired = (bool)(await command.ExecuteScalarAsync(ct).ConfigureAwait(false))!;
            if (!acquired)
                throw new InvalidOperationException("An exact duplicate rebuild is already running for this Inventory database.");
            progress?.Invoke(total);
            // Keyset paging over distinct hashes in bytea order, 128 per batch, starting after the
            // last hash seen.
            byte[]? last = null;
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                var hashes = new List<byte[]>();
                await using (var command = Command("""
SELECT DISTINCT "Hash" FROM "Documents"
WHERE octet_length("Hash") = 32 AND (@after IS NULL OR "Hash" > @after)
ORDER BY "Hash" LIMIT 128
"""))
                {
                    // The explicit Bytea type lets the NULL on the first page be typed for the
                    // @after IS NULL test.
                    command.Parameters.Add(new("after", NpgsqlDbType.Bytea) { Value = last ?? (object)DBNull.Value });
                    await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
                    while (await reader.ReadAsync(ct).ConfigureAwait(false)) hashes.Add((byte[])reader[0]);
                }
                if (hashes.Count == 0) break;
                // Each batch commits on its own, so cancellation leaves earlier batches applied.
                var result = await BatchAsync(hashes.ToArray(), [], ct).ConfigureAwait(false);
                last = hashes[^1];
                total = Add(total, result, timer.Elapsed);
                progress?.Invoke(total);
            }
            // Second pass: documents with a null or wrong-length hash, paged by Id 1024 at a time.
            long lastId = 0;
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                var ids = new List<long>();
                await using (var command = Command("""
SELECT "Id" FROM "Documents" WHERE "Id" > @after
    AND ("Hash" IS NULL OR octet_length("Hash") <> 32) ORDER BY "Id" LIMIT 1024
"""))
                {
                    command.Parameters.AddWithValue("after", lastId);
                    await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
                    while (await reader.ReadAsync(ct).ConfigureAwait(false)) ids.Add(reader.GetInt64(0));
                }
                if (ids.Count == 0) break;
                var result = await BatchAsync([], ids.ToArray(), ct).ConfigureAwait(false);
                lastId = ids[^1];
                total = Add(total, result, timer.Elapsed);
                progress?.Invoke(total);
            }
            return total with { Elapsed = timer.Elapsed };
        }
        finally
        {
            // Unlocking ignores cancellation, and the inner finally still closes the connection if
            // unlocking throws.
            try
            {
                if (acquired)
                {
                    await using var command = Command($"SELECT pg_advisory_unlock({RebuildLock})");
                    await command.ExecuteScalarAsync(CancellationToken.None).ConfigureAwait(false);
                }
            }
            finally { await context.Database.CloseConnectionAsync().ConfigureAwait(false); }
        }
    }

    private async Task<ExactDuplicateProgress> BatchAsync(byte[][] hashes, long[] ids, CancellationToken ct)
    {
        // The write lock is taken after the batch transaction begins, the order
        // RecalculateAffectedAsync expects from its caller.
        var transaction = await context.Database.BeginTransactionAsync(
            System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            await InventoryWriteLock.AcquireAsync(context, ct).ConfigureAwait(false);
            var result = await UpdateAsync(hashes, ids, ct).ConfigureAwait(false);
            await transaction.CommitAsync(ct).ConfigureAwait(false);
            return result;
        }
        finally { await transaction.DisposeAsync(); }
    }

    private async Task<ExactDuplicateProgress> UpdateAsync(byte[][] hashes, long[] ids, CancellationToken ct)
    {
        var stopwatch = Stopwatch.StartNew();
        // Preview counts cover groups, desired rows (including unchanged ones), rows missing a
        // hash, and the lowest leased Id among rows about to change.
        await using var preview = Command(Desired + """
SELECT (SELECT count(*) FROM groups), (SELECT count(*) FROM desired),
    (SELECT count(*) FROM desired WHERE missing),
    (SELECT min(l."DocumentId") FROM "DocumentProcessingLeases" l JOIN changes c ON c."Id" = l."DocumentId")
""", hashes, ids);
        await using var reader = await preview.ExecuteReaderAsync(ct).ConfigureAwait(false);
        // An aggregate-only SELECT always returns exactly one row.
        await reader.ReadAsync(ct).ConfigureAwait(false);
        var groups = reader.GetInt64(0);
        var documents = reader.GetInt64(1);
        var missing = reader.GetInt64(2);
        if (!reader.IsDBNull(3))
            throw new InvalidOperationException($"Exact duplicate update cannot change leased Inventory document {reader.GetInt64(3)}. Release its claim and retry the flow.");
        // The reader must be closed before another command runs on the same connection.
        await reader.DisposeAsync();
        await using var update = Command(Desired + """
UPDATE "Documents" d SET "IsExactDuplicateOfId" = c.exact, "IsDuplicate" = c.duplicate
FROM changes c WHERE d."Id" = c."Id"
""", hashes, ids);
        // changed counts only rows actually updated, while documents counts every row considered.
        var changed = await update.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        return new(groups, documents, changed, missing, stopwatch.Elapsed);
    }

    /// <summary>
    /// Binds to the EF connection and any current transaction so that commands join it. The timeout
    /// falls back to 30 seconds.
    /// </summary>
    private NpgsqlCommand Command(string sql, byte[][]? hashes = null, long[]? ids = null)
    {
        var command = new NpgsqlCommand(sql, (NpgsqlConnection)context.Database.GetDbConnection(),
            (NpgsqlTransaction?)context.Database.CurrentTransaction?.GetDbTransaction())
        { CommandTimeout = context.Database.GetCommandTimeout() ?? 30 };
        if (hashes is not null) command.Parameters.Add(new("hashes", NpgsqlDbType.Array | NpgsqlDbType.Bytea) { Value = hashes });
        if (ids is not null) command.Parameters.AddWithValue("ids", NpgsqlDbType.Array | NpgsqlDbType.Bigint, ids);
        return command;
    }
    /// <summary>
    /// Sums counts and replaces elapsed with the running total instead of adding batch times.
    /// </summary>
    private static ExactDuplicateProgress Add(ExactDuplicateProgress a, ExactDuplicateProgress b, TimeSpan elapsed) =>
        new(a.Groups + b.Groups, a.Documents + b.Documents, a.Changed + b.Changed,
            a.MissingHashes + b.MissingHashes, elapsed);
}
