/*
 * Claims and previews batches of documents for a workflow step. ClaimBatchCore and
 * PreviewNextBatch each build a short-lived context through InventoryDatabase.Configure on the
 * helper's connection string, so the first connection a process opens to that database runs the
 * pending migrations. Both clean the requested file types with NormalizeFileTypes and end in
 * LoadResults, which reloads the chosen ids with their source and folder in the given order. The
 * state change is done by InventoryPostgres.ClaimAsync, while the preview only reads.
 */
using Microsoft.EntityFrameworkCore;
using Brateria.Enterprise.Repository.Data;
using Brateria.Enterprise.Repository.Entities;
using Brateria.Enterprise.Repository.Workflows;

namespace Brateria.Enterprise.Repository.Helpers;

public partial class ProcessStepClaimHelper
{
    /// <summary>
    /// Moves up to batchSize documents from sourceProcessStepId in sourceState to
    /// targetProcessStepId in Processing, writes their history rows and, with a lease, their lease
    /// rows, all in one transaction (InventoryPostgres.ClaimAsync). Results keep the claim order.
    /// fileSystemOnly limits the claim to FileSystem sources.
    /// </summary>
    internal List<ClaimedDocumentResult> ClaimBatchCore(
        long sourceProcessStepId,
        long targetProcessStepId,
        int batchSize,
        bool smallestFirst,
        DocumentState sourceState,
        List<string>? fileTypes,
        WorkflowDocumentIncludeOptions? includeOptions,
        bool fileSystemOnly,
        InventoryLeaseOptions? lease)
    {
        var validatedBatchSize = ValidateBatchSize(batchSize);
        var extensions = NormalizeFileTypes(fileTypes);

        var optionsBuilder = new DbContextOptionsBuilder<SqlDbContext>();
        // Configure adds the migrate-on-first-open interceptor, so pending migrations run before
        // the claim's first query.
        InventoryDatabase.Configure(optionsBuilder, _connectionString);

        using var context = new SqlDbContext(optionsBuilder.Options);
        // ClaimAsync is blocked on with GetAwaiter().GetResult() because this method is
        // synchronous, so a failure surfaces as the original exception rather than an
        // AggregateException. The source-type filter passed is FileSystem only when fileSystemOnly
        // is set, and null otherwise. The history actor comes from
        // HistoryActorResolver.ResolveServiceName.
        var ids = InventoryPostgres.ClaimAsync(
                context,
                sourceProcessStepId,
                targetProcessStepId,
                validatedBatchSize,
                smallestFirst,
                sourceState,
                DocumentState.Processing,
                extensions,
                null,
                fileSystemOnly ? [InventorySourceType.FileSystem] : null,
                HistoryActorResolver.ResolveServiceName(),
                null,
                null,
                lease,
                CancellationToken.None)
            .GetAwaiter()
            .GetResult();

        // The lease token is passed so that each result carries it, or null without a lease.
        // Included documents are attached afterwards on the same context, before it is disposed.
        return AttachIncludedDocuments(context, LoadResults(context, ids, lease?.Token), includeOptions);
    }

    /// <summary>
    /// Lists the documents a claim would take now, in the same order, without changing them.
    /// </summary>
    public List<ClaimedDocumentResult> PreviewNextBatch(
        long processStepId,
        int batchSize,
        bool smallestFirst,
        DocumentState sourceState = DocumentState.Ready,
        List<string>? fileTypes = null)
    {
        var validatedBatchSize = ValidateBatchSize(batchSize);
        // The preview lowercases the extensions and compares them with the lowercased column,
        // which makes the match case-insensitive.
        var extensions = NormalizeFileTypes(fileTypes)?.Select(extension => extension.ToLowerInvariant()).ToArray();

        var optionsBuilder = new DbContextOptionsBuilder<SqlDbContext>();
        InventoryDatabase.Configure(optionsBuilder, _connectionString);

        using var context = new SqlDbContext(optionsBuilder.Options);
        // Any lease row excludes a document, whatever its ExpiresAt.
        var query = context.Documents
            .AsNoTracking()
            .Where(document => document.ProcessStepId == processStepId && document.State == sourceState)
            .Where(document => !context.Set<DocumentProcessingLease>().Any(lease => lease.DocumentId == document.Id));
        if (extensions is not null)
        {
            query = query.Where(document => extensions.Contains(document.Extension!.ToLower()));
        }

        // Smallest-first sorts by FileSize and then by Id, so equal sizes keep a fixed order. For
        // example, id 9 (size 5), id 3 (size 5) and id 7 (size 2) come out as 7, 3, 9.
        var ordered = smallestFirst
            ? query.OrderBy(document => document.FileSize).ThenBy(document => document.Id)
            : query.OrderBy(document => document.Id);
        // Only the ids are read here; LoadResults reloads the full rows.
        var ids = ordered.Take(validatedBatchSize).Select(document => document.Id).ToArray();

        // A preview has no lease, so its results carry no token.
        return LoadResults(context, ids, null);
    }

    /// <summary>
    /// Null when no usable file type is given, so the claim does not filter on extension.
    /// </summary>
    private static List<string>? NormalizeFileTypes(List<string>? fileTypes)
    {
        // Each entry passes through ValidateFileExtension. Entries that come back empty are
        // dropped, and entries that differ only in case are kept once, with the first occurrence
        // winning.
        var extensions = fileTypes?
            .Select(ValidateFileExtension)
            .Where(extension => extension.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // An empty list is also turned into null, because in PreviewNextBatch an empty array would
        // pass the null check and filter out every document.
        return extensions is { Count: > 0 } ? extensions : null;
    }

    private static List<ClaimedDocumentResult> LoadResults(SqlDbContext context, long[] ids, Guid? token)
    {
        // An empty id array returns at once, without a query.
        if (ids.Length == 0)
        {
            return [];
        }

        // Source and folder are included so they are loaded on the entities handed to Result.
        var documents = context.Documents
            .AsNoTracking()
            .Include(document => document.InventorySource)
            .Include(document => document.DocumentFolder)
            .Where(document => ids.Contains(document.Id))
            .ToDictionary(document => document.Id);

        // Walking ids rather than the dictionary keeps the caller's order, and ids whose document
        // is no longer found are skipped. For example, ids [12, 4, 9] with 4 missing give results
        // for 12, then 9.
        return ids
            .Where(documents.ContainsKey)
            .Select(id => InventoryPostgres.Result(documents[id], token))
            .ToList();
    }
}
