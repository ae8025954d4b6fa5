/*
 * Scans a directory tree into the inventory database in two phases: folders are first recorded as
 * Pending rows, then loaded back in id order and scanned one at a time. Execute checks the root
 * and ensures that the process step and inventory source rows exist. It then takes a PostgreSQL
 * advisory lock on a dedicated connection, seeds the root folder row, and keeps loading folder
 * batches until none remain past a moving id cursor. Scanning a folder records its child folders
 * as new Pending rows (when recursive) and bulk-upserts file metadata built in parallel. Counters
 * shared with the parallel workers use Interlocked, progress reports are serialized by a lock, and
 * Execute must run first because it sets the settings every other method reads.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Npgsql;
using Brateria.Enterprise.Activities.Inventory.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Repository.Data;
using Brateria.Enterprise.Repository.Entities;
using Brateria.Enterprise.Repository.Helpers;
using Brateria.Enterprise.Repository.Repositories;
using Brateria.Enterprise.Repository.Workflows;
using DocumentState = Brateria.Enterprise.Repository.Entities.DocumentState;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Brateria.Enterprise.Activities.Inventory.Services;

/// <summary>
/// Two-phase streaming filesystem inventory.
/// </summary>
internal sealed class FastInventoryService
{
    /// <summary>
    /// Step name used to find or create the process step definition; its id is stamped on every
    /// document row this service builds.
    /// </summary>
    private const string InventoryFastProcessStepName = "InventoryFast";
    /// <summary>
    /// FileBatchSize caps the files sent per bulk upsert; FolderBatchSize caps both the child
    /// folders inserted per transaction and the folders loaded per queue query.
    /// </summary>
    private const int FileBatchSize = 500, FolderBatchSize = 128;

    private readonly IProgress<ProgressMessage>? _progress;
    private readonly int _processId;
    private readonly CancellationToken _ct;
    /// <summary>
    /// Guards Report calls, because ProcessFastInventoryFile reports from Parallel.ForEach worker
    /// threads.
    /// </summary>
    private readonly object _progressLock = new();

    private long _processedCount;
    private long _processedFolderCount;
    /// <summary>
    /// Cursor for the folder queue: LoadFoldersToProcessAsync only returns ids above it, so a
    /// folder whose status stays selectable (for example Error with RetryErrorFolders set) is not
    /// loaded again in the same run.
    /// </summary>
    private long _lastFolderId;
    /// <summary>
    /// Compared before and after each folder so that file failures are charged to the folder being
    /// scanned.
    /// </summary>
    private long _fileErrors;
    private long _excludedEntries;
    /// <summary>
    /// These fields stay unset until Execute assigns them, so no other method may run before
    /// Execute.
    /// </summary>
    private InventorySettings _settings = null!;
    private InventoryFastSettings _fastSettings = null!;
    private long _inventoryFastProcessStepId;
    private string _rootFolderPath = string.Empty;
    private FolderExclusionMatcher _folderExclusions = null!;

    public FastInventoryService(IProgress<ProgressMessage>? progress, int processId, CancellationToken ct)
    {
        _progress = progress;
        _processId = processId;
        _ct = ct;
    }

    /// <summary>
    /// Returns true when the root is excluded, without touching the database. Returns false when
    /// the root cannot be accessed or another scan holds the source lock. Otherwise returns true
    /// only if the run leaves no unresolved folder errors and no file errors.
    /// </summary>
    public bool Execute(InventorySettings settings)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _fastSettings = settings.InventoryActionObject as InventoryFastSettings
            ?? throw new InvalidOperationException("InventoryFast settings are missing.");
        // Resets every counter and the cursor, so a reused instance starts from zero.
        _lastFolderId = _processedCount = _processedFolderCount = _fileErrors = _excludedEntries = 0L;
        _ct.ThrowIfCancellationRequested();
        // This runs outside the try below, so any failure while loading exclusions propagates
        // instead of turning into a false result.
        _folderExclusions = FolderExclusionMatcher.Load(_fastSettings);
        try
        {
            _rootFolderPath = NormalizeDisplayPath(_fastSettings.RootFolder);
            // The exclusion check runs before any database work, so an excluded root creates no
            // step, source or folder rows.
            if (_folderExclusions.IsExcluded(_rootFolderPath, out var rootReason))
            {
                Exclude(_rootFolderPath, rootReason);
                ReportProgress("Fast inventory completed. The root folder is excluded; no folders or files were changed.");
                return true;
            }
            // A missing root throws an IOException subtype, which the filter below turns into a
            // false result.
            var rootAttributes = File.GetAttributes(ToExtendedPath(_rootFolderPath));
            if ((rootAttributes & FileAttributes.Directory) == 0)
                throw new IOException("The inventory root is not a directory.");
            if ((rootAttributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("The inventory root is a directory link. Select its actual target instead.");
        }
        catch (Exception ex) when (IsFileSystemError(ex))
        {
            ReportProgress($"Cannot access inventory root '{_fastSettings.RootFolder}': {ex.Message}", true);
            return false;
        }

        ReportProgress("Starting fast inventory process...");
        // The step id must be known before any file rows are built, because
        // ProcessFastInventoryFile and SaveBatchToDatabaseAsync both read it.
        _inventoryFastProcessStepId = EnsureInventoryFastProcessStepAsync().GetAwaiter().GetResult();
        var sourceId = EnsureInventorySourceAsync().GetAwaiter().GetResult();

        // Pooling is turned off so that disposing the connection closes the physical session,
        // which ends the session-level advisory lock instead of leaving it held by a pooled
        // connection.
        var builder = new NpgsqlConnectionStringBuilder(_settings.Database!.ConnectionString)
        {
            Pooling = false,
            KeepAlive = 30
        };

        using var lockConnection = new NpgsqlConnection(builder.ConnectionString);
        lockConnection.OpenAsync(_ct).GetAwaiter().GetResult();

        using (var lockCommand = new NpgsqlCommand("SELECT pg_try_advisory_lock(@source)", lockConnection))
        {
            // The lock key is the negated source id; for example, source 42 locks key -42.
            lockCommand.Parameters.AddWithValue("source", -sourceId);
            // pg_try_advisory_lock returns false at once when another session holds the key, so a
            // second scan of the same source stops instead of waiting.
            if (!(bool)lockCommand.ExecuteScalarAsync(_ct).GetAwaiter().GetResult()!)
            {
                ReportProgress("Another fast inventory scan is already running for this source.", true);
                return false;
            }
        }

        // Seeds the queue with the root row (empty relative path); if the row already exists it is
        // left as it is.
        EnsureDocumentFolderAsync(sourceId, string.Empty).GetAwaiter().GetResult();
        while (true)
        {
            _ct.ThrowIfCancellationRequested();
            // A trivial query on the lock connection each round keeps that session in use while
            // the scan runs on other connections.
            using (var keepAlive = new NpgsqlCommand("SELECT 1", lockConnection))
                keepAlive.ExecuteScalarAsync(_ct).GetAwaiter().GetResult();

            // Child rows inserted while scanning are picked up by later rounds once their ids
            // exceed the cursor; the loop ends when no qualifying folder remains.
            var folders = LoadFoldersToProcessAsync(sourceId).GetAwaiter().GetResult();
            if (folders.Count == 0)
                break;
            foreach (var folder in folders)
            {
                _ct.ThrowIfCancellationRequested();
                ProcessFolderAsync(sourceId, folder).GetAwaiter().GetResult();
                // The cursor also advances past folders that were excluded and returned early.
                _lastFolderId = folder.Id;
            }
        }

        using var verificationContext = CreateContext();
        var unresolved = CountUnresolvedFoldersAsync(verificationContext, sourceId).GetAwaiter().GetResult();
        // Excluded entries never affect the outcome; for example, 0 unresolved folders and 0 file
        // errors yield "completed" even with 12 exclusions.
        var success = unresolved == 0 && _fileErrors == 0;
        ReportProgress($"Fast inventory {(success ? "completed" : "incomplete")}. Stored {_processedCount} file updates across {_processedFolderCount} folders; {unresolved} unresolved folder errors, {_fileErrors} file errors, {_excludedEntries} excluded entries.",
            isError: !success);
        return success;
    }

    /// <summary>
    /// Counts Error folders inside the scan's scope (only the root when not recursive). It streams
    /// their paths because the exclusion matcher runs in memory, and a folder excluded after it
    /// failed is not counted.
    /// </summary>
    private async Task<int> CountUnresolvedFoldersAsync(SqlDbContext context, long sourceId)
    {
        var count = 0;
        var relativePaths = context.DocumentFolders.AsNoTracking()
                .Where(f => f.InventorySourceId == sourceId
                    && (_fastSettings.IsImportRecursive || f.RelativePath == string.Empty)
                    && f.Status == DocumentFolderInventoryStatus.Error)
                .Select(f => f.RelativePath);
        await foreach (var relativePath in relativePaths.AsAsyncEnumerable().WithCancellation(_ct))
        {
            var path = BuildFolderPath(relativePath);
            if (_folderExclusions.IsExcluded(path, out _))
                continue;
            count++;
        }

        return count;
    }

    private async Task ProcessFolderAsync(long sourceId, DocumentFolder folder)
    {
        var path = BuildFolderPath(folder.RelativePath);
        // An excluded folder returns before any status change, so its row keeps whatever status it
        // had.
        if (_folderExclusions.IsExcluded(path, out var reason))
        {
            Exclude(path, reason!);
            return;
        }
        // Marked Processing before scanning; if the run stops mid-folder, the row stays Processing
        // and a later run loads it again.
        await UpdateFolderStatusAsync(folder.Id, DocumentFolderInventoryStatus.Processing);
        ReportProgress($"Scanning folder '{path}'");
        _ct.ThrowIfCancellationRequested();
        // Snapshot used below to count only the file errors raised while scanning this folder.
        var failuresBefore = Interlocked.Read(ref _fileErrors);
        string? enumerationError = null;

        try
        {
            // A link anywhere on the path marks the folder Processed without reading its dates or
            // enumerating it, so nothing beneath the link is inventoried.
            if (HasDirectoryLink(folder.RelativePath))
            {
                Exclude(path, "directory link");
                await UpdateFolderStatusAsync(folder.Id, DocumentFolderInventoryStatus.Processed, processedAt: DateTime.UtcNow);
                return;
            }

            // Throws IOException when the folder has disappeared, which the outer catch records as
            // this folder's error.
            await RefreshFolderDatesAsync(folder.Id, path);
            if (_fastSettings.IsImportRecursive)
            {
                // Child folders are inserted in transactions of up to 128, each with this folder
                // as parent.
                var pendingFolders = new List<string>(FolderBatchSize);
                try
                {
                    foreach (var childFolder in EnumerateChildFolderPaths(path))
                    {
                        _ct.ThrowIfCancellationRequested();
                        if (_folderExclusions.IsExcluded(childFolder, out var childReason))
                        {
                            Exclude(childFolder, childReason!);
                            continue;
                        }
                        pendingFolders.Add(childFolder);
                        if (pendingFolders.Count == FolderBatchSize)
                        {
                            await EnsureDocumentFoldersAsync(sourceId, pendingFolders, folder.Id);
                            pendingFolders.Clear();
                        }
                    }
                }
                catch (Exception ex) when (IsFileSystemError(ex)) { enumerationError = ex.Message; }

                if (pendingFolders.Count > 0)
                    await EnsureDocumentFoldersAsync(sourceId, pendingFolders, folder.Id);
            }

            var files = new List<string>(FileBatchSize);
            try
            {
                foreach (var file in EnumerateFilePaths(path))
                {
                    _ct.ThrowIfCancellationRequested();
                    files.Add(file);
                    if (files.Count == FileBatchSize)
                    {
                        await SaveFilesAsync(files, sourceId, folder);
                        files.Clear();
                    }
                }
            }
            catch (Exception ex) when (IsFileSystemError(ex))
            {
                // ??= keeps the first message, so a folder enumeration error takes precedence over
                // a file enumeration error.
                enumerationError ??= ex.Message;
            }
            // Flushes the final partial batch, including after an enumeration failure.
            if (files.Count > 0) await SaveFilesAsync(files, sourceId, folder);
        }
        catch (Exception ex) when (IsFileSystemError(ex))
        {
            enumerationError ??= ex.Message;
        }

        // Folders are scanned one after another, so the difference counts this folder's failures
        // only; for example, 3 before and 5 after gives 2.
        var errorsInFolder = Interlocked.Read(ref _fileErrors) - failuresBefore;
        if (enumerationError != null || errorsInFolder > 0)
        {
            // For example, "2 file errors. Access denied", or "2 file errors." once TrimEnd drops
            // the trailing space left by a null enumeration error.
            var error = $"{errorsInFolder} file errors. {enumerationError}".TrimEnd();
            await UpdateFolderStatusAsync(folder.Id, DocumentFolderInventoryStatus.Error, error);
            ReportProgress($"Folder '{path}' incomplete: {error}", true);
        }
        else
        {
            Interlocked.Increment(ref _processedFolderCount);
            // ProcessedAt is set only here and on the link path; UpdateFolderStatusAsync clears it
            // for every other status.
            await UpdateFolderStatusAsync(folder.Id, DocumentFolderInventoryStatus.Processed, processedAt: DateTime.UtcNow);
            ReportProgress($"Folder '{path}' completed");
        }
    }

    /// <summary>
    /// Stores the folder's local-time creation and write times. The disk is read before the
    /// transaction opens, and the row update runs under the inventory write lock; SingleAsync
    /// throws if the row no longer exists.
    /// </summary>
    private async Task RefreshFolderDatesAsync(long folderId, string path)
    {
        var directory = new DirectoryInfo(ToExtendedPath(path));
        directory.Refresh();
        if (!directory.Exists)
            throw new IOException($"Folder '{path}' is missing or inaccessible.");
        var created = directory.CreationTime;
        var modified = directory.LastWriteTime;
        await using var context = CreateContext();
        await using var transaction = await context.Database.BeginTransactionAsync(_ct);
        await InventoryWriteLock.AcquireAsync(context, _ct);
        var folder = await context.DocumentFolders.SingleAsync(f => f.Id == folderId, _ct);
        folder.DateCreated = created;
        folder.DateModified = modified;
        await context.SaveChangesAsync(_ct);
        await transaction.CommitAsync(_ct);
    }

    /// <summary>
    /// Rows the repository neither inserted nor updated are counted as skipped; for example, 500
    /// rows with 480 inserted and 15 updated leaves 5 skipped, which are added to the excluded
    /// count.
    /// </summary>
    private async Task SaveFilesAsync(List<string> files, long sourceId, DocumentFolder folder)
    {
        _ct.ThrowIfCancellationRequested();
        var rows = BuildFastInventoryRows(files, sourceId, folder);
        // A batch in which every file failed or was a link produces no rows and no database call.
        if (rows.Count == 0)
            return;
        var result = await SaveBatchToDatabaseAsync(rows);
        Interlocked.Add(ref _processedCount, result.InsertedCount + result.UpdatedCount);
        ReportProgress($"File batch completed ({result.InsertedCount} inserted, {result.UpdatedCount} metadata updates)");
        var skipped = rows.Count - result.InsertedCount - result.UpdatedCount;
        if (skipped > 0)
        {
            Interlocked.Add(ref _excludedEntries, skipped);
            ReportProgress($"Skipped metadata refresh for {skipped} documents currently processing or holding a workflow lease.");
        }
    }

    /// <summary>
    /// Checks the root and then each cumulative prefix of the relative path; for example, "a\b"
    /// checks root, root/a and root/a/b. An attribute read that fails throws and becomes the
    /// folder's error.
    /// </summary>
    private bool HasDirectoryLink(string relativePath)
    {
        var current = _rootFolderPath;
        if ((File.GetAttributes(ToExtendedPath(current)) & FileAttributes.ReparsePoint) != 0)
            return true;
        foreach (var segment in NormalizeRelativePath(relativePath).Split('\\', StringSplitOptions.RemoveEmptyEntries))
        {
            _ct.ThrowIfCancellationRequested();
            current = Path.Combine(current, segment);
            if ((File.GetAttributes(ToExtendedPath(current)) & FileAttributes.ReparsePoint) != 0)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Lazy enumeration: access errors surface during the caller's foreach, inside its try, and
    /// each yielded path has the extended prefix removed.
    /// </summary>
    private IEnumerable<string> EnumerateChildFolderPaths(string path)
    {
        foreach (var child in Directory.EnumerateDirectories(ToExtendedPath(path), "*", SearchOption.TopDirectoryOnly))
        {
            _ct.ThrowIfCancellationRequested();
            yield return NormalizeDiscoveredPath(child);
        }
    }

    /// <summary>
    /// State files are counted as excluded but are not reported one by one, unlike the entries
    /// passed to Exclude.
    /// </summary>
    private IEnumerable<string> EnumerateFilePaths(string path)
    {
        foreach (var file in Directory.EnumerateFiles(ToExtendedPath(path), "*", SearchOption.TopDirectoryOnly))
        {
            _ct.ThrowIfCancellationRequested();
            if (IsBrateriaStateFile(file))
            {
                Interlocked.Increment(ref _excludedEntries);
                continue;
            }
            yield return NormalizeDiscoveredPath(file);
        }
    }

    /// <summary>
    /// Path.GetExtension keeps the leading dot, and the set ignores case, so "scan.RDY" matches.
    /// </summary>
    private static readonly HashSet<string> BrateriaStateFileExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".rdy", ".bsy", ".err", ".erp", ".imp"
    };

    private static bool IsBrateriaStateFile(string path) => BrateriaStateFileExtensions.Contains(Path.GetExtension(path));

    /// <summary>
    /// Builds rows in parallel, using MaxDegreeOfParallelism when it is positive and the processor
    /// count otherwise. ConcurrentBag does not keep input order, so the returned rows come back in
    /// no fixed order.
    /// </summary>
    private List<DocumentImportRow> BuildFastInventoryRows(IReadOnlyCollection<string> files, long sourceId, DocumentFolder folder)
    {
        var rows = new ConcurrentBag<DocumentImportRow>();
        Parallel.ForEach(files, new ParallelOptions
        {
            CancellationToken = _ct,
            MaxDegreeOfParallelism = _settings.MaxDegreeOfParallelism > 0 ? _settings.MaxDegreeOfParallelism : Environment.ProcessorCount
        }, path =>
        {
            var row = ProcessFastInventoryFile(path, sourceId, folder.Id);
            if (row != null)
                rows.Add(row);
        });
        return rows.ToList();
    }

    /// <summary>
    /// Returns null for links and for files whose metadata cannot be read; each failure increments
    /// _fileErrors. Every row is marked Completed, with creation, update and processed times all
    /// set to the same UTC instant.
    /// </summary>
    private DocumentImportRow? ProcessFastInventoryFile(string path, long sourceId, long folderId)
    {
        _ct.ThrowIfCancellationRequested();
        try
        {
            var fileInfo = new FileInfo(ToExtendedPath(path));
            // Reading Length loads the file's metadata, so a file removed since enumeration throws
            // FileNotFoundException here and is counted as a file error.
            var identifier = fileInfo.Length;
            if ((fileInfo.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                Exclude(path, "file link");
                return null;
            }
            var now = DateTime.UtcNow;
            return new DocumentImportRow
            {
                InventorySourceId = sourceId,
                DocumentFolderId = folderId,
                FileName = fileInfo.Name,
                Extension = fileInfo.Extension.TrimStart('.'),
                FileSize = identifier,
                DateCreated = fileInfo.CreationTime,
                DateModified = fileInfo.LastWriteTime,
                ProcessStepId = _inventoryFastProcessStepId,
                State = DocumentState.Completed,
                CreatedAt = now,
                UpdatedAt = now,
                ProcessedAt = now
            };
        }
        catch (Exception ex) when (IsFileSystemError(ex))
        {
            Interlocked.Increment(ref _fileErrors);
            ReportProgress($"File '{path}' failed: {ex.Message}", true);
            return null;
        }
    }

    private void Exclude(string path, string reason)
    {
        Interlocked.Increment(ref _excludedEntries);
        ReportProgress($"Excluded '{path}': {reason}");
    }

    /// <summary>
    /// ArgumentException and NotSupportedException are included so that malformed paths count as
    /// file-system failures instead of aborting the run.
    /// </summary>
    private static bool IsFileSystemError(Exception ex) =>
        ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or System.Security.SecurityException;

    /// <summary>
    /// Finds the step by name or creates it with SortOrder one above the current maximum (1 when
    /// the table is empty). On a concurrent unique-key insert it clears tracked entities and loops
    /// to re-read the winner's row. An existing step has CanCreate and CanUpdateMetadata forced to
    /// true.
    /// </summary>
    private async Task<long> EnsureInventoryFastProcessStepAsync()
    {
        await using var context = CreateContext();
        while (true)
        {
            var processStep = await context.ProcessStepDefinitions
                .SingleOrDefaultAsync(step => step.StepName == InventoryFastProcessStepName, _ct);

            if (processStep == null)
            {
                var maximumOrder = await context.ProcessStepDefinitions
                    .Select(step => (int?)step.SortOrder)
                    .MaxAsync(_ct) ?? 0;
                processStep = new ProcessStepDefinition
                {
                    StepName = InventoryFastProcessStepName,
                    SortOrder = maximumOrder + 1
                };
                context.ProcessStepDefinitions.Add(processStep);

                try
                {
                    await context.SaveChangesAsync(_ct);
                }
                catch (DbUpdateException ex) when (IsUniqueConstraintViolation(ex))
                {
                    context.ChangeTracker.Clear();
                    continue;
                }

                return processStep.Id;
            }

            var hasChanges = false;
            if (!processStep.CanCreate)
            {
                processStep.CanCreate = true;
                hasChanges = true;
            }

            if (!processStep.CanUpdateMetadata)
            {
                processStep.CanUpdateMetadata = true;
                hasChanges = true;
            }

            if (hasChanges)
                await context.SaveChangesAsync(_ct);

            return processStep.Id;
        }
    }

    /// <summary>
    /// The source is keyed by the normalized InventoryDirectory, not by RootFolder. A configured
    /// ProcessName always overwrites the name; otherwise an existing name is kept and a missing one
    /// defaults to the last path segment. A unique-key race clears the tracker and retries, which
    /// then finds the other writer's row.
    /// </summary>
    private async Task<long> EnsureInventorySourceAsync()
    {
        await using var context = CreateContext();
        var path = NormalizeDisplayPath(_settings.InventoryDirectory);
        // The root is a full path: it is hashed as the repository hashes a file-system source
        // (InventoryStructureRepository), not as a relative folder path.
        var hash = InventoryIdentityHash.ComputeSource(InventorySourceType.FileSystem, path);
        while (true)
        {
            var inventorySource = await context.InventorySources.SingleOrDefaultAsync(x => x.SourceIdentifier == path, _ct);
            if (inventorySource == null)
            {
                inventorySource = new InventorySource { SourceIdentifier = path, SourceIdentifierHash = hash, Name = _fastSettings.ProcessName ?? GetDefaultRootFolderName(path) };
                context.InventorySources.Add(inventorySource);
            }
            else
            {
                // The hash is filled only when it is missing, so an existing value is never
                // replaced.
                if (_fastSettings.ProcessName is null)
                    inventorySource.Name ??= GetDefaultRootFolderName(path);
                else
                    inventorySource.Name = _fastSettings.ProcessName;
                inventorySource.SourceIdentifierHash ??= hash;
                inventorySource.UpdatedAt = DateTime.UtcNow;
            }
            try
            {
                await context.SaveChangesAsync(_ct);
                return inventorySource.Id;
            }
            catch (DbUpdateException ex) when (IsUniqueConstraintViolation(ex))
            {
                context.ChangeTracker.Clear();
            }
        }
    }

    /// <summary>
    /// Inserts one Pending folder row under the inventory write lock, resolving its parent by path.
    /// If the row already exists, the transaction is disposed uncommitted, and a unique-key race is
    /// rolled back and ignored, so repeated calls are harmless.
    /// </summary>
    private async Task EnsureDocumentFolderAsync(long inventorySourceId, string relativePath)
    {
        await using var context = CreateContext();
        await using var transaction = await context.Database.BeginTransactionAsync(_ct);
        await InventoryWriteLock.AcquireAsync(context, _ct);
        var normalizedRelativePath = NormalizeRelativePath(relativePath);
        var pathHash = ComputePathHash(normalizedRelativePath);

        var exists = await context.DocumentFolders.AsNoTracking()
            .AnyAsync(folder =>
                folder.InventorySourceId == inventorySourceId &&
                folder.RelativePath == normalizedRelativePath, _ct);

        if (exists)
            return;

        context.DocumentFolders.Add(new DocumentFolder
        {
            InventorySourceId = inventorySourceId,
            ParentDocumentFolderId = await ResolveParentFolderIdAsync(context, inventorySourceId, normalizedRelativePath),
            RelativePath = normalizedRelativePath,
            PathHash = pathHash,
            Status = DocumentFolderInventoryStatus.Pending,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        });

        try
        {
            await context.SaveChangesAsync(_ct);
            await transaction.CommitAsync(_ct);
        }
        catch (DbUpdateException ex) when (IsUniqueConstraintViolation(ex))
        {
            await transaction.RollbackAsync(_ct);
            return;
        }
    }

    /// <summary>
    /// Batch variant: paths are made relative, normalized and de-duplicated without regard to case,
    /// already-stored paths are skipped, and every new row gets the given parent id.
    /// </summary>
    private async Task EnsureDocumentFoldersAsync(long inventorySourceId, IReadOnlyCollection<string> folderPaths, long parentFolderId)
    {
        if (folderPaths.Count == 0)
            return;
        await using var context = CreateContext();
        await using var transaction = await context.Database.BeginTransactionAsync(_ct);
        await InventoryWriteLock.AcquireAsync(context, _ct);
        var normalizedRelativePaths = folderPaths.Select(GetRelativeFolderPath).Select(NormalizeRelativePath).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (normalizedRelativePaths.Count == 0)
            return;
        var existingPaths = await context.DocumentFolders.AsNoTracking()
            .Where(folder => folder.InventorySourceId == inventorySourceId && normalizedRelativePaths.Contains(folder.RelativePath))
            .Select(folder => folder.RelativePath)
            .ToListAsync(_ct);
        // Existing paths are matched in memory without regard to case; the database query above
        // uses the database's own comparison.
        var existing = new HashSet<string>(existingPaths, StringComparer.OrdinalIgnoreCase);
        var missingFolders = new List<DocumentFolder>();
        foreach (var normalizedRelativePath in normalizedRelativePaths)
        {
            if (existing.Contains(normalizedRelativePath))
                continue;
            var pathHash = ComputePathHash(normalizedRelativePath);
            missingFolders.Add(new DocumentFolder
            {
                InventorySourceId = inventorySourceId,
                ParentDocumentFolderId = parentFolderId,
                RelativePath = normalizedRelativePath,
                PathHash = pathHash,
                Status = DocumentFolderInventoryStatus.Pending,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            });
        }
        if (missingFolders.Count == 0)
            return;
        context.DocumentFolders.AddRange(missingFolders);
        try
        {
            await context.SaveChangesAsync(_ct);
            await transaction.CommitAsync(_ct);
        }
        catch (DbUpdateException ex) when (IsUniqueConstraintViolation(ex))
        {
            // After the rollback, each path is retried through EnsureDocumentFolderAsync, which
            // looks up the parent by path instead of using parentFolderId.
            await transaction.RollbackAsync(_ct);
            // Fall back to single-folder path, which is already conflict-safe.
            foreach (var path in normalizedRelativePaths)
                await EnsureDocumentFolderAsync(inventorySourceId, path);
        }
    }

    /// <summary>
    /// Drops the last segment to find the parent path; for example, "a\b\c" gives "a\b", and "a"
    /// gives the empty root path. Returns null for the root itself or when no parent row exists.
    /// </summary>
    private async Task<long?> ResolveParentFolderIdAsync(SqlDbContext context, long inventorySourceId, string normalizedRelativePath)
    {
        if (string.IsNullOrEmpty(normalizedRelativePath))
            return null;

        var separatorIndex = normalizedRelativePath.Contains('\\')
            ? normalizedRelativePath.LastIndexOf('\\')
            : -1;

        var parentPath = separatorIndex >= 0
            ? normalizedRelativePath[..separatorIndex]
            : string.Empty;

        parentPath = NormalizeRelativePath(parentPath);

        return await context.DocumentFolders
            .Where(folder =>
                folder.InventorySourceId == inventorySourceId &&
                folder.RelativePath == parentPath)
            .Select(folder => (long?)folder.Id)
            .SingleOrDefaultAsync(_ct);
    }

    /// <summary>
    /// Loads up to 128 folders above the cursor in id order. Pending and Processing are always
    /// included, so interrupted folders resume; Error and Processed are included only when their
    /// settings are enabled.
    /// </summary>
    private async Task<IReadOnlyList<DocumentFolder>> LoadFoldersToProcessAsync(long inventorySourceId)
    {
        await using var context = CreateContext();
        var folders = context.DocumentFolders.Where(f => f.InventorySourceId == inventorySourceId && f.Id > _lastFolderId);
        if (!_fastSettings.IsImportRecursive)
            folders = folders.Where(f => f.RelativePath == string.Empty);
        folders = folders.Where(f =>
            f.Status == DocumentFolderInventoryStatus.Pending || f.Status == DocumentFolderInventoryStatus.Processing
            || (_fastSettings.RetryErrorFolders && f.Status == DocumentFolderInventoryStatus.Error)
            || (_fastSettings.RescanProcessedFolders && f.Status == DocumentFolderInventoryStatus.Processed));
        return await folders.OrderBy(f => f.Id).Take(FolderBatchSize).AsNoTracking().ToListAsync(_ct);
    }

    /// <summary>
    /// Overwrites ErrorMessage (cleared when blank, cut to 4000 characters otherwise) and
    /// ProcessedAt (cleared unless passed) on every call.
    /// </summary>
    private async Task UpdateFolderStatusAsync(long folderId, DocumentFolderInventoryStatus status, string? errorMessage = null, DateTime? processedAt = null)
    {
        await using var context = CreateContext();
        var folder = await context.DocumentFolders.FirstAsync(item => item.Id == folderId, _ct);
        folder.Status = status;
        folder.ErrorMessage = string.IsNullOrWhiteSpace(errorMessage) ? null : TrimToLength(errorMessage, 4000);
        folder.LastCheckedAt = DateTime.UtcNow;
        folder.ProcessedAt = processedAt;
        folder.UpdatedAt = DateTime.UtcNow;
        await context.SaveChangesAsync(_ct);
    }

    /// <summary>
    /// Runs up to three attempts. A transient Npgsql error on the first or second attempt waits 2
    /// and then 4 seconds (2^retryCount); on the third attempt the filter no longer matches, so the
    /// exception propagates.
    /// </summary>
    private async Task<WorkflowBulkOperationResult> SaveBatchToDatabaseAsync(IReadOnlyCollection<DocumentImportRow> documentRows)
    {
        var retryCount = 0;
        while (retryCount < 3)
        {
            try
            {
                await using var context = CreateContext();
                var repository = new WorkflowDocumentRepository(context, Microsoft.Extensions.Logging.Abstractions.NullLogger<WorkflowDocumentRepository>.Instance);
                return await repository.BulkUpsertFileInventoryAsync(documentRows, _inventoryFastProcessStepId, DocumentState.Completed, _ct);
            }
            catch (NpgsqlException ex) when (ex.IsTransient && retryCount < 2 && !_ct.IsCancellationRequested)
            {
                retryCount++;
                ReportProgress($"Database save attempt {retryCount} failed, retrying... Error: {ex.Message}");
                await Task.Delay(TimeSpan.FromSeconds(Math.Pow(2, retryCount)), _ct);
            }
        }
        throw new InvalidOperationException("Database save failed after the maximum number of retries.");
    }

    /// <summary>
    /// Each call builds a new context; the command timeout is applied only when the configured
    /// timeout is positive.
    /// </summary>
    private SqlDbContext CreateContext()
    {
        var optionsBuilder = new DbContextOptionsBuilder<SqlDbContext>();
        var connectionString = _settings.Database?.ConnectionString
            ?? throw new InvalidOperationException("Database configuration is missing.");
        InventoryDatabase.Configure(optionsBuilder, connectionString);
        var context = new SqlDbContext(optionsBuilder.Options);
        if (_settings.Timeout > 0) context.Database.SetCommandTimeout(_settings.Timeout);
        return context;
    }

    // Relative paths are stored with '\'; the folder on disk takes the system's separator.
    private string BuildFolderPath(string relativePath) =>
        Path.Combine(_rootFolderPath, NormalizeRelativePath(relativePath).Replace('\\', Path.DirectorySeparatorChar));

    private string GetRelativeFolderPath(string path) =>
        InventoryFileSystemPath.GetRelativePath(_rootFolderPath, path);

    private static string NormalizeDisplayPath(string path) =>
        InventoryFileSystemPath.Normalize(path);

    private static string NormalizeDiscoveredPath(string path) =>
        InventoryFileSystemPath.RemoveExtendedPrefix(path);

    private static string NormalizeRelativePath(string path) =>
        InventoryFileSystemPath.NormalizeRelative(path);

    private static string ToExtendedPath(string path) =>
        InventoryFileSystemPath.ToExtendedPath(path);

    /// <summary>
    /// The path is uppercased before hashing, so "Docs\A" and "DOCS\a" produce the same SHA-256
    /// value.
    /// </summary>
    private static byte[] ComputePathHash(string path) =>
        SHA256.HashData(Encoding.UTF8.GetBytes(NormalizeRelativePath(path).ToUpperInvariant()));

    private static string TrimToLength(string value, int maxLength) =>
        value.Length <= maxLength ? value : value[..maxLength];

    /// <summary>
    /// 23505 is PostgreSQL's unique_violation SQLSTATE.
    /// </summary>
    private static bool IsUniqueConstraintViolation(DbUpdateException ex) =>
        ex.InnerException is PostgresException { SqlState: "23505" };

    /// <summary>
    /// Trims trailing separators before taking the last segment; for example, "C:\Data\" gives
    /// "Data". When no segment remains, such as for a bare root, the trimmed path itself is
    /// returned.
    /// </summary>
    private static string GetDefaultRootFolderName(string rootPath)
    {
        var cleanPath = rootPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var lastSegment = Path.GetFileName(cleanPath);
        return !string.IsNullOrWhiteSpace(lastSegment) ? lastSegment : cleanPath;
    }

    private void ReportProgress(string message, bool isError = false)
    {
        // Serializes reports coming from parallel workers so that the progress sink never receives
        // concurrent calls.
        lock (_progressLock)
        {
            _progress?.Report(new ProgressMessage(message, _processId,
                isError ? ProgressTypes.Error : ProgressTypes.Normal));
        }
    }
}
