/*
 * Imports a batch of document rows into the Documents table through a PostgreSQL staging table.
 * Inside one read-committed transaction that holds the inventory write lock, the staged rows are
 * matched to existing documents, checked by a series of existence queries, then updated or
 * inserted by a single statement. Any failed check throws InvalidOperationException before the
 * commit, so the transaction is disposed without committing. The result counts inserted and
 * updated rows and lists their document ids.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage;
using Npgsql;
using NpgsqlTypes;
using Brateria.Enterprise.Repository.Data;
using Brateria.Enterprise.Repository.Entities;
using Brateria.Enterprise.Repository.Workflows;

namespace Brateria.Enterprise.Repository.Helpers;

internal static class PostgresDocumentImport
{
    internal static async Task<WorkflowBulkOperationResult> ExecuteAsync(
        SqlDbContext db,
        IReadOnlyList<DocumentImportRow> rows,
        long? step,
        DocumentState? state,
        CancellationToken ct,
        bool fileInventoryOnly = false)
    {
        // An empty batch returns at once, so it never opens a transaction or takes the lock.
        if (rows.Count == 0) return WorkflowBulkOperationResult.Empty;
        var table = PostgresBulk.Table(rows);
        // These two helper columns are filled here and during resolution. A blank or whitespace
        // SourceItemId gets DBNull, so that row can only match an existing document by external id
        // or by folder, file name and extension.
        table.Columns.Add("SourceItemIdHash", typeof(byte[]));
        table.Columns.Add("ExistingDocumentId", typeof(long));
        for (var i = 0; i < rows.Count; i++)
            table.Rows[i]["SourceItemIdHash"] = string.IsNullOrWhiteSpace(rows[i].SourceItemId)
                ? DBNull.Value : (object)InventoryIdentityHash.Compute(rows[i].SourceItemId!);

        await using var transaction = await db.Database.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);
        // The lock is taken after the transaction begins and before anything is staged.
        await InventoryWriteLock.AcquireAsync(db, ct);
        await PostgresBulk.StageAsync(db, "inventory_import", table, ct);
        // The matching rules are exclusive and run in priority order. External id wins. Rows
        // without one match on hash, inventory source and parent, where IS NOT DISTINCT FROM lets
        // two null parents match. Only rows with no hash and no parent fall back to folder, file
        // name and extension. CollectionId is filled from CollectionSourceId only when it was not
        // supplied.
        await using (var resolve = InventoryPostgres.Command(db, """
UPDATE inventory_import s SET "CollectionId"=c."Id" FROM "Collections" c
  WHERE s."CollectionId" IS NULL AND s."CollectionSourceId"=c."SourceId";
UPDATE inventory_import s SET "ExistingDocumentId"=d."Id" FROM "Documents" d
  WHERE s."ExternalId" IS NOT NULL AND d."ExternalId"=s."ExternalId";
UPDATE inventory_import s SET "ExistingDocumentId"=d."Id" FROM "Documents" d
  WHERE s."ExternalId" IS NULL AND s."SourceItemIdHash" IS NOT NULL
    AND d."InventorySourceId"=s."InventorySourceId" AND d."SourceItemIdHash"=s."SourceItemIdHash"
    AND d."ParentDocumentId" IS NOT DISTINCT FROM s."ParentDocumentId";
UPDATE inventory_import s SET "ExistingDocumentId"=d."Id" FROM "Documents" d
  WHERE s."ExternalId" IS NULL AND s."SourceItemIdHash" IS NULL AND s."ParentDocumentId" IS NULL
    AND d."InventorySourceId"=s."InventorySourceId"
    AND d."DocumentFolderId" IS NOT DISTINCT FROM s."DocumentFolderId"
    AND d."FileName"=s."FileName" AND d."Extension"=s."Extension";
"""))
            await resolve.ExecuteNonQueryAsync(ct);
        await RejectAsync(db, """
SELECT 1 FROM inventory_import s LEFT JOIN "InventorySources" src ON src."Id"=s."InventorySourceId"
  WHERE src."Id" IS NULL
""", "An import references an unknown inventory source.", ct);
        await RejectAsync(db, """
SELECT 1 FROM inventory_import s LEFT JOIN "DocumentFolders" f
  ON f."Id"=s."DocumentFolderId" AND f."InventorySourceId"=s."InventorySourceId"
  WHERE s."DocumentFolderId" IS NOT NULL AND f."Id" IS NULL
""", "A document and its folder must belong to the same inventory source.", ct);
        await RejectAsync(db, """
SELECT 1 FROM inventory_import s LEFT JOIN "Documents" p
  ON p."Id"=s."ParentDocumentId" AND p."InventorySourceId"=s."InventorySourceId"
  WHERE s."ParentDocumentId" IS NOT NULL AND p."Id" IS NULL
""", "A document and its parent must belong to the same inventory source.", ct);
        // Two different source ids can share a hash, so the full stored SourceItemId is compared
        // under the byte-wise "C" collation to confirm the match.
        await RejectAsync(db, """
SELECT 1 FROM inventory_import s JOIN "Documents" d ON d."Id"=s."ExistingDocumentId"
  WHERE s."ExternalId" IS NULL AND s."SourceItemIdHash" IS NOT NULL
    AND d."SourceItemId" COLLATE "C" <> s."SourceItemId" COLLATE "C"
""",
            "A document source identifier hash collision was detected.", ct);
        if (!fileInventoryOnly)
        {
            // File-only imports skip this error. Instead, the update filter below leaves leased
            // documents unchanged without failing.
            await RejectAsync(db, """
SELECT 1 FROM inventory_import s JOIN "DocumentProcessingLeases" l ON l."DocumentId"=s."ExistingDocumentId"
""",
                "An import cannot overwrite a leased document.", ct);
        }
        // Rejects a batch in which two staged rows resolve to the same existing document.
        await RejectAsync(db, """
SELECT 1 FROM inventory_import WHERE "ExistingDocumentId" IS NOT NULL
  GROUP BY "ExistingDocumentId" HAVING count(*) > 1
""", "Multiple import identities resolve to the same document in one batch.", ct);
        // The walk starts at each re-imported document that has a parent and climbs upward. It
        // prefers the staged parent when an ancestor is also in the batch, and the stored parent
        // otherwise. For example, if staged doc 5 has parent 7 and doc 7 is stored with parent 5,
        // the second step sees 5 in the visited list [5,7] and flags a cycle.
        await RejectAsync(db, """
WITH RECURSIVE walk AS (
  SELECT "ExistingDocumentId" origin, "ParentDocumentId" parent,
    ARRAY["ExistingDocumentId"] visited, "ParentDocumentId"="ExistingDocumentId" cycle
  FROM inventory_import WHERE "ExistingDocumentId" IS NOT NULL AND "ParentDocumentId" IS NOT NULL
  UNION ALL
  SELECT w.origin,coalesce(s."ParentDocumentId",p."ParentDocumentId"),w.visited||p."Id",
    coalesce(s."ParentDocumentId",p."ParentDocumentId")=ANY(w.visited||p."Id")
  FROM walk w JOIN "Documents" p ON p."Id"=w.parent
  LEFT JOIN inventory_import s ON s."ExistingDocumentId"=p."Id"
  WHERE NOT w.cycle AND w.parent IS NOT NULL)
SELECT 1 FROM walk WHERE cycle
""", "A cycle was detected in the document hierarchy.", ct);

        // The insert and update column list drops the helper columns but keeps SourceItemIdHash,
        // so the hash is persisted.
        var columns = table.Columns.Cast<DataColumn>().Select(x => x.ColumnName)
            .Except(["CollectionSourceId", "ExistingDocumentId"]).ToArray();
        // These columns are always overwritten, even with null. All other columns use COALESCE, so
        // a null staged value keeps the stored one.
        var overwrite = new HashSet<string> { "InventorySourceId", "FileName", "Extension", "FileSize" };
        // File-only inventory updates just the on-disk facts.
        var updateColumns = fileInventoryOnly
            ? new[] { "FileName", "Extension", "FileSize", "DateCreated", "DateModified", "UpdatedAt" }
            : columns.Except(["ExternalId", "CreatedAt"]).ToArray();
        // State and ProcessStepId take the staged value first, then the method argument, then the
        // stored value.
        var setSql = string.Join(',', updateColumns.Select(x => PostgresBulk.Quote(x) + "=" + (x switch
        {
            "UpdatedAt" => $"COALESCE(s.{PostgresBulk.Quote(x)},timezone('UTC',clock_timestamp()))",
            "State" => "COALESCE(s.\"State\",@state,d.\"State\")",
            "ProcessStepId" => "COALESCE(s.\"ProcessStepId\",@step,d.\"ProcessStepId\")",
            _ => overwrite.Contains(x) ? "s." + PostgresBulk.Quote(x) : $"COALESCE(s.{PostgresBulk.Quote(x)},d.{PostgresBulk.Quote(x)})"
        })));
        // For file-only imports, documents in state 2 or with a processing lease are silently
        // skipped, so they are counted neither as updated nor as inserted.
        var updateFilter = fileInventoryOnly
            ? " AND d.\"State\"<>2 AND NOT EXISTS(SELECT 1 FROM \"DocumentProcessingLeases\" l WHERE l.\"DocumentId\"=d.\"Id\")"
            : "";
        // The update and the insert act on disjoint staged rows, split by whether
        // ExistingDocumentId is null. The first column marks inserted ids with true.
        await using var command = InventoryPostgres.Command(db, $"""
WITH updated AS (
  UPDATE "Documents" d SET {setSql} FROM inventory_import s WHERE d."Id"=s."ExistingDocumentId"{updateFilter} RETURNING d."Id"),
inserted AS (
  INSERT INTO "Documents" ({string.Join(',', columns.Select(PostgresBulk.Quote))})
  SELECT {string.Join(',', columns.Select(x => x switch {
      "CreatedAt" or "UpdatedAt" => $"COALESCE(s.{PostgresBulk.Quote(x)},timezone('UTC',clock_timestamp()))",
      "State" => "COALESCE(s.\"State\",@state,1)",
      "ProcessStepId" => "COALESCE(s.\"ProcessStepId\",@step)",
      _ => "s." + PostgresBulk.Quote(x)
  }))} FROM inventory_import s WHERE s."ExistingDocumentId" IS NULL
  RETURNING "Id")
SELECT true,"Id" FROM inserted UNION ALL SELECT false,"Id" FROM updated
""");
        // A missing state is passed as null, so COALESCE falls through to the stored value, or to
        // 1 on insert.
        InventoryPostgres.Add(command, "state", NpgsqlDbType.Integer, state.HasValue ? (int)state.Value : null);
        InventoryPostgres.Add(command, "step", NpgsqlDbType.Bigint, step);
        var inserted = 0;
        var updated = 0;
        var documentIds = new List<long>();
        await using (var reader = await command.ExecuteReaderAsync(ct))
            while (await reader.ReadAsync(ct))
            {
                if (reader.GetBoolean(0)) inserted++; else updated++;
                documentIds.Add(reader.GetInt64(1));
            }
        await transaction.CommitAsync(ct);
        // The raw SQL bypassed Entity Framework tracking, so the tracker is cleared and
        // already-tracked entities cannot show pre-import values.
        db.ChangeTracker.Clear();
        return new WorkflowBulkOperationResult(inserted, updated, documentIds);
    }

    /// <summary>
    /// Wraps the query in EXISTS and throws the given message when it returns any row.
    /// </summary>
    private static async Task RejectAsync(SqlDbContext db, string sql, string error, CancellationToken ct)
    {
        await using var cmd = InventoryPostgres.Command(db, "SELECT EXISTS (" + sql + ")");
        if ((bool)(await cmd.ExecuteScalarAsync(ct))!) throw new InvalidOperationException(error);
    }
}
