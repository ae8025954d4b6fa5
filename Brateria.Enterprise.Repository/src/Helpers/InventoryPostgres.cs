/*
 * Claims batches of documents in PostgreSQL for processing, moves them to a new step and state,
 * and optionally leases them. ClaimAsync opens a transaction, takes the Inventory write lock, and
 * then runs one SQL statement that selects, updates, leases and audits the rows. Command binds raw
 * Npgsql commands to the connection and transaction that Entity Framework already holds, so this
 * raw SQL joins EF work. Result turns a loaded document into a result, and RequireLeaseAsync
 * checks that a completion still holds a valid lease for every id.
 */
using System.Collections.Frozen;
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using NpgsqlTypes;
using Brateria.Enterprise.Repository.Data;
using Brateria.Enterprise.Repository.Entities;
using static Brateria.Enterprise.Repository.Helpers.InventoryPostgres;

namespace Brateria.Enterprise.Repository.Helpers;

internal static class InventoryPostgres
{
    /// <summary>
    /// clock_timestamp gives the actual time of each call rather than the transaction start, stored
    /// as UTC.
    /// </summary>
    internal const string Now = "timezone('UTC',clock_timestamp())";
    /// <summary>
    /// Shares the DbContext connection and current transaction, if any, so the command runs inside
    /// ClaimAsync's transaction; the timeout falls back to 120 seconds when EF has none set.
    /// </summary>
    internal static Npgsql.NpgsqlCommand Command(SqlDbContext db, string sql)
    {
        var c = new Npgsql.NpgsqlCommand(sql, (Npgsql.NpgsqlConnection)db.Database.GetDbConnection(), (Npgsql.NpgsqlTransaction?)db.Database.CurrentTransaction?.GetDbTransaction());
        c.CommandTimeout = db.Database.GetCommandTimeout() ?? 120; return c;
    }
    internal static void Add(this Npgsql.NpgsqlCommand command, string name, NpgsqlDbType type, object? value) =>
        command.Parameters.AddWithValue(name, type, value ?? DBNull.Value);

    /// <summary>
    /// Returns the claimed ids in the chosen order, or an empty array when nothing matches or take
    /// is 0 (LIMIT 0).
    /// </summary>
    internal static async Task<long[]> ClaimAsync(SqlDbContext db, long source, long target,
        int take, bool smallest, DocumentState state, DocumentState claimedState,
        IReadOnlyCollection<string>? extensions, IReadOnlyCollection<long>? sources, IReadOnlyCollection<InventorySourceType>? types,
        string? actor, string? note, int? stats, InventoryLeaseOptions? lease, CancellationToken ct)
    {
        if (take is < 0 or > 10_000) throw new ArgumentOutOfRangeException(nameof(take));
        if (state == DocumentState.Processing) throw new ArgumentException("Processing documents cannot be claimed again.");
        lease?.Validate();
        var tx = await db.Database.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);
        try
        {
            // The lock serializes claims with other Inventory writers until commit or rollback.
            await InventoryWriteLock.AcquireAsync(db, ct);
            // Runs RecoverExpired under the same lock before the pick, and only when the caller
            // asks for a lease.
            if (lease is not null) InventoryLeaseSql.RecoverExpired(db);
            // Smallest-first sorts by FileSize and breaks ties by Id, so the order is stable.
            var order = smallest ? "d.\"FileSize\",d.\"Id\"" : "d.\"Id\"";
            // picked is materialized so it is evaluated once; SKIP LOCKED passes over rows that
            // other transactions hold, and leased documents are left out. leased inserts nothing
            // when @token is NULL. The final SELECT sorts again because RETURNING order is not
            // defined.
            await using var cmd = Command(db, $"""
WITH picked AS MATERIALIZED (
  SELECT d."Id" FROM "Documents" d JOIN "InventorySources" src ON src."Id"=d."InventorySourceId"
  WHERE d."ProcessStepId"=@source AND d."State"=@state
    AND NOT EXISTS(SELECT 1 FROM "DocumentProcessingLeases" l WHERE l."DocumentId"=d."Id")
    AND (@extensions IS NULL OR lower(d."Extension" COLLATE "C")=ANY(@extensions))
    AND (@sources IS NULL OR d."InventorySourceId"=ANY(@sources))
    AND (@types IS NULL OR src."SourceType"=ANY(@types))
  ORDER BY {order} LIMIT @take FOR UPDATE OF d SKIP LOCKED),
changed AS (
  UPDATE "Documents" d SET "ProcessStepId"=@target,"State"=@claimed,"UpdatedAt"={Now}
  FROM picked p WHERE d."Id"=p."Id" RETURNING d."Id"),
leased AS (
  INSERT INTO "DocumentProcessingLeases"("DocumentId","Token","Owner","ExpiresAt","SourceProcessStepId","SourceState","TargetProcessStepId")
  SELECT "Id",@token,@owner,{Now}+@duration,@source,@state,@target FROM changed WHERE @token IS NOT NULL),
audited AS (
  INSERT INTO "DocumentStatusHistories"("DocumentId","StatsProcessId","FromProcessStepId","FromState","ToProcessStepId","ToState","Note","ChangedBy","ChangedAt")
  SELECT "Id",@stats,@source,@state,@target,@claimed,@note,@actor,{Now} FROM changed)
SELECT c."Id" FROM changed c JOIN "Documents" d ON d."Id"=c."Id" ORDER BY {order}
""");
            cmd.Add("source",NpgsqlDbType.Bigint,source);cmd.Add("target",NpgsqlDbType.Bigint,target);
            cmd.Add("state",NpgsqlDbType.Integer,(int)state);cmd.Add("claimed",NpgsqlDbType.Integer,(int)claimedState);
            cmd.Add("take",NpgsqlDbType.Integer,take);cmd.Add("actor",NpgsqlDbType.Text,actor);cmd.Add("note",NpgsqlDbType.Text,note);
            // An empty or null filter collection is sent as NULL, which turns that filter off;
            // extensions are lower-cased here to match lower(... COLLATE "C") in SQL.
            cmd.Add("stats",NpgsqlDbType.Integer,stats);cmd.Add("extensions",NpgsqlDbType.Array|NpgsqlDbType.Text,
                extensions is { Count: >0 } ? extensions.Select(x=>x.ToLowerInvariant()).ToArray() : null);
            cmd.Add("sources",NpgsqlDbType.Array|NpgsqlDbType.Bigint,
                sources is { Count: >0 } ? sources.ToArray() : null);
            // Source types are compared by enum name as text.
            cmd.Add("types",NpgsqlDbType.Array|NpgsqlDbType.Text,
                types is { Count: >0 } ? types.Select(x=>x.ToString()).ToArray() : null);
            cmd.Add("token",NpgsqlDbType.Uuid,lease?.Token);cmd.Add("owner",NpgsqlDbType.Text,lease?.Owner);
            // With no lease the token is NULL, so the zero duration is never written.
            cmd.Add("duration",NpgsqlDbType.Interval,lease?.Duration ?? TimeSpan.Zero);
            var ids = new List<long>(); await using var r = await cmd.ExecuteReaderAsync(ct);
            while(await r.ReadAsync(ct))ids.Add(r.GetInt64(0)); await r.CloseAsync(); await tx.CommitAsync(ct); return [.. ids];
        }
        finally { if(tx is not null) await tx.DisposeAsync(); }
    }
    /// <summary>
    /// Expects InventorySource to be loaded; Path is set only for FileSystem sources, e.g. Location
    /// "/data" and RelativePath "a/b" give "/data/a/b".
    /// </summary>
    internal static ClaimedDocumentResult Result(Document d,Guid? token=null)=>new(){Id=d.Id,ExternalId=d.ExternalId,ClaimToken=token,FileName=d.FileName,Extension=d.Extension,
        FolderStructure=d.DocumentFolder?.RelativePath??"",SourceType=d.InventorySource.SourceType.ToString(),SourceIdentifier=d.InventorySource.SourceIdentifier,
        Path=d.InventorySource.SourceType==InventorySourceType.FileSystem?System.IO.Path.Combine(d.InventorySource.Location??"",d.DocumentFolder?.RelativePath??""):""};
    /// <summary>
    /// Counts leases that match the token, have not expired, and whose document sits at step, with
    /// step equal to the lease target. An empty ids array passes.
    /// </summary>
    internal static async Task RequireLeaseAsync(SqlDbContext db,long[] ids,Guid token,long step,CancellationToken ct)
    {
        await using var cmd=Command(db,$"""
SELECT count(*) FROM "DocumentProcessingLeases" l JOIN "Documents" d ON d."Id"=l."DocumentId"
WHERE l."DocumentId"=ANY(@ids) AND l."Token"=@token AND l."ExpiresAt">{Now}
  AND d."State"=2 AND d."ProcessStepId"=@step AND d."ProcessStepId"=l."TargetProcessStepId"
""");
        cmd.Add("ids",NpgsqlDbType.Array|NpgsqlDbType.Bigint,ids);cmd.Add("token",NpgsqlDbType.Uuid,token);cmd.Add("step",NpgsqlDbType.Bigint,step);
        // One failed id rejects the whole batch; a repeated id is counted only once by ANY, which
        // leaves the count short of ids.Length.
        if((long)(await cmd.ExecuteScalarAsync(ct))!=ids.Length)throw new InvalidOperationException("Lease expired or replaced; the entire completion was rejected.");
    }
}
