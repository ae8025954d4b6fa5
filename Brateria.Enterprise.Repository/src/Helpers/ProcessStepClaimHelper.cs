/*
 * Claims batches of documents from one workflow process step into another, and records failures
 * for documents that were claimed but cannot proceed. The name-based overloads open a SqlDbContext
 * from the stored connection string to turn step names into ids, then call the id-based overloads,
 * which all end in ClaimBatchCore. The existing-file variant claims a batch, checks each returned
 * path on disk, and marks missing files as Error through the same transactional path that
 * MarkClaimedDocumentsError uses, returning only documents whose files exist. The helper keeps no
 * state besides the connection string, and each context here is created and disposed within one
 * call.
 */
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Brateria.Enterprise.Repository.Data;
using Brateria.Enterprise.Repository.Entities;
using Brateria.Enterprise.Repository.Workflows;

namespace Brateria.Enterprise.Repository.Helpers;

public partial class ProcessStepClaimHelper
{
    private readonly string _connectionString;

    public ProcessStepClaimHelper(string connectionString)
    {
        _connectionString = connectionString;
    }

    /// <summary>
    /// Claims within a single step: the same id is used as source and target, and file existence is
    /// not checked.
    /// </summary>
    public List<ClaimedDocumentResult> ClaimNextBatch(
        long processStepId,
        int batchSize,
        bool smallestFirst,
        DocumentState sourceState,
        List<string>? fileTypes = null,
        WorkflowDocumentIncludeOptions? includeOptions = null)
    {
        return ClaimNextBatch(
            sourceProcessStepId: processStepId,
            targetProcessStepId: processStepId,
            batchSize: batchSize,
            smallestFirst: smallestFirst,
            sourceState: sourceState,
            fileTypes: fileTypes,
            includeOptions: includeOptions,
            fileSystemOnly: false);
    }

    /// <summary>
    /// Every id-based claim overload passes through here; fileSystemOnly is forwarded unchanged,
    /// and the final ClaimBatchCore argument is always null on this path.
    /// </summary>
    public List<ClaimedDocumentResult> ClaimNextBatch(
        long sourceProcessStepId,
        long targetProcessStepId,
        int batchSize,
        bool smallestFirst,
        DocumentState sourceState,
        List<string>? fileTypes = null,
        WorkflowDocumentIncludeOptions? includeOptions = null,
        bool fileSystemOnly = false)
    {
        return ClaimBatchCore(
            sourceProcessStepId,
            targetProcessStepId,
            batchSize,
            smallestFirst,
            sourceState,
            fileTypes,
            includeOptions,
            fileSystemOnly,
            null);
    }

    public List<ClaimedDocumentResult> ClaimNextBatch(
        string stepName,
        int batchSize,
        bool smallestFirst,
        DocumentState sourceState = DocumentState.Ready,
        List<string>? fileTypes = null,
        WorkflowDocumentIncludeOptions? includeOptions = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(stepName);

        var optionsBuilder = new DbContextOptionsBuilder<SqlDbContext>();
        InventoryDatabase.Configure(optionsBuilder, _connectionString);

        // Because this is declared with using var, the context stays open until the method
        // returns, including during the nested claim call.
        using var context = new SqlDbContext(optionsBuilder.Options);
        // The name is passed as both source and target, so an unknown name throws
        // InvalidOperationException instead of returning an empty batch, unlike PreviewNextBatch.
        var processStepId = ResolveClaimProcessSteps(context, stepName, stepName).SourceProcessStepId;

        return ClaimNextBatch(
            sourceProcessStepId: processStepId,
            targetProcessStepId: processStepId,
            batchSize: batchSize,
            smallestFirst: smallestFirst,
            sourceState: sourceState,
            fileTypes: fileTypes,
            includeOptions: includeOptions,
            fileSystemOnly: false);
    }

    public List<ClaimedDocumentResult> ClaimNextBatch(
        string sourceStepName,
        string targetStepName,
        int batchSize,
        bool smallestFirst,
        DocumentState sourceState = DocumentState.Ready,
        List<string>? fileTypes = null,
        WorkflowDocumentIncludeOptions? includeOptions = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceStepName);
        // The target name is checked before any database work, so an empty target fails with
        // guidance instead of surfacing as a failed lookup.
        ValidateClaimTargetStepName(targetStepName);

        var optionsBuilder = new DbContextOptionsBuilder<SqlDbContext>();
        InventoryDatabase.Configure(optionsBuilder, _connectionString);

        using var context = new SqlDbContext(optionsBuilder.Options);
        var (sourceProcessStepId, targetProcessStepId) =
            ResolveClaimProcessSteps(context, sourceStepName, targetStepName);

        return ClaimNextBatch(
            sourceProcessStepId: sourceProcessStepId,
            targetProcessStepId: targetProcessStepId,
            batchSize: batchSize,
            smallestFirst: smallestFirst,
            sourceState: sourceState,
            fileTypes: fileTypes,
            includeOptions: includeOptions,
            fileSystemOnly: false);
    }

    /// <summary>
    /// Runs the same claim with fileSystemOnly set, then checks the disk; documents whose FullPath
    /// no longer exists are set to Error and dropped from the result.
    /// </summary>
    public List<ClaimedDocumentResult> ClaimNextExistingFileBatch(
        long sourceProcessStepId,
        long targetProcessStepId,
        int batchSize,
        bool smallestFirst,
        DocumentState sourceState = DocumentState.Ready,
        List<string>? fileTypes = null,
        WorkflowDocumentIncludeOptions? includeOptions = null)
    {
        var claimedDocuments = ClaimNextBatch(
            sourceProcessStepId: sourceProcessStepId,
            targetProcessStepId: targetProcessStepId,
            batchSize: batchSize,
            smallestFirst: smallestFirst,
            sourceState: sourceState,
            fileTypes: fileTypes,
            includeOptions: includeOptions,
            fileSystemOnly: true);

        // Missing files are marked against targetProcessStepId, so only documents that are now at
        // the target step and in Processing change.
        return MarkMissingClaimedFilesErrorAndReturnExisting(
            claimedDocuments,
            targetProcessStepId);
    }

    public List<ClaimedDocumentResult> ClaimNextExistingFileBatch(
        string sourceStepName,
        string targetStepName,
        int batchSize,
        bool smallestFirst,
        DocumentState sourceState = DocumentState.Ready,
        List<string>? fileTypes = null,
        WorkflowDocumentIncludeOptions? includeOptions = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceStepName);
        ValidateClaimTargetStepName(targetStepName);

        var optionsBuilder = new DbContextOptionsBuilder<SqlDbContext>();
        InventoryDatabase.Configure(optionsBuilder, _connectionString);

        using var context = new SqlDbContext(optionsBuilder.Options);
        // Both names are resolved before claiming; if either is absent, the exception lists each
        // missing one and nothing is claimed.
        var (sourceProcessStepId, targetProcessStepId) =
            ResolveClaimProcessSteps(context, sourceStepName, targetStepName);

        return ClaimNextExistingFileBatch(
            sourceProcessStepId: sourceProcessStepId,
            targetProcessStepId: targetProcessStepId,
            batchSize: batchSize,
            smallestFirst: smallestFirst,
            sourceState: sourceState,
            fileTypes: fileTypes,
            includeOptions: includeOptions);
    }

    /// <summary>
    /// Fills ClaimedDocumentResult.Document for each claimed id when any include option asks for
    /// document data; with no options or no claims, the list comes back untouched.
    /// </summary>
    private static List<ClaimedDocumentResult> AttachIncludedDocuments(
        SqlDbContext context,
        List<ClaimedDocumentResult> claimedDocuments,
        WorkflowDocumentIncludeOptions? includeOptions)
    {
        var effectiveOptions = includeOptions ?? WorkflowDocumentIncludeOptions.None;

        if (claimedDocuments.Count == 0 || !ShouldLoadDocument(effectiveOptions))
        {
            return claimedDocuments;
        }

        // Clearing the tracker makes the load below read rows as they are now stored; otherwise
        // entities this context already tracks would be returned as they are held in memory.
        context.ChangeTracker.Clear();
        var repository = new Repositories.WorkflowDocumentRepository(
            context,
            Microsoft.Extensions.Logging.Abstractions.NullLogger<Repositories.WorkflowDocumentRepository>.Instance);
        var ids = claimedDocuments.Select(document => document.Id).ToArray();
        // Blocks on the async load with GetAwaiter().GetResult() to keep this method synchronous,
        // so exceptions surface unwrapped rather than as AggregateException.
        var documents = repository
            .LoadByIdsAsync(ids, effectiveOptions, CancellationToken.None)
            .GetAwaiter()
            .GetResult();
        // ToDictionary throws on duplicate ids, so the load must return each document at most
        // once; claimed ids with no loaded document keep their existing Document value.
        var lookup = documents.ToDictionary(document => document.Id);

        foreach (var claimedDocument in claimedDocuments)
        {
            if (lookup.TryGetValue(claimedDocument.Id, out var document))
            {
                claimedDocument.Document = document;
            }
        }

        return claimedDocuments;
    }

    /// <summary>
    /// True when any include flag is set or ExtractionFieldNames has at least one entry; a null or
    /// empty name list does not trigger a load on its own.
    /// </summary>
    private static bool ShouldLoadDocument(WorkflowDocumentIncludeOptions options)
    {
        return options.IncludeDocument
            || options.IncludeCollection
            || options.IncludeProperties
            || options.IncludeExtractions
            || (options.ExtractionFieldNames?.Count ?? 0) > 0
            || options.IncludeDocumentType
            || options.IncludeDocumentSubType
            || options.IncludeProcessStep
            || options.IncludeDocumentFolder
            || options.IncludeInventorySource
            || options.IncludeParentDocument
            || options.IncludeExports
            || options.IncludeDossiers
            || options.IncludeStatusHistory;
    }

    /// <summary>
    /// Unlike the claim overloads, an unknown step name yields an empty list instead of an
    /// exception, but SingleOrDefault still throws if several definitions share the name.
    /// </summary>
    public List<ClaimedDocumentResult> PreviewNextBatch(
        string stepName,
        int batchSize,
        bool smallestFirst,
        DocumentState sourceState = DocumentState.Ready,
        List<string>? fileTypes = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(stepName);

        var optionsBuilder = new DbContextOptionsBuilder<SqlDbContext>();
        InventoryDatabase.Configure(optionsBuilder, _connectionString);

        using var context = new SqlDbContext(optionsBuilder.Options);
        var processStepId = context.ProcessStepDefinitions
            .Where(ps => ps.StepName == stepName)
            .Select(ps => (long?)ps.Id)
            .SingleOrDefault();

        if (processStepId == null)
        {
            return [];
        }

        return PreviewNextBatch(processStepId.Value, batchSize, smallestFirst, sourceState, fileTypes);
    }

    /// <summary>
    /// Marks documents that were claimed into <paramref name="processStepName"/> but failed
    /// before they could be successfully processed. The document remains associated with the
    /// process step so it is not retried by a later claim attempt.
    /// </summary>
    public int MarkClaimedDocumentsError(
        IReadOnlyCollection<long> documentIds,
        string processStepName,
        string errorMessage,
        DocumentState expectedState = DocumentState.Processing)
    {
        ArgumentNullException.ThrowIfNull(documentIds);
        ArgumentException.ThrowIfNullOrWhiteSpace(processStepName);

        if (documentIds.Count == 0)
        {
            return 0;
        }

        var optionsBuilder = new DbContextOptionsBuilder<SqlDbContext>();
        InventoryDatabase.Configure(optionsBuilder, _connectionString);

        using var context = new SqlDbContext(optionsBuilder.Options);
        // An unknown name returns 0 instead of throwing; this context serves only the lookup, and
        // the private overload opens its own.
        var processStepId = ResolveProcessStepId(context, processStepName);
        if (processStepId == null)
        {
            return 0;
        }

        return MarkClaimedDocumentsError(documentIds, processStepId.Value, errorMessage, expectedState);
    }

    /// <summary>
    /// Sets matching documents to Error in one transaction and writes a history row for each. Only
    /// rows whose id, step and state all match are touched, so ids that moved on, changed state or
    /// never existed are skipped silently, and the returned count can be smaller than documentIds.
    /// </summary>
    private int MarkClaimedDocumentsError(
        IReadOnlyCollection<long> documentIds,
        long processStepId,
        string errorMessage,
        DocumentState expectedState = DocumentState.Processing)
    {
        ArgumentNullException.ThrowIfNull(documentIds);

        if (processStepId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(processStepId));
        }

        if (documentIds.Count == 0)
        {
            return 0;
        }

        var optionsBuilder = new DbContextOptionsBuilder<SqlDbContext>();
        InventoryDatabase.Configure(optionsBuilder, _connectionString);

        using var context = new SqlDbContext(optionsBuilder.Options);
        // Duplicates are removed before the lease check and the query, so [5, 5, 7] becomes [5,
        // 7].
        var ids = documentIds.Distinct().ToList();
        // One timestamp is shared by every updated row and history entry written in this call.
        var changedAt = DateTime.UtcNow;
        var serviceName = HistoryActorResolver.ResolveServiceName();
        // The same message is cut to 4000 characters for the document and to 2048 for the history
        // note; a 3000-character message is stored whole on the document but only as its first
        // 2048 characters in the history.
        var historyErrorMessage = TrimToLength(errorMessage, 4000);
        var historyNote = TrimToLength(errorMessage, 2048);

        using var transaction = context.Database.BeginTransaction();
        // Both calls run inside the transaction and before any row is read, so if either throws,
        // nothing has been changed.
        InventoryWriteLock.Acquire(context);
        InventoryWriteLock.RequireUnleased(context, ids);

        var documents = context.Documents
            .Where(document =>
                ids.Contains(document.Id)
                && document.ProcessStepId == processStepId
                && document.State == expectedState)
            .ToList();

        foreach (var document in documents)
        {
            var fromProcessStepId = document.ProcessStepId;
            var fromState = document.State;

            document.State = DocumentState.Error;
            document.ErrorMessage = historyErrorMessage;
            document.UpdatedAt = changedAt;
            document.ProcessedAt = changedAt;

            // FromProcessStepId and ToProcessStepId are equal because only the state changes;
            // StatsProcessId is left null on this path.
            context.DocumentStatusHistories.Add(new DocumentStatusHistory
            {
                DocumentId = document.Id,
                StatsProcessId = null,
                FromProcessStepId = fromProcessStepId,
                FromState = fromState,
                ToProcessStepId = fromProcessStepId,
                ToState = DocumentState.Error,
                Note = historyNote,
                ChangedBy = serviceName,
                ChangedAt = changedAt
            });
        }

        // Document updates and history rows are saved together; if SaveChanges throws, the
        // transaction is disposed uncommitted and rolls back.
        context.SaveChanges();
        transaction.Commit();
        return documents.Count;
    }

    /// <summary>
    /// Checks each claimed path and keeps those that exist in their original order. Each missing
    /// file is marked in its own call, with its own context and transaction, so a failure part way
    /// through leaves the earlier marks committed.
    /// </summary>
    private List<ClaimedDocumentResult> MarkMissingClaimedFilesErrorAndReturnExisting(
        List<ClaimedDocumentResult> claimedDocuments,
        long targetProcessStepId)
    {
        if (claimedDocuments.Count == 0)
        {
            return claimedDocuments;
        }

        var existingDocuments = new List<ClaimedDocumentResult>(claimedDocuments.Count);
        foreach (var claimedDocument in claimedDocuments)
        {
            // File.Exists returns false for a null or empty path, so such documents are treated as
            // missing.
            if (File.Exists(claimedDocument.FullPath))
            {
                existingDocuments.Add(claimedDocument);
                continue;
            }

            // Expects Processing; a document left in any other state is not marked, but it is
            // still dropped from the result.
            MarkClaimedDocumentsError(
                [claimedDocument.Id],
                targetProcessStepId,
                BuildMissingFileErrorMessage(claimedDocument),
                DocumentState.Processing);
        }

        return existingDocuments;
    }

    /// <summary>
    /// Falls back to "&lt;empty&gt;" so the message still shows something for a null or whitespace
    /// path; id 42 with no path gives "Source file no longer exists for claimed document 42:
    /// &lt;empty&gt;".
    /// </summary>
    private static string BuildMissingFileErrorMessage(ClaimedDocumentResult document)
    {
        var fullPath = string.IsNullOrWhiteSpace(document.FullPath) ? "<empty>" : document.FullPath;
        return $"Source file no longer exists for claimed document {document.Id}: {fullPath}";
    }

    /// <summary>
    /// Accepts 0 through 10000 inclusive and returns the value unchanged; -1 and 10001 both throw
    /// ArgumentException.
    /// </summary>
    private static int ValidateBatchSize(int value)
    {
        if (value < 0)
        {
            throw new ArgumentException("Parameter value must be non-negative", nameof(value));
        }

        if (value > 10000)
        {
            throw new ArgumentException("Parameter value exceeds maximum allowed value", nameof(value));
        }

        return value;
    }

    /// <summary>
    /// Returns an empty string for null or whitespace input. Otherwise it strips every character
    /// that is not an ASCII letter, digit, dot or hyphen, then keeps at most the first 10
    /// characters: ".t x_t!" becomes ".txt" and ".documentation" becomes ".documenta".
    /// </summary>
    private static string ValidateFileExtension(string? extension)
    {
        if (string.IsNullOrWhiteSpace(extension))
        {
            return string.Empty;
        }

        // The regex runs with a 10-second timeout and throws RegexMatchTimeoutException if the
        // timeout is exceeded.
        var sanitized = Regex.Replace(extension, @"[^a-zA-Z0-9\.\-]", "", RegexOptions.None, TimeSpan.FromMilliseconds(10000));

        if (sanitized.Length > 10)
        {
            sanitized = sanitized.Substring(0, 10);
        }

        return sanitized;
    }

    /// <summary>
    /// Returns the input unchanged when it is null, empty or already short enough; otherwise it
    /// keeps the first maxLength characters, so 5000 characters with maxLength 4000 keep characters
    /// 0 through 3999.
    /// </summary>
    private static string TrimToLength(string errorMessage, int maxLength)
    {
        if (string.IsNullOrEmpty(errorMessage) || errorMessage.Length <= maxLength)
        {
            return errorMessage;
        }

        return errorMessage[..maxLength];
    }

    private static void ValidateClaimTargetStepName(string targetStepName)
    {
        if (string.IsNullOrWhiteSpace(targetStepName))
        {
            throw new ArgumentException(
                "Document claim failed: target process step name must not be empty. " +
                "Use the source process step name as the target to claim within the same step.",
                nameof(targetStepName));
        }
    }

    /// <summary>
    /// Resolves both step names and throws one InvalidOperationException that names every missing
    /// step and the connected database, so a caller sees both problems at once. When the names are
    /// equal by ordinal comparison, only one query runs and the same id is returned twice. If
    /// source 'Scan' exists and target 'Export' does not, the message lists only the target.
    /// </summary>
    private static (long SourceProcessStepId, long TargetProcessStepId) ResolveClaimProcessSteps(
        SqlDbContext context,
        string sourceStepName,
        string targetStepName)
    {
        var sourceProcessStepId = ResolveProcessStepId(context, sourceStepName);
        var targetProcessStepId = sourceStepName == targetStepName
            ? sourceProcessStepId
            : ResolveProcessStepId(context, targetStepName);

        var missing = new List<string>();
        if (sourceProcessStepId is null)
        {
            missing.Add($"source process step '{sourceStepName}'");
        }

        if (targetProcessStepId is null)
        {
            missing.Add($"target process step '{targetStepName}'");
        }

        if (missing.Count > 0)
        {
            var databaseName = context.Database.GetDbConnection().Database;
            throw new InvalidOperationException(
                $"Document claim failed: {string.Join(" and ", missing)} not found in database " +
                $"'{databaseName}'. " +
                $"Source='{sourceStepName}', target='{targetStepName}'. " +
                $"Both process step names must exist in ProcessStepDefinitions. No documents were claimed.");
        }

        // Both values are non-null here because any null would already have thrown above.
        return (sourceProcessStepId.Value, targetProcessStepId.Value);
    }

    /// <summary>
    /// Casting Id to long? makes a missing row come back as null rather than 0, and SingleOrDefault
    /// throws if more than one definition has the same StepName.
    /// </summary>
    private static long? ResolveProcessStepId(SqlDbContext context, string stepName)
    {
        return context.ProcessStepDefinitions
            .Where(ps => ps.StepName == stepName)
            .Select(ps => (long?)ps.Id)
            .SingleOrDefault();
    }
}
