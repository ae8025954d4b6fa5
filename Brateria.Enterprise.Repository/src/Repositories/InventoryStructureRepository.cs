/*
 * Stores and maintains inventory sources, document folders, custom tags and the tag links on
 * documents and folders, and computes a content hash for each folder's subtree. Each upsert
 * validates and normalizes its row, then looks for an existing row by a hash of its identity. It
 * checks that the stored text matches to catch hash collisions, then creates or updates the row
 * and saves at once. Tag mutations validate the tags once, then pass deduplicated document and
 * folder id arrays to two matching helpers; each helper saves on its own and returns how many
 * links changed. Folder hash recalculation uses FolderContentHashService on PostgreSQL and
 * otherwise combines sorted document hashes in memory, and all methods share the one injected
 * SqlDbContext.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Brateria.Enterprise.Repository.Data;
using Brateria.Enterprise.Repository.Entities;
using Brateria.Enterprise.Repository.Helpers;
using Brateria.Enterprise.Repository.Services;
using Brateria.Enterprise.Repository.Workflows;

namespace Brateria.Enterprise.Repository.Repositories;

public sealed class InventoryStructureRepository : IInventoryStructureRepository
{
    /// <summary>
    /// Limit on documents plus folders for an Assign without ConfirmLargeBatch, counted before ids
    /// are filtered or deduplicated; for example, 4000 documents and 1500 folders (5500) without
    /// confirmation throws.
    /// </summary>
    private const int MaxBulkTargets = 5000;
    private readonly SqlDbContext _db;

    public InventoryStructureRepository(SqlDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Sources are matched by type plus identifier hash. FileSystem identifiers go through
    /// InventoryFileSystemPath.Normalize instead of trimming; other identifiers must be non-blank,
    /// are trimmed, and may hold at most 2048 characters.
    /// </summary>
    public async Task<InventorySource> UpsertSourceAsync(InventorySourceUpsertRow row, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(row);

        var identifier = row.SourceType == InventorySourceType.FileSystem
            ? InventoryFileSystemPath.Normalize(row.SourceIdentifier)
            : RequiredTrimmed(row.SourceIdentifier, nameof(row.SourceIdentifier), 2048);
        var name = RequiredTrimmed(row.Name, nameof(row.Name), 256);
        // The hash comes from the normalized identifier, so two spellings that normalize to the
        // same text find the same row.
        var identifierHash = InventoryIdentityHash.ComputeSource(row.SourceType, identifier);

        var entity = await _db.InventorySources.SingleOrDefaultAsync(
            source => source.SourceType == row.SourceType && source.SourceIdentifierHash == identifierHash,
            cancellationToken);

        // A row with the same hash but different stored text counts as a collision and throws
        // instead of being overwritten; file-system identifiers are compared ignoring case, others
        // exactly.
        if (entity is not null && !string.Equals(
                entity.SourceIdentifier,
                identifier,
                row.SourceType == InventorySourceType.FileSystem
                    ? StringComparison.OrdinalIgnoreCase
                    : StringComparison.Ordinal))
        {
            throw new InvalidOperationException("An inventory source identifier hash collision was detected.");
        }

        if (entity is null)
        {
            // CreatedAt is set only for new rows, while UpdatedAt below is refreshed on every
            // upsert.
            entity = new InventorySource { CreatedAt = DateTime.UtcNow };
            _db.InventorySources.Add(entity);
        }

        entity.SourceType = row.SourceType;
        entity.SourceIdentifier = identifier;
        entity.SourceIdentifierHash = identifierHash;
        entity.Name = name;
        // Location is optional: a non-empty file-system location is normalized like the
        // identifier, and anything else is trimmed and silently cut to 2048 characters, with blank
        // becoming null.
        entity.Location = row.SourceType == InventorySourceType.FileSystem && !string.IsNullOrEmpty(row.Location)
            ? InventoryFileSystemPath.Normalize(row.Location)
            : Trimmed(row.Location, 2048);
        entity.Description = Trimmed(row.Description, 512);
        entity.IsActive = row.IsActive;
        entity.UpdatedAt = DateTime.UtcNow;

        await _db.SaveChangesAsync(cancellationToken);
        return entity;
    }

    /// <summary>
    /// Folders are matched first by source item id hash, then by path hash within the same source;
    /// the parent must exist, belong to the same source and must not lie inside the folder being
    /// placed.
    /// </summary>
    public async Task<DocumentFolder> UpsertFolderAsync(DocumentFolderUpsertRow row, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (row.InventorySourceId <= 0)
            throw new ArgumentOutOfRangeException(nameof(row.InventorySourceId));

        // On PostgreSQL a transaction is opened here only when none is active, so an outer
        // transaction keeps control of its commit; otherwise this stays null and nothing is
        // committed by this method.
        await using var transaction = _db.Database.IsNpgsql() && _db.Database.CurrentTransaction is null
            ? await _db.Database.BeginTransactionAsync(cancellationToken)
            : null;

        // The lock is acquired after the transaction starts and before any of the reads below.
        if (_db.Database.IsNpgsql())
            await InventoryWriteLock.AcquireAsync(_db, cancellationToken);

        // For example, "/a/b/" becomes "a\b", and null becomes the empty string.
        var relativePath = NormalizeRelativePath(row.RelativePath);
        // The path is upper-cased before hashing, so "A\B" and "a\b" give the same PathHash and
        // match the same folder.
        var pathHash = SHA256.HashData(Encoding.UTF8.GetBytes(relativePath.ToUpperInvariant()));
        // The item id is not trimmed; a blank id gives null and no hash, so the lookup falls back
        // to the path alone.
        var sourceItemId = OptionalIdentifier(row.SourceItemId, nameof(row.SourceItemId), 2048);
        var sourceItemIdHash = sourceItemId is null
            ? null
            : InventoryIdentityHash.Compute(sourceItemId);

        var sourceExists = await _db.InventorySources.AnyAsync(source => source.Id == row.InventorySourceId, cancellationToken);
        if (!sourceExists)
            throw new InvalidOperationException($"Inventory source {row.InventorySourceId} does not exist.");

        if (row.ParentDocumentFolderId is not null)
        {
            var parent = await _db.DocumentFolders.AsNoTracking()
                .SingleOrDefaultAsync(folder => folder.Id == row.ParentDocumentFolderId.Value, cancellationToken);
            if (parent is null)
                throw new InvalidOperationException($"Parent folder {row.ParentDocumentFolderId.Value} does not exist.");
            if (parent.InventorySourceId != row.InventorySourceId)
                throw new InvalidOperationException("A folder and its parent must belong to the same inventory source.");

            // Rejects the row when a folder already stored at the incoming path is the chosen
            // parent or one of its ancestors.
            await EnsureFolderIsNotDescendantAsync(row.InventorySourceId, parent.Id, relativePath, cancellationToken);
        }

        DocumentFolder? entity = null;
        if (sourceItemIdHash is not null)
        {
            entity = await _db.DocumentFolders.SingleOrDefaultAsync(
                folder => folder.InventorySourceId == row.InventorySourceId && folder.SourceItemIdHash == sourceItemIdHash,
                cancellationToken);
            // The collision check compares item ids exactly, including case.
            if (entity is not null && !string.Equals(entity.SourceItemId, sourceItemId, StringComparison.Ordinal))
                throw new InvalidOperationException("A folder source item identifier hash collision was detected.");
        }

        // When no row matches by item id, the path hash decides; a folder renamed at the source
        // keeps its item id and so gets its path updated instead of a second row.
        entity ??= await _db.DocumentFolders.SingleOrDefaultAsync(
            folder => folder.InventorySourceId == row.InventorySourceId && folder.PathHash == pathHash,
            cancellationToken);

        // Repeats the ancestry check with the matched row's stored path, which can differ from the
        // incoming path when the match came by item id.
        if (entity is not null && row.ParentDocumentFolderId is not null)
            await EnsureFolderIsNotDescendantAsync(row.InventorySourceId, row.ParentDocumentFolderId.Value, entity.RelativePath, cancellationToken);

        if (entity is null)
        {
            entity = new DocumentFolder { CreatedAt = DateTime.UtcNow };
            _db.DocumentFolders.Add(entity);
        }

        entity.InventorySourceId = row.InventorySourceId;
        entity.ParentDocumentFolderId = row.ParentDocumentFolderId;
        entity.SourceItemId = sourceItemId;
        entity.SourceItemIdHash = sourceItemIdHash;
        entity.RelativePath = relativePath;
        entity.PathHash = pathHash;
        entity.Status = row.Status;
        entity.UpdatedAt = DateTime.UtcNow;

        // Saving comes before the commit, so a failing save skips the commit and disposal ends the
        // transaction uncommitted.
        await _db.SaveChangesAsync(cancellationToken);
        if (transaction is not null)
            await transaction.CommitAsync(cancellationToken);
        return entity;
    }

    /// <summary>
    /// Tags come back untracked and sorted by name, so changes made to them are not saved through
    /// this context.
    /// </summary>
    public async Task<IReadOnlyList<CustomTag>> GetCustomTagsAsync(
        bool includeInactive = true,
        CancellationToken cancellationToken = default)
    {
        var query = _db.CustomTags.AsNoTracking().AsQueryable();
        if (!includeInactive)
            query = query.Where(tag => tag.IsActive);

        return await query.OrderBy(tag => tag.Name).ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Id 0 creates a tag and a positive Id updates that tag; a name already used by another tag,
    /// ignoring case, throws.
    /// </summary>
    public async Task<CustomTag> UpsertCustomTagAsync(CustomTagUpsertRow row, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(row);
        var name = RequiredTrimmed(row.Name, nameof(row.Name), 128);
        var normalizedName = name.ToUpper();
        // Excluding the row's own Id lets a tag keep its name or change only its letter case.
        var duplicate = await _db.CustomTags.AnyAsync(
            tag => tag.Name.ToUpper() == normalizedName && tag.Id != row.Id,
            cancellationToken);
        if (duplicate)
            throw new InvalidOperationException($"A custom tag named '{name}' already exists.");

        // SingleAsync throws when a positive Id has no tag.
        var entity = row.Id > 0
            ? await _db.CustomTags.SingleAsync(tag => tag.Id == row.Id, cancellationToken)
            : new CustomTag { CreatedAt = DateTime.UtcNow };

        if (row.Id == 0)
            _db.CustomTags.Add(entity);

        entity.Name = name;
        entity.Description = Trimmed(row.Description, 512);
        entity.IsActive = row.IsActive;
        entity.UpdatedAt = DateTime.UtcNow;

        await _db.SaveChangesAsync(cancellationToken);
        return entity;
    }

    /// <summary>
    /// Assigns or removes the given tags on documents and folders and returns the total number of
    /// links added or removed.
    /// </summary>
    public async Task<int> MutateCustomTagsAsync(
        CustomTagMutationRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Non-positive ids are dropped and duplicates removed; if none remain, the call throws.
        var tagIds = request.CustomTagIds.Where(id => id > 0).Distinct().ToArray();
        if (tagIds.Length == 0)
            throw new ArgumentException("At least one valid custom tag is required.", nameof(request));
        if (request.Action == CustomTagMutationAction.Assign && !request.ConfirmLargeBatch
            && request.DocumentIds.Count + request.FolderIds.Count > MaxBulkTargets)
            throw new InvalidOperationException("Large tag assignments require explicit confirmation.");

        var tags = await _db.CustomTags.Where(tag => tagIds.Contains(tag.Id)).ToListAsync(cancellationToken);
        // The ids are distinct, so a count mismatch means at least one id has no tag row.
        if (tags.Count != tagIds.Length)
            throw new InvalidOperationException("One or more custom tags do not exist.");
        // Inactive tags can still be removed, but not assigned.
        if (request.Action == CustomTagMutationAction.Assign && tags.Any(tag => !tag.IsActive))
            throw new InvalidOperationException("Only active existing custom tags can be assigned.");

        // Documents are handled first and each helper saves on its own, so a failure in the folder
        // step comes after the document links are already saved.
        return await MutateDocumentTagsAsync(request.DocumentIds.Where(id => id > 0).Distinct().ToArray(), tagIds, request, cancellationToken)
            + await MutateFolderTagsAsync(request.FolderIds.Where(id => id > 0).Distinct().ToArray(), tagIds, request, cancellationToken);
    }

    /// <summary>
    /// Runs the mode-based calculation through FolderContentHashService, passing on the progress
    /// and log callbacks.
    /// </summary>
    public Task<FolderHashRunResult> RecalculateFolderContentHashesAsync(
        FolderHashCalculationMode mode,
        Action<FolderHashRunResult>? progress = null,
        Action<string>? log = null,
        CancellationToken cancellationToken = default)
        => new FolderContentHashService(_db).CalculateAsync(mode, progress, log, cancellationToken);

    /// <summary>
    /// Recomputes hashes for one source, optionally only for the given folders; each selected
    /// folder's hash covers every top-level document in its subtree.
    /// </summary>
    public async Task<FolderHashRecalculationResult> RecalculateFolderContentHashesAsync(
        long inventorySourceId,
        IReadOnlyCollection<long>? folderIds = null,
        CancellationToken cancellationToken = default)
    {
        if (_db.Database.IsNpgsql())
        {
            var runResult = await new FolderContentHashService(_db).CalculateAsync(
                FolderHashCalculationMode.All,
                null,
                null,
                cancellationToken,
                inventorySourceId,
                folderIds);
            // checked makes the long-to-int casts throw OverflowException instead of wrapping; the
            // total reported is Calculated plus Incomplete.
            return checked(new FolderHashRecalculationResult(
                (int)(runResult.Calculated + runResult.Incomplete),
                (int)runResult.Calculated,
                (int)runResult.Incomplete));
        }

        // Folders are loaded tracked, so the ContentHash changes below are written by the final
        // SaveChangesAsync.
        var folders = await _db.DocumentFolders
            .Where(folder => folder.InventorySourceId == inventorySourceId)
            .OrderBy(folder => folder.RelativePath)
            .ToListAsync(cancellationToken);
        if (folders.Count == 0)
            return new FolderHashRecalculationResult(0, 0, 0);

        // With no folder ids, every folder of the source is selected; ids that are all
        // non-positive leave the set empty, and the result is (0, 0, 0).
        var selectedIds = folderIds is { Count: > 0 }
            ? folderIds.Where(id => id > 0).Distinct().ToHashSet()
            : folders.Select(folder => folder.Id).ToHashSet();
        // Any selected id that is not a folder of this source throws before anything changes.
        if (selectedIds.Any(id => folders.All(folder => folder.Id != id)))
            throw new InvalidOperationException("One or more selected folders do not belong to the inventory source.");

        // Groups folders by parent id, so root folders sit under the null key.
        var childByParent = folders.ToLookup(folder => folder.ParentDocumentFolderId);
        // Only top-level documents with a folder are counted, grouped by folder id; documents that
        // have a ParentDocumentId are left out.
        var documentsByFolder = (await _db.Documents.AsNoTracking()
            .Where(document => document.InventorySourceId == inventorySourceId
                && document.ParentDocumentId == null
                && document.DocumentFolderId != null)
            .Select(document => new { FolderId = document.DocumentFolderId!.Value, document.Hash })
            .ToListAsync(cancellationToken))
            .ToLookup(document => document.FolderId);

        var active = 0;
        var incomplete = 0;
        var now = DateTime.UtcNow;
        foreach (var folder in folders.Where(folder => selectedIds.Contains(folder.Id)))
        {
            // The subtree set includes the folder itself.
            var folderIdsInTree = GetDescendantFolderIds(folder.Id, childByParent);
            var hashes = folderIdsInTree
                .SelectMany(id => documentsByFolder[id])
                .Select(item => item.Hash)
                .ToList();

            // Any document hash that is missing or not 32 bytes long clears the folder's hash and
            // counts it as incomplete; a subtree with no documents passes and gets the SHA-256 of
            // empty input.
            if (hashes.Any(hash => hash is not { Length: SHA256.HashSizeInBytes }))
            {
                folder.ContentHash = null;
                incomplete++;
            }
            else
            {
                using var aggregate = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                // Sorting byte-wise makes the result independent of document and folder order;
                // duplicate hashes are each appended.
                foreach (var hash in hashes.Select(hash => hash).OrderBy(hash => hash, ByteArrayComparer.Instance))
                    aggregate.AppendData(hash);
                folder.ContentHash = aggregate.GetHashAndReset();
                active++;
            }

            // Complete and incomplete folders both get the same run timestamp.
            folder.ContentHashCalculatedAt = now;
        }

        await _db.SaveChangesAsync(cancellationToken);
        // Each selected id matches exactly one loaded folder, so the first count equals active
        // plus incomplete.
        return new FolderHashRecalculationResult(selectedIds.Count, active, incomplete);
    }

    /// <summary>
    /// Adds or removes document-tag links; callers pass positive, distinct target and tag ids.
    /// </summary>
    private async Task<int> MutateDocumentTagsAsync(
        long[] targetIds,
        long[] tagIds,
        CustomTagMutationRequest request,
        CancellationToken cancellationToken)
    {
        if (targetIds.Length == 0)
            return 0;

        var existingIds = await _db.Documents.Where(document => targetIds.Contains(document.Id))
            .Select(document => document.Id)
            .ToListAsync(cancellationToken);
        // Throws before any change if a document does not exist.
        EnsureAllTargetsExist(targetIds, existingIds);

        // Removal deletes only links that exist, so the count can be less than targets times tags.
        if (request.Action == CustomTagMutationAction.Remove)
        {
            var toRemove = await _db.DocumentCustomTags
                .Where(link => targetIds.Contains(link.DocumentId) && tagIds.Contains(link.CustomTagId))
                .ToListAsync(cancellationToken);
            _db.DocumentCustomTags.RemoveRange(toRemove);
            await _db.SaveChangesAsync(cancellationToken);
            return toRemove.Count;
        }

        var existing = await _db.DocumentCustomTags
            .Where(link => targetIds.Contains(link.DocumentId) && tagIds.Contains(link.CustomTagId))
            .Select(link => new { link.DocumentId, link.CustomTagId }).ToListAsync(cancellationToken);
        var existingSet = existing.Select(link => ValueTuple.Create(link.DocumentId, link.CustomTagId)).ToHashSet();
        var now = DateTime.UtcNow;
        // Builds every document-tag pair minus those already linked; for example, 3 documents and
        // 2 tags with 1 existing link give 5 new links.
        var links = targetIds.SelectMany(documentId => tagIds.Select(tagId => ValueTuple.Create(documentId, tagId)))
            .Where(pair => !existingSet.Contains(pair))
            .Select(pair => new DocumentCustomTag
            {
                DocumentId = pair.Item1,
                CustomTagId = pair.Item2,
                AssignedAt = now,
                AssignedBy = Trimmed(request.AssignedBy, 256)
            })
            .ToList();
        _db.DocumentCustomTags.AddRange(links);
        await _db.SaveChangesAsync(cancellationToken);
        return links.Count;
    }

    /// <summary>
    /// Same steps as MutateDocumentTagsAsync, applied to folder-tag links.
    /// </summary>
    private async Task<int> MutateFolderTagsAsync(
        long[] targetIds,
        long[] tagIds,
        CustomTagMutationRequest request,
        CancellationToken cancellationToken)
    {
        if (targetIds.Length == 0)
            return 0;

        var existingIds = await _db.DocumentFolders.Where(folder => targetIds.Contains(folder.Id))
            .Select(folder => folder.Id)
            .ToListAsync(cancellationToken);
        EnsureAllTargetsExist(targetIds, existingIds);

        if (request.Action == CustomTagMutationAction.Remove)
        {
            var toRemove = await _db.DocumentFolderCustomTags
                .Where(link => targetIds.Contains(link.DocumentFolderId) && tagIds.Contains(link.CustomTagId))
                .ToListAsync(cancellationToken);
            _db.DocumentFolderCustomTags.RemoveRange(toRemove);
            await _db.SaveChangesAsync(cancellationToken);
            return toRemove.Count;
        }

        var existing = await _db.DocumentFolderCustomTags
            .Where(link => targetIds.Contains(link.DocumentFolderId) && tagIds.Contains(link.CustomTagId))
            .Select(link => new { link.DocumentFolderId, link.CustomTagId }).ToListAsync(cancellationToken);
        var existingSet = existing.Select(link => ValueTuple.Create(link.DocumentFolderId, link.CustomTagId)).ToHashSet();
        var now = DateTime.UtcNow;
        var links = targetIds.SelectMany(folderId => tagIds.Select(tagId => ValueTuple.Create(folderId, tagId)))
            .Where(pair => !existingSet.Contains(pair))
            .Select(pair => new DocumentFolderCustomTag
            {
                DocumentFolderId = pair.Item1,
                CustomTagId = pair.Item2,
                AssignedAt = now,
                AssignedBy = Trimmed(request.AssignedBy, 256)
            })
            .ToList();
        _db.DocumentFolderCustomTags.AddRange(links);
        await _db.SaveChangesAsync(cancellationToken);
        return links.Count;
    }

    /// <summary>
    /// Walks upward from parentId, one query per level, until a folder has no parent; it throws
    /// when it reaches the folder stored at relativePath or visits an id twice, and there is
    /// nothing to check when no folder has that path.
    /// </summary>
    private async Task EnsureFolderIsNotDescendantAsync(long inventorySourceId, long parentId, string relativePath, CancellationToken cancellationToken)
    {
        var candidate = await _db.DocumentFolders.AsNoTracking()
            .SingleOrDefaultAsync(folder => folder.InventorySourceId == inventorySourceId && folder.RelativePath == relativePath, cancellationToken);
        if (candidate is null)
            return;

        var visited = new HashSet<long>();
        long? currentId = parentId;
        while (currentId is not null)
        {
            if (!visited.Add(currentId.Value))
                throw new InvalidOperationException("A cycle was detected in the folder hierarchy.");
            if (currentId.Value == candidate.Id)
                throw new InvalidOperationException("A folder cannot be moved below itself or one of its descendants.");

            // An id with no row yields null here and ends the walk.
            currentId = await _db.DocumentFolders.AsNoTracking()
                .Where(folder => folder.Id == currentId.Value)
                .Select(folder => folder.ParentDocumentFolderId)
                .SingleOrDefaultAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Depth-first walk with an explicit stack that returns the root and all its descendants;
    /// reaching any id twice throws, for example when A's child B lists A as its child.
    /// </summary>
    private static HashSet<long> GetDescendantFolderIds(long rootId, ILookup<long?, DocumentFolder> children)
    {
        var results = new HashSet<long>();
        var pending = new Stack<long>();
        pending.Push(rootId);
        while (pending.Count > 0)
        {
            var id = pending.Pop();
            if (!results.Add(id))
                throw new InvalidOperationException("A cycle was detected in the document folder hierarchy.");
            foreach (var child in children[id])
                pending.Push(child.Id);
        }

        return results;
    }

    /// <summary>
    /// Orders arrays byte by byte, with a shorter prefix first and null first; for example {1,2}
    /// &lt; {1,3} and {1} &lt; {1,0}.
    /// </summary>
    private sealed class ByteArrayComparer : IComparer<byte[]>
    {
        public static ByteArrayComparer Instance { get; } = new();

        public int Compare(byte[]? left, byte[]? right)
        {
            if (left == right) return 0;
            if (left is null) return -1;
            if (right is null) return 1;
            for (var index = 0; index < Math.Min(left.Length, right.Length); index++)
            {
                var comparison = left[index].CompareTo(right[index]);
                if (comparison != 0) return comparison;
            }

            return left.Length.CompareTo(right.Length);
        }
    }

    /// <summary>
    /// Compares as sets, so order and duplicates don't matter; since existing comes from a query on
    /// the requested ids, any mismatch means a missing target.
    /// </summary>
    private static void EnsureAllTargetsExist(IEnumerable<long> requested, IEnumerable<long> existing)
    {
        if (!requested.ToHashSet().SetEquals(existing))
            throw new InvalidOperationException("One or more tag targets do not exist.");
    }

    /// <summary>
    /// Strips leading and trailing slashes of either kind and turns forward slashes into
    /// backslashes.
    /// </summary>
    private static string NormalizeRelativePath(string? value)
        => (value ?? string.Empty).Trim('\\', '/').Replace('/', '\\');

    /// <summary>
    /// Throws on blank input, or when the trimmed text is longer than maxLength.
    /// </summary>
    private static string RequiredTrimmed(string? value, string parameterName, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException("A non-empty value is required.", parameterName);
        var trimmed = value.Trim();
        if (trimmed.Length > maxLength)
            throw new ArgumentException($"The value cannot exceed {maxLength} characters.", parameterName);
        return trimmed;
    }

    /// <summary>
    /// Returns the value untrimmed, but still enforces the length limit.
    /// </summary>
    private static string? OptionalIdentifier(string? value, string parameterName, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;
        if (value.Length > maxLength)
            throw new ArgumentException($"The value cannot exceed {maxLength} characters.", parameterName);

        return value;
    }

    /// <summary>
    /// Blank becomes null, and longer text is cut to maxLength instead of throwing.
    /// </summary>
    private static string? Trimmed(string? value, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;
        var trimmed = value.Trim();
        return trimmed.Length <= maxLength ? trimmed : trimmed[..maxLength];
    }
}
