/*
 * Pushes the outcome of a document-processing run back into repository document rows, inside one
 * read-committed transaction. Execute picks one candidate per repository id from the process's
 * current and error export documents. It loads those rows and resolves document types up front,
 * then applies each update switched on in the settings plus the final Completed or Error state.
 * ORF file writes are collected during the loop and committed only after the database transaction
 * commits. When enabled, exact-duplicate groups are recalculated from both the pre-update and
 * post-update hashes before the commit.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.EntityFrameworkCore;
using Brateria.Enterprise.Activities.Inventory.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Repository.Data;
using Brateria.Enterprise.Repository.Entities;
using Brateria.Enterprise.Repository.Helpers;
using Brateria.Enterprise.Repository.Services;
using DocumentState = Brateria.Enterprise.Repository.Entities.DocumentState;

namespace Brateria.Enterprise.Activities.Inventory.Services;

/// <summary>
/// Holds per-run settings in fields assigned by Execute, so every private helper that reads them is
/// valid only while Execute runs.
/// </summary>
internal sealed class UpdateInventoryService
{
    private readonly IProgress<ProgressMessage>? _progress;
    private readonly int _processId;
    private readonly CancellationToken _ct;
    /// <summary>
    /// Assigned with null! and set at the start of Execute; CreateContext and ApplyUpdates depend
    /// on it having been set there.
    /// </summary>
    private InventorySettings _settings = null!;
    private InventoryUpdateSettings _updateSettings = null!;

    public UpdateInventoryService(IProgress<ProgressMessage>? progress, int processId, CancellationToken ct)
    {
        _progress = progress;
        _processId = processId;
        _ct = ct;
    }

    /// <summary>
    /// Returns true on every normal path, including when there is nothing to update; failures
    /// surface as exceptions, and cancellation surfaces through ThrowIfCancellationRequested in the
    /// loop.
    /// </summary>
    public bool Execute(IDocumentProcess docProcess, InventorySettings settings)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _updateSettings = settings.InventoryActionObject as InventoryUpdateSettings
            ?? throw new InvalidOperationException("InventoryUpdate settings are missing.");

        // This check only reports; it does not return, so final state and error message are still
        // written even when every update flag is off.
        if (!HasEnabledUpdates())
        {
            ReportProgress("Inventory field update skipped. Final document state will still be updated.");
        }

        var updateCandidates = ResolveUpdateCandidates(docProcess);
        if (updateCandidates.Count == 0)
        {
            ReportProgress("Inventory update skipped. No current or error documents have a repository document id.");
            return true;
        }

        ReportProgress($"Starting inventory update for {updateCandidates.Count} document(s)...");

        // The context, transaction and lock calls sit outside the try, so a failure there happens
        // before any ORF write is created and nothing needs disposing.
        using var context = CreateContext();
        var repositoryIds = updateCandidates.Select(item => item.RepositoryDocumentId).Distinct().ToList();
        using var transaction = context.Database.BeginTransaction(IsolationLevel.ReadCommitted);
        // The write lock and the lease check both run inside the new transaction, before any
        // repository row is read.
        InventoryWriteLock.Acquire(context);
        InventoryWriteLock.RequireUnleased(context, repositoryIds);
        var pendingOrfWrites = new List<InventoryOrfWrite>();

        try
        {
            // Properties are loaded eagerly because ApplyUpdates reads and fills them; rows absent
            // from the database are later counted as missing.
            var repositoryDocuments = context.Documents
                .Include(d => d.Properties)
                .Where(d => repositoryIds.Contains(d.Id))
                .ToDictionary(d => d.Id);

            // Only non-error candidates whose repository row exists count as valid: their ORF and
            // hash may change, and they drive duplicate recalculation.
            var validOrfIds = updateCandidates
                .Where(item => !IsErrorDocument(item.Document))
                .Select(item => item.RepositoryDocumentId)
                .Distinct()
                .Where(repositoryDocuments.ContainsKey)
                .ToArray();
            // Hashes are captured before ApplyUpdates can overwrite them, so the old duplicate
            // groups can still be found after SaveChanges.
            var previousHashesByDocumentId = validOrfIds.ToDictionary(id => id, id => repositoryDocuments[id].Hash);

            var classificationMap = LoadClassificationMap(context, updateCandidates.Where(item => !IsErrorDocument(item.Document)).ToList());
            var dossierManagerDossierId = ResolveDossierManagerDossierId(docProcess);
            var updatedCount = 0;
            var missingCount = 0;
            var completedCount = 0;
            var errorCount = 0;

            foreach (var candidate in updateCandidates)
            {
                _ct.ThrowIfCancellationRequested();

                if (!repositoryDocuments.TryGetValue(candidate.RepositoryDocumentId, out var repositoryDocument))
                {
                    missingCount++;
                    ReportProgress($"Repository document '{candidate.RepositoryDocumentId}' not found for '{candidate.Document.StoredFullName}'", isError: true);
                    continue;
                }

                // Missing documents were skipped above, so completedCount plus errorCount plus
                // missingCount equals the candidate count.
                if (ResolveFinalState(candidate.Document) == DocumentState.Error)
                {
                    errorCount++;
                }
                else
                {
                    completedCount++;
                }

                if (_updateSettings.UpdateOrfFile && !IsErrorDocument(candidate.Document))
                {
                    var orfPath = OrfExportPath(candidate.Document);
                    if (!string.IsNullOrWhiteSpace(orfPath))
                    {
                        var targetPath = Path.GetFullPath(orfPath);
                        // Both sides are lowercased so the comparison with stored validation paths
                        // ignores case, e.g. C:\Out\A.orf matches c:\out\a.orf.
                        var normalizedTargetPath = targetPath.ToLowerInvariant();
                        if (context.SelectionListValidationArtifacts.Any(a => a.StoragePath.ToLower() == normalizedTargetPath))
                        {
                            // Throwing here leaves the transaction uncommitted, so it is rolled
                            // back when disposed, and every ORF write already collected is
                            // disposed without Commit.
                            throw new InvalidOperationException(
                                "An immutable validation ORF cannot be overwritten. Configure a separate Inventory ORF export location.");
                        }

                        // Save may return null; only non-null writes are tracked for Commit and
                        // Dispose.
                        var orfWrite = InventoryOrfWrite.Save(candidate.Document, targetPath, _processId, _ct);
                        if (orfWrite != null)
                        {
                            pendingOrfWrites.Add(orfWrite);
                        }
                    }
                }

                if (ApplyUpdates(context, repositoryDocument, candidate.Document, classificationMap, dossierManagerDossierId))
                {
                    updatedCount++;
                }
            }

            if (context.ChangeTracker.HasChanges())
            {
                context.SaveChanges();
            }

            if (_updateSettings.UpdateExactDuplicates)
            {
                // Old and new hashes are combined so that both the group a document left and the
                // group it joined are recalculated; for example, a document moving from hash A to
                // hash B affects groups A and B.
                var hashes = previousHashesByDocumentId.Values
                    .Concat(validOrfIds.Select(id => repositoryDocuments[id].Hash));
                // The async recalculation is waited on synchronously so that it runs on the same
                // context and open transaction before Commit.
                var duplicateResult = new InventoryExactDuplicateService(context)
                    .RecalculateAffectedAsync(hashes, validOrfIds, _ct)
                    .GetAwaiter()
                    .GetResult();
                ReportProgress($"Exact duplicates: {duplicateResult.Groups} groups, {duplicateResult.Changed} changed documents, {duplicateResult.MissingHashes} missing/invalid hashes.");
            }

            // The database commit comes first; ORF writes are committed only once it has
            // succeeded.
            transaction.Commit();
            foreach (var orfWrite in pendingOrfWrites)
            {
                orfWrite.Commit();
            }

            ReportProgress($"Inventory update completed. Updated {updatedCount} document(s), completed {completedCount}, error {errorCount}, missing {missingCount} repository document(s).");
            return true;
        }
        finally
        {
            // Every ORF write is disposed in reverse creation order, whether or not it was
            // committed.
            foreach (var orfWrite in pendingOrfWrites.AsEnumerable().Reverse())
            {
                orfWrite.Dispose();
            }
        }
    }

    /// <summary>
    /// Uses the first medium's OCR export file when set, otherwise the document's inventory ORF
    /// file name; may return null or blank, which callers treat as no ORF.
    /// </summary>
    private static string? OrfExportPath(WorkflowDocument document)
    {
        var medium = document.Media.FirstOrDefault();
        return string.IsNullOrWhiteSpace(medium?.OcrResultsExportFile)
            ? document.InventoryOrfFileName
            : medium.OcrResultsExportFile;
    }

    /// <summary>
    /// Documents with no repository id resolve to 0 and are dropped. When one id occurs more than
    /// once, for example in both the current and the error lists, the error document wins, so that
    /// id ends in Error state.
    /// </summary>
    private static List<InventoryUpdateCandidate> ResolveUpdateCandidates(IDocumentProcess docProcess)
    {
        return docProcess.CurrentExportDocuments
            .Concat(docProcess.AllExportDocumentsError)
            .Select(doc => new InventoryUpdateCandidate(doc, ResolveRepositoryDocumentId(doc) ?? 0))
            .Where(item => item.RepositoryDocumentId > 0)
            .GroupBy(item => item.RepositoryDocumentId)
            .Select(group =>
                group.FirstOrDefault(item => IsErrorDocument(item.Document))
                ?? group.First())
            .ToList();
    }

    /// <summary>
    /// Returns an empty map when type updates are off or no candidate has a type name, so
    /// ApplyUpdates then changes no type fields.
    /// </summary>
    private Dictionary<string, RepositoryClassification> LoadClassificationMap(
        SqlDbContext context,
        IReadOnlyCollection<InventoryUpdateCandidate> currentDocuments)
    {
        if (!_updateSettings.UpdateDocumentType)
        {
            return new Dictionary<string, RepositoryClassification>(StringComparer.OrdinalIgnoreCase);
        }

        var classifications = currentDocuments
            .Select(item => ResolveClassification(item.Document))
            .Where(classification => !string.IsNullOrWhiteSpace(classification.DocumentTypeName))
            .Distinct()
            .ToList();

        if (classifications.Count == 0)
        {
            return new Dictionary<string, RepositoryClassification>(StringComparer.OrdinalIgnoreCase);
        }

        var documentTypeNames = classifications
            .Select(classification => classification.DocumentTypeName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        var documentTypesByName = context.DocumentTypes
            .Where(dt => documentTypeNames.Contains(dt.Name))
            .ToDictionary(dt => dt.Name, dt => dt.Id, StringComparer.OrdinalIgnoreCase);

        // Subtype names are queried across all types at once, then narrowed to the right parent
        // type by the composite key.
        var requestedSubTypes = classifications
            .Where(classification => !string.IsNullOrWhiteSpace(classification.DocumentSubTypeName))
            .Select(classification => classification.DocumentSubTypeName!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // The rows are materialized with ToList before keys are built, so BuildSubTypeKey runs in
        // memory rather than in the query.
        var subTypesByKey = context.DocumentSubTypes
            .Where(dst => requestedSubTypes.Contains(dst.Name))
            .Select(dst => new { dst.DocumentTypeId, dst.Name, dst.Id })
            .ToList()
            .ToDictionary(
                item => BuildSubTypeKey(item.DocumentTypeId, item.Name),
                item => item.Id,
                StringComparer.OrdinalIgnoreCase);

        var result = new Dictionary<string, RepositoryClassification>(StringComparer.OrdinalIgnoreCase);
        foreach (var classification in classifications)
        {
            // Classifications whose type name has no database row get no map entry and leave the
            // document's type untouched.
            if (!documentTypesByName.TryGetValue(classification.DocumentTypeName, out var documentTypeId))
            {
                continue;
            }

            long? documentSubTypeId = null;
            // An unresolved subtype name still maps to the type with a null subtype id, which
            // clears any existing subtype on the document.
            if (!string.IsNullOrWhiteSpace(classification.DocumentSubTypeName)
                && subTypesByKey.TryGetValue(BuildSubTypeKey(documentTypeId, classification.DocumentSubTypeName), out var resolvedSubTypeId))
            {
                documentSubTypeId = resolvedSubTypeId;
            }

            result[BuildClassificationKey(classification)] = new RepositoryClassification(documentTypeId, documentSubTypeId);
        }

        return result;
    }

    /// <summary>
    /// Returns true when any field, property row or state changed. Error documents skip every
    /// optional section and only get the final state and error message.
    /// </summary>
    private bool ApplyUpdates(
        SqlDbContext context,
        Document repositoryDocument,
        WorkflowDocument document,
        IReadOnlyDictionary<string, RepositoryClassification> classificationMap,
        string? dossierManagerDossierId)
    {
        var changed = false;
        var isCompletedDocument = !IsErrorDocument(document);
        var medium = document.Media.FirstOrDefault();
        var properties = repositoryDocument.Properties;

        // The hash is recomputed only when the stored file still exists; a missing file leaves the
        // old hash in place.
        if (isCompletedDocument && _updateSettings.UpdateHash && !string.IsNullOrWhiteSpace(document.StoredFullName) && File.Exists(document.StoredFullName))
        {
            var computedHash = Brateria.Enterprise.Common.HashHelper.ComputeSha256(document.StoredFullName);
            // Arrays are compared by content here, because SetIfDifferent's default comparer would
            // compare byte arrays by reference.
            if (!ByteArrayEquals(repositoryDocument.Hash, computedHash))
            {
                repositoryDocument.Hash = computedHash;
                changed = true;
            }
        }

        if (isCompletedDocument && _updateSettings.UpdateDocumentType)
        {
            var classification = ResolveClassification(document);
            var classificationKey = BuildClassificationKey(classification);
            if (classificationMap.TryGetValue(classificationKey, out var resolvedClassification))
            {
                changed |= SetIfDifferent(repositoryDocument.DocumentTypeId, resolvedClassification.DocumentTypeId, value => repositoryDocument.DocumentTypeId = value);
                changed |= SetIfDifferent(repositoryDocument.DocumentSubTypeId, resolvedClassification.DocumentSubTypeId, value => repositoryDocument.DocumentSubTypeId = value);
            }
        }

        if (isCompletedDocument && _updateSettings.UpdateDossierManager)
        {
            var dossierManagerDocumentId = ResolveDossierManagerDocumentId(document);
            // A null or blank source value clears the stored id, because TrimToLength turns blank
            // into null and SetIfDifferent writes it.
            changed |= SetIfDifferent(repositoryDocument.DMDocumentId, TrimToLength(dossierManagerDocumentId, 128), value => repositoryDocument.DMDocumentId = value);
            changed |= SetIfDifferent(repositoryDocument.DMDossierId, TrimToLength(dossierManagerDossierId, 128), value => repositoryDocument.DMDossierId = value);
        }

        if (isCompletedDocument && _updateSettings.UpdateMetadataProps)
        {
            // EnsureProperties returns the same instance on later calls because the local is
            // reassigned, so at most one properties row is added per document.
            properties = EnsureProperties(context, repositoryDocument, properties);
            changed |= SetIfDifferent(properties.MetaAuthor, TrimToLength(document.PropAuthor, 256), value => properties.MetaAuthor = value);
            changed |= SetIfDifferent(properties.MetaDateCreated, document.PropDateCreated, value => properties.MetaDateCreated = value);
            changed |= SetIfDifferent(properties.MetaDateLastSaved, document.PropDateLastSaved, value => properties.MetaDateLastSaved = value);
            changed |= SetIfDifferent(properties.MetaLastSavedBy, TrimToLength(document.PropLastSavedBy, 256), value => properties.MetaLastSavedBy = value);
            changed |= SetIfDifferent(properties.MetaTitle, TrimToLength(document.PropTitle, 512), value => properties.MetaTitle = value);
            // The document title is kept in step with the metadata title and uses the same
            // 512-character limit.
            changed |= SetIfDifferent(repositoryDocument.Title, TrimToLength(document.PropTitle, 512), value => repositoryDocument.Title = value);
        }

        var orfPath = OrfExportPath(document);
        if (isCompletedDocument && _updateSettings.UpdateOrfFile && medium != null && !string.IsNullOrWhiteSpace(orfPath))
        {
            properties = EnsureProperties(context, repositoryDocument, properties);
            changed |= SetIfDifferent(properties.OrfFileName, TrimToLength(orfPath, 1024), value => properties.OrfFileName = value);

            // A page count of zero or less is treated as unknown and never overwrites the stored
            // count.
            if (medium.PageCount > 0)
            {
                changed |= SetIfDifferent(properties.PageCount, medium.PageCount, value => properties.PageCount = value);
            }
        }

        if (isCompletedDocument && _updateSettings.UpdateMarkdownFile && medium != null && !string.IsNullOrWhiteSpace(medium.MarkdownFile))
        {
            properties = EnsureProperties(context, repositoryDocument, properties);
            changed |= SetIfDifferent(properties.MarkdownFileName, TrimToLength(medium.MarkdownFile, 1024), value => properties.MarkdownFileName = value);
        }

        changed |= ApplyFinalState(context, repositoryDocument, document);

        if (changed)
        {
            // UpdatedAt is touched only on a real change, so unchanged documents produce no
            // update.
            repositoryDocument.UpdatedAt = DateTime.UtcNow;
        }

        return changed;
    }

    /// <summary>
    /// Writes a status history row only on an actual state change. The process step is copied to
    /// both From and To because this method never moves a document between steps.
    /// </summary>
    private bool ApplyFinalState(
        SqlDbContext context,
        Document repositoryDocument,
        WorkflowDocument document)
    {
        var targetState = ResolveFinalState(document);
        var originalState = repositoryDocument.State;
        var processStepId = repositoryDocument.ProcessStepId;
        var stateNote = ResolveFinalStateNote(document, targetState);
        var changed = false;

        if (repositoryDocument.State != targetState)
        {
            repositoryDocument.State = targetState;
            repositoryDocument.ProcessedAt = DateTime.UtcNow;
            changed = true;
            context.DocumentStatusHistories.Add(new DocumentStatusHistory
            {
                DocumentId = repositoryDocument.Id,
                StatsProcessId = _processId > 0 ? _processId : null,
                FromProcessStepId = processStepId,
                FromState = originalState,
                ToProcessStepId = processStepId,
                ToState = targetState,
                Note = stateNote,
                ChangedBy = HistoryActorResolver.ResolveServiceName(),
                ChangedAt = DateTime.UtcNow
            });
        }

        // Non-error documents get a null message, which clears any previous error text; the stored
        // message allows 4000 characters, while the history note allows 2048.
        var errorMessage = targetState == DocumentState.Error
            ? TrimToLength(document.DocumentState?.Note, 4000)
            : null;
        changed |= SetIfDifferent(repositoryDocument.ErrorMessage, errorMessage, value => repositoryDocument.ErrorMessage = value);

        return changed;
    }

    private bool HasEnabledUpdates()
    {
        return _updateSettings.UpdateOrfFile
               || _updateSettings.UpdateMarkdownFile
               || _updateSettings.UpdateMetadataProps
               || _updateSettings.UpdateDocumentType
               || _updateSettings.UpdateHash
               || _updateSettings.UpdateExactDuplicates
               || _updateSettings.UpdateDossierManager;
    }

    /// <summary>
    /// Creates and attaches a new properties row only when the document has none; an existing
    /// instance is returned unchanged.
    /// </summary>
    private static DocumentProperties EnsureProperties(SqlDbContext context, Document repositoryDocument, DocumentProperties? properties)
    {
        if (properties != null)
        {
            return properties;
        }

        properties = new DocumentProperties
        {
            DocumentId = repositoryDocument.Id
        };
        repositoryDocument.Properties = properties;
        context.DocumentProperties.Add(properties);
        return properties;
    }

    /// <summary>
    /// Walks up the Parent chain and takes the first external id found, so a child document without
    /// its own id inherits its nearest ancestor's.
    /// </summary>
    private static long? ResolveRepositoryDocumentId(WorkflowDocument document)
    {
        for (var current = document; current != null; current = current.Parent)
        {
            if (current.DocumentIdExternalInt != null)
            {
                return current.DocumentIdExternalInt.Value;
            }
        }

        return null;
    }

    private static DocumentState ResolveFinalState(WorkflowDocument document)
    {
        return IsErrorDocument(document) ? DocumentState.Error : DocumentState.Completed;
    }

    private static bool IsErrorDocument(WorkflowDocument document)
    {
        return document.DocumentState?.State == Common.Structures.DocumentState.DocumentStates.Error;
    }

    private static string? ResolveFinalStateNote(WorkflowDocument document, DocumentState targetState)
    {
        return targetState != DocumentState.Error
            ? null
            : TrimToLength(document.DocumentState?.Note, 2048);
    }
    
    /// <summary>
    /// Only integer external ids are accepted, and they are normalized by the round trip, e.g. "
    /// 0042" becomes "42"; anything non-numeric yields null, which clears DMDossierId.
    /// </summary>
    private static string? ResolveDossierManagerDossierId(IDocumentProcess docProcess)
    {
        if (string.IsNullOrWhiteSpace(docProcess.ProcessIdExternal))
        {
            return null;
        }

        return int.TryParse(docProcess.ProcessIdExternal, out var dossierId)
            ? dossierId.ToString()
            : null;
    }

    private static string? ResolveDossierManagerDocumentId(WorkflowDocument document)
    {
        return document.DocumentIdExternal?.ToString();
    }

    /// <summary>
    /// Throws when no connection string is configured; a timeout of zero or less leaves the
    /// provider's default command timeout.
    /// </summary>
    private SqlDbContext CreateContext()
    {
        var optionsBuilder = new DbContextOptionsBuilder<SqlDbContext>();
        var connectionString = _settings.Database?.ConnectionString ?? throw new InvalidOperationException("Database configuration is missing.");
        InventoryDatabase.Configure(optionsBuilder, connectionString);

        var context = new SqlDbContext(optionsBuilder.Options);
        if (_settings.Timeout > 0)
        {
            context.Database.SetCommandTimeout(_settings.Timeout);
        }

        return context;
    }

    /// <summary>
    /// Two nulls count as equal through the reference check; a single null differs from any array,
    /// including an empty one.
    /// </summary>
    private static bool ByteArrayEquals(byte[]? left, byte[]? right)
    {
        if (ReferenceEquals(left, right))
        {
            return true;
        }

        if (left == null || right == null)
        {
            return false;
        }

        return left.AsSpan().SequenceEqual(right);
    }

    /// <summary>
    /// Null parts become empty strings, e.g. ("Invoice", null) gives "Invoice|", the same key
    /// LoadClassificationMap builds for that pair.
    /// </summary>
    private static string BuildClassificationKey((string DocumentTypeName, string? DocumentSubTypeName) classification)
    {
        return (classification.DocumentTypeName ?? string.Empty) + "|" + (classification.DocumentSubTypeName ?? string.Empty);
    }

    private static string BuildSubTypeKey(long documentTypeId, string subTypeName)
    {
        return $"{documentTypeId}|{subTypeName}";
    }

    /// <summary>
    /// A document with no types yields a null type name, which LoadClassificationMap filters out
    /// and which maps to the key "|" in ApplyUpdates, so nothing is updated.
    /// </summary>
    private static (string DocumentTypeName, string? DocumentSubTypeName) ResolveClassification(WorkflowDocument document)
    {
        if (document.DocumentTypes.Count == 0)
        {
            return (null!, null);
        }

        // A root type has an empty parent id or a blank parent path; its subtype is the first type
        // whose parent id matches the root.
        var rootType = document.DocumentTypes.FirstOrDefault(type => type.ParentId == Guid.Empty || string.IsNullOrWhiteSpace(type.ParentPath));
        if (rootType != null)
        {
            var subType = document.DocumentTypes.FirstOrDefault(type => type.ParentId == rootType.Id);
            return (rootType.Name, subType?.Name);
        }

        var firstType = document.DocumentTypes.First();
        if (!string.IsNullOrWhiteSpace(firstType.ParentPath))
        {
            // Without a root, the first type's parent path supplies the type name from its first
            // segment, e.g. path "Contracts > Leases" with name "Commercial" gives ("Contracts",
            // "Commercial").
            var parentPathSegments = firstType.ParentPath.Split(" > ", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var parentName = parentPathSegments.FirstOrDefault();
            return (parentName!, firstType.Name);
        }
        else
        {
            return (firstType.Name, null);
        }
    }

    /// <summary>
    /// Calls assign only when the values differ by the default comparer and reports whether it did,
    /// so callers can combine the results with |=.
    /// </summary>
    private static bool SetIfDifferent<T>(T currentValue, T newValue, Action<T> assign)
    {
        if (EqualityComparer<T>.Default.Equals(currentValue, newValue))
        {
            return false;
        }

        assign(newValue);
        return true;
    }

    /// <summary>
    /// Blank input becomes null and longer input is cut, e.g. "abcdef" with limit 4 gives "abcd".
    /// </summary>
    private static string? TrimToLength(string? value, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        return value.Length <= maxLength ? value : value[..maxLength];
    }

    /// <summary>
    /// Does nothing when no progress sink was supplied; isError selects the Error message type
    /// instead of Normal.
    /// </summary>
    private void ReportProgress(string message, bool isError = false)
    {
        _progress?.Report(new ProgressMessage(message, _processId,
            isError ? ProgressTypes.Error : ProgressTypes.Normal));
    }

    /// <summary>
    /// Pairs a workflow document with its resolved repository id, always greater than zero once
    /// ResolveUpdateCandidates has filtered the list.
    /// </summary>
    private sealed record InventoryUpdateCandidate(WorkflowDocument Document, long RepositoryDocumentId);
    private sealed record RepositoryClassification(long? DocumentTypeId, long? DocumentSubTypeId);
}
