/*
 * Writes batches of workflow enrichment rows into PostgreSQL tables through the PostgresBulk
 * helpers, and in most batches keeps only the last row for each key. The upsert methods hand the
 * collapsed table straight to PostgresBulk.UpsertAsync. The extraction replace, classification
 * update and status history append each open a transaction, take InventoryWriteLock, write, commit
 * and then clear the EF change tracker. Collection upserts read back the database Ids for the
 * SourceIds they wrote.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using Npgsql;
using Brateria.Enterprise.Repository.Data;
using Brateria.Enterprise.Repository.Workflows;
using Brateria.Enterprise.Repository.Helpers;
using DocumentCollection = Brateria.Enterprise.Repository.Entities.DocumentCollection;
namespace Brateria.Enterprise.Repository.Repositories;
public sealed class WorkflowEnrichmentRepository : IWorkflowEnrichmentRepository
{
    private SqlDbContext _db;
    public WorkflowEnrichmentRepository(SqlDbContext db, ILogger<WorkflowEnrichmentRepository> logger)
    {
        _db = db;
    }
    public async Task<IReadOnlyDictionary<string, long>> UpsertCollectionsAsync(
        IReadOnlyCollection<DocumentCollectionUpsertRow> rows,
        CancellationToken cancellationToken = default)
    {
        // Last row per SourceId wins: rows with SourceIds "a", "b", "a" write only the second "a"
        // row and the "b" row.
        var byId = rows
            .GroupBy(x => x.SourceId).Select(x => x.Last()).ToArray();
        // Empty input skips the bulk call; the query below then matches nothing and returns an
        // empty dictionary.
        if (byId.Length > 0)
            await PostgresBulk.UpsertAsync(_db, "Collections",
                PostgresBulk.Table(byId), new[] { "SourceId" },
                cancellationToken: cancellationToken);
        var ids = byId.Select(x => x.SourceId).ToArray();
        // Read back after the upsert, so the map holds Ids for newly inserted and already existing
        // collections alike, keyed by SourceId.
        return await _db.Collections.Where(x => ids.Contains(x.SourceId)).ToDictionaryAsync(x => x.SourceId, x => x.Id, cancellationToken);
    }

    public Task UpsertDocumentPropertiesAsync(
        IReadOnlyCollection<DocumentPropertiesUpsertRow> rows,
        bool preserveExistingValuesWhenSourceIsNull = true,
        CancellationToken cancellationToken = default)
    {
        // Last row per DocumentId wins; the preserve flag and two fixed true arguments are passed
        // to UpsertAsync unchanged.
        var data = PostgresBulk.Table(rows.GroupBy(x => x.DocumentId).Select(x => x.Last()));
        return PostgresBulk.UpsertAsync(_db, "DocumentProperties", data, new[] { "DocumentId" },
            preserveExistingValuesWhenSourceIsNull, true, true,
            cancellationToken);
    }

    public async Task ReplaceDocumentExtractionsAsync(
        IReadOnlyCollection<DocumentExtractionWriteRow> rows,
        IReadOnlyCollection<long>? documentIdsToReplace = null,
        CancellationToken cancellationToken = default)
    {
        // A non-empty explicit id list decides whose extractions are deleted, so it can clear
        // documents that have no rows in this batch; otherwise the documents present in rows are
        // replaced.
        var ids = documentIdsToReplace is { Count: > 0 } explicitIds ? explicitIds.Distinct().ToArray() : rows.Select(x => x.DocumentId).Distinct().ToArray();
        IDbContextTransaction tx = await _db.Database.BeginTransactionAsync(cancellationToken);

        try
        {
            // The lock and the lease check run inside the transaction, before anything is deleted.
            await InventoryWriteLock.AcquireAsync(_db, cancellationToken);
            InventoryWriteLock.RequireUnleased(_db, ids);
            // Delete and copy share one transaction: if the copy fails, disposing without a commit
            // rolls back and the old extractions stay.
            await _db.DocumentExtractions.Where(x => ids.Contains(x.DocumentId)).ExecuteDeleteAsync(cancellationToken);
            if (rows.Count > 0)
                await PostgresBulk.CopyAsync(_db, "DocumentExtractions", PostgresBulk.Table(rows.Select(x => x with
                {
                    ExtractedAt = x.ExtractedAt ?? DateTime.UtcNow
                })), cancellationToken);
            await tx.CommitAsync(cancellationToken);
            // The bulk SQL bypasses EF tracking, so entities tracked earlier may be stale;
            // clearing drops them.
            _db.ChangeTracker.Clear();
        }
        finally
        {
            await tx.DisposeAsync();
        }
    }

    public Task UpsertDocumentExtractionCommonAsync(
        IReadOnlyCollection<DocumentExtractionCommonUpsertRow> rows,
        bool preserveExistingValuesWhenSourceIsNull = true,
        CancellationToken cancellationToken = default)
    {
        var data = PostgresBulk.Table(rows.GroupBy(x => x.DocumentId).Select(x => x.Last()));
        return PostgresBulk.UpsertAsync(_db, "DocumentExtractionsCommon", data, new[] { "DocumentId" },
            preserveExistingValuesWhenSourceIsNull, true, true,
            cancellationToken);
    }

    public async Task ApplyClassificationsAsync(
        IReadOnlyCollection<DocumentClassificationUpdateRow> rows,
        bool preserveExistingValuesWhenSourceIsNull = true,
        CancellationToken cancellationToken = default)
    {
        // Last row per DocumentId wins, and a missing UpdatedAt becomes the current UTC time.
        var data = PostgresBulk.Table(rows.GroupBy(x => x.DocumentId).Select(x => x.Last() with
        {
            UpdatedAt = x.Last().UpdatedAt ?? DateTime.UtcNow
        }));
        if (rows.Count == 0)
            return;

        // Renamed so the staged table joins on the Documents primary key in the UPDATE below.
        data.Columns[nameof(DocumentClassificationUpdateRow.DocumentId)].ColumnName = "Id";
        IDbContextTransaction tx = await _db.Database.BeginTransactionAsync(cancellationToken);
        try
        {
            await InventoryWriteLock.AcquireAsync(_db, cancellationToken);
            // The lease check uses every DocumentId in the input, the same set as the collapsed
            // rows.
            InventoryWriteLock.RequireUnleased(_db, rows.Select(x => x.DocumentId).Distinct().ToArray());
            await PostgresBulk.StageAsync(_db, "classification", data, cancellationToken);
            // Builds the SET list from the staged columns except Id. State always uses COALESCE,
            // so a null staged State keeps the stored one. With the preserve flag false, other
            // null staged values overwrite: staged Title null sets Title to null.
            var set = string.Join(',', from column in data.Columns.Cast<DataColumn>().Select(x => x.ColumnName)
                                       where column != "Id"
                                       select PostgresBulk.Quote(column) + "=" + (preserveExistingValuesWhenSourceIsNull || column == "State"
                                           ? $"COALESCE(s.{PostgresBulk.Quote(column)},d.{PostgresBulk.Quote(column)})"
                                           : "s." + PostgresBulk.Quote(column)));
            // Documents without a staged row are left untouched; staged Ids with no matching
            // document change nothing.
            await using var command = InventoryPostgres.Command(_db, $"UPDATE \"Documents\" d SET {set} FROM classification s WHERE d.\"Id\"=s.\"Id\"");
            await command.ExecuteNonQueryAsync(cancellationToken);
            await tx.CommitAsync(cancellationToken);
            _db.ChangeTracker.Clear();
        }
        finally { await tx.DisposeAsync(); }
    }

    public Task UpsertDocumentExportsAsync(
        IReadOnlyCollection<DocumentExportUpsertRow> rows,
        CancellationToken cancellationToken = default)
    {
        // Duplicates are matched on ExternalSystem ignoring case: "abc" and "ABC" for one document
        // collapse into the later row.
        var data = PostgresBulk.Table(rows.GroupBy(x => (x.DocumentId, x.ExternalSystem.ToUpperInvariant())).Select(x => x.Last()));
        return PostgresBulk.UpsertAsync(_db, "DocumentExports", data, new[] { "DocumentId", "ExternalSystem" },
            true, true, true, cancellationToken);
    }

    public Task UpsertDossierLinksAsync(
        IReadOnlyCollection<DocumentDossierLinkRow> rows,
        CancellationToken cancellationToken = default)
    {
        var data = PostgresBulk.Table(rows.GroupBy(x => (x.DocumentId, x.DossierId)).Select(x => x.Last()));
        // Duplicates on the DocumentId and DossierId pair collapse into the last row; the flag
        // arguments differ from the other upserts.
        return PostgresBulk.UpsertAsync(_db, "DossierDocuments", data, new[] { "DossierId", "DocumentId" }, false, true, false, cancellationToken);
    }

    public async Task AppendStatusHistoryAsync(
        IReadOnlyCollection<DocumentStatusHistoryWriteRow> rows,
        CancellationToken cancellationToken = default)
    {
        // An empty batch returns before any transaction is opened.
        if (rows.Count == 0) return;

        IDbContextTransaction tx = await _db.Database.BeginTransactionAsync(cancellationToken);

        try
        {
            await InventoryWriteLock.AcquireAsync(_db, cancellationToken);
            // History is appended without removing duplicates. A missing ChangedAt becomes the
            // current UTC time, and ChangedBy goes through HistoryActorResolver.
            var data = PostgresBulk.Table(rows.Select(x => x with
            {
                ChangedAt = x.ChangedAt ?? DateTime.UtcNow,
                ChangedBy = HistoryActorResolver.ResolveChangedBy(x.ChangedBy)
            }));
            await PostgresBulk.CopyAsync(_db, "DocumentStatusHistories", data, cancellationToken);
            await tx.CommitAsync(cancellationToken);
            _db.ChangeTracker.Clear();
        }
        finally
        {
            await tx.DisposeAsync();
        }
    }
}
