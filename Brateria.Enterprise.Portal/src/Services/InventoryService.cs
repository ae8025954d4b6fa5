/*
 * Serves an inventory portal backed by a PostgreSQL repository: it reads dashboard counts and
 * lists, saves process steps, collections, saved queries and custom tags, and runs bulk document
 * updates and user-written SELECT queries. Every public method creates its own database context
 * from the injected factory and disposes it before returning, so no state is shared between calls.
 * Query execution opens a separate Npgsql connection from the context's connection string and
 * first starts a read-only, time-limited transaction. Rows are then either read into a capped
 * preview with truncated values or streamed in full as CSV.
 */
using System.Data;
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Npgsql;
using Brateria.Enterprise.Portal.Data.Inventory;
using Brateria.Enterprise.Repository.Data;
using Brateria.Enterprise.Repository.Entities;
using Brateria.Enterprise.Repository.Helpers;
using Brateria.Enterprise.Repository.Repositories;
using Brateria.Enterprise.Repository.Services;
using Brateria.Enterprise.Repository.Workflows;

namespace Brateria.Enterprise.Portal.Services;

/// <summary>
/// Holds only the context factory and a logger, so one instance can serve concurrent calls; each
/// call works on its own context and connection.
/// </summary>
public sealed class InventoryService : IInventoryService {
    private readonly IInventoryRepositoryContextFactory _repositoryContextFactory;
    /// <summary>
    /// Not used by this class's own code; it is handed to each WorkflowDocumentRepository built in
    /// UpdateProcessStepStateAsync.
    /// </summary>
    private readonly ILogger<WorkflowDocumentRepository> _workflowDocumentLogger;

    public InventoryService(
        IInventoryRepositoryContextFactory repositoryContextFactory,
        ILogger<WorkflowDocumentRepository> workflowDocumentLogger) {
        _repositoryContextFactory = repositoryContextFactory;
        _workflowDocumentLogger = workflowDocumentLogger;
    }

    /// <summary>
    /// Each count and grouping below is a separate query, with no shared transaction. Documents
    /// whose state is not one of the four named states count toward TotalDocuments but toward no
    /// per-state field.
    /// </summary>
    public async Task<InventoryDashboardSummary> GetDashboardAsync(CancellationToken cancellationToken = default) {
        await using SqlDbContext repositoryDb = _repositoryContextFactory.CreateDbContext();

        int totalDocuments = await repositoryDb.Documents
            .AsNoTracking()
            .CountAsync(cancellationToken);

        int totalCollections = await repositoryDb.Collections
            .AsNoTracking()
            .CountAsync(cancellationToken);

        int totalProcessSteps = await repositoryDb.ProcessStepDefinitions
            .AsNoTracking()
            .CountAsync(cancellationToken);

        // Returns one row per state that actually occurs, so a state with no documents is missing
        // here and becomes 0 through the `?? 0` fallbacks below.
        var stateSummaries = await repositoryDb.Documents
            .AsNoTracking()
            .GroupBy(document => document.State)
            .Select(group => new { State = group.Key, Count = group.Count() })
            .ToListAsync(cancellationToken);

        // Documents without a process step are grouped under the fixed key "NoProcessStep". Only
        // the 25 largest groups are kept, ordered by total descending and then by name, so groups
        // with equal totals come back in a stable order.
        List<InventoryProcessStepSummary> processSteps = await repositoryDb.Documents
            .AsNoTracking()
            .GroupBy(document => document.ProcessStep != null
                ? document.ProcessStep.StepName
                : "NoProcessStep")
            .Select(group => new InventoryProcessStepSummary {
                ProcessStepName = group.Key,
                ReadyCount = group.Count(document => document.State == DocumentState.Ready),
                ProcessingCount = group.Count(document => document.State == DocumentState.Processing),
                CompletedCount = group.Count(document => document.State == DocumentState.Completed),
                ErrorCount = group.Count(document => document.State == DocumentState.Error),
                TotalCount = group.Count()
            })
            .OrderByDescending(item => item.TotalCount)
            .ThenBy(item => item.ProcessStepName)
            .Take(25)
            .ToListAsync(cancellationToken);

        return new InventoryDashboardSummary {
            TotalDocuments = totalDocuments,
            ReadyDocuments = stateSummaries.FirstOrDefault(item => item.State == DocumentState.Ready)?.Count ?? 0,
            ProcessingDocuments = stateSummaries.FirstOrDefault(item => item.State == DocumentState.Processing)?.Count ?? 0,
            CompletedDocuments = stateSummaries.FirstOrDefault(item => item.State == DocumentState.Completed)?.Count ?? 0,
            ErrorDocuments = stateSummaries.FirstOrDefault(item => item.State == DocumentState.Error)?.Count ?? 0,
            CollectionCount = totalCollections,
            ProcessStepCount = totalProcessSteps,
            LastUpdatedUtc = DateTime.UtcNow,
            ProcessSteps = processSteps
        };
    }

    /// <summary>
    /// Orders by SortOrder and then by StepName, so steps sharing a sort order come back
    /// alphabetically.
    /// </summary>
    public async Task<IReadOnlyList<InventoryProcessStepDefinitionItem>> GetProcessStepsAsync(CancellationToken cancellationToken = default) {
        await using SqlDbContext repositoryDb = _repositoryContextFactory.CreateDbContext();

        return await repositoryDb.ProcessStepDefinitions
            .AsNoTracking()
            .OrderBy(item => item.SortOrder)
            .ThenBy(item => item.StepName)
            .Select(item => new InventoryProcessStepDefinitionItem {
                Id = item.Id,
                StepName = item.StepName,
                Description = item.Description,
                SortOrder = item.SortOrder,
                IsActive = item.IsActive,
                CreatedAt = item.CreatedAt
            })
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Updates the passed item in place and returns that same instance with the stored values. An
    /// Id greater than 0 means update; 0 or less means create.
    /// </summary>
    public async Task<InventoryProcessStepDefinitionItem> SaveProcessStepAsync(
        InventoryProcessStepDefinitionItem item,
        CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(item);

        await using SqlDbContext repositoryDb = _repositoryContextFactory.CreateDbContext();

        // A null name and a name that is empty after trimming both fail with the same message.
        string stepName = item.StepName?.Trim() ?? throw new InvalidOperationException("StepNameRequired");
        if (string.IsNullOrWhiteSpace(stepName)) {
            throw new InvalidOperationException("StepNameRequired");
        }

        // Compares the trimmed name and excludes the row being edited. For a new item (Id 0) every
        // existing row takes part, so any existing step with that name is rejected.
        bool duplicateExists = await repositoryDb.ProcessStepDefinitions
            .AsNoTracking()
            .AnyAsync(step => step.StepName == stepName && step.Id != item.Id, cancellationToken);

        if (duplicateExists) {
            throw new InvalidOperationException("ProcessStepAlreadyExists");
        }

        ProcessStepDefinition entity;

        if (item.Id > 0) {
            // FirstAsync throws when no step has this Id, so saving an item with a stale positive
            // Id fails instead of creating a new row.
            entity = await repositoryDb.ProcessStepDefinitions
                .FirstAsync(step => step.Id == item.Id, cancellationToken);
        }
        else {
            // CreatedAt is set only on creation and is never overwritten by later saves.
            entity = new ProcessStepDefinition {
                CreatedAt = DateTime.UtcNow
            };

            repositoryDb.ProcessStepDefinitions.Add(entity);
        }

        entity.StepName = stepName;
        // Whitespace-only descriptions are stored as null rather than as an empty string.
        entity.Description = string.IsNullOrWhiteSpace(item.Description) ? null : item.Description.Trim();
        entity.SortOrder = item.SortOrder;
        entity.IsActive = item.IsActive;

        await repositoryDb.SaveChangesAsync(cancellationToken);

        // Copied after SaveChangesAsync so that a new entity's database-generated Id is already
        // filled in.
        item.Id = entity.Id;
        item.CreatedAt = entity.CreatedAt;
        item.StepName = entity.StepName;
        item.Description = entity.Description;
        item.SortOrder = entity.SortOrder;
        item.IsActive = entity.IsActive;

        return item;
    }

    public async Task<IReadOnlyList<InventoryCollectionItem>> GetCollectionsAsync(CancellationToken cancellationToken = default) {
        await using SqlDbContext repositoryDb = _repositoryContextFactory.CreateDbContext();

        // DocumentCount is computed inside the same SQL query as a count of each collection's
        // related documents.
        return await repositoryDb.Collections
            .AsNoTracking()
            .Select(item => new InventoryCollectionItem {
                Id = item.Id,
                SourceId = item.SourceId,
                Name = item.Name,
                Description = item.Description,
                Language = item.Language,
                CreatedAt = item.CreatedAt,
                UpdatedAt = item.UpdatedAt,
                DocumentCount = item.Documents.Count()
            })
            .OrderBy(item => item.Name)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Same create-or-update pattern as SaveProcessStepAsync, keyed on Id &gt; 0, but here
    /// SourceId, Name and Description are all required after trimming, and uniqueness is enforced
    /// on SourceId rather than on Name.
    /// </summary>
    public async Task<InventoryCollectionItem> SaveCollectionAsync(
        InventoryCollectionItem item,
        CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(item);

        await using SqlDbContext repositoryDb = _repositoryContextFactory.CreateDbContext();

        string? sourceId = item.SourceId?.Trim();

        string? name = item.Name?.Trim();

        string? description = item.Description?.Trim();

        if (string.IsNullOrWhiteSpace(sourceId)) {
            throw new InvalidOperationException("SourceIdRequired");
        }

        if (string.IsNullOrWhiteSpace(name)) {
            throw new InvalidOperationException("NameRequired");
        }

        if (string.IsNullOrWhiteSpace(description)) {
            throw new InvalidOperationException("DescriptionRequired");
        }

        bool duplicateSourceExists = await repositoryDb.Collections
            .AsNoTracking()
            .AnyAsync(collection => collection.SourceId == sourceId && collection.Id != item.Id, cancellationToken);

        if (duplicateSourceExists) {
            throw new InvalidOperationException("CollectionSourceIdAlreadyExists");
        }

        DocumentCollection entity;

        if (item.Id > 0) {
            entity = await repositoryDb.Collections
                .FirstAsync(collection => collection.Id == item.Id, cancellationToken);
        }
        else {
            entity = new DocumentCollection {
                CreatedAt = DateTime.UtcNow
            };

            repositoryDb.Collections.Add(entity);
        }

        entity.SourceId = sourceId;
        entity.Name = name;
        entity.Description = description;
        // Language is optional; whitespace becomes null.
        entity.Language = string.IsNullOrWhiteSpace(item.Language) ? null : item.Language.Trim();
        // Set on every save, including creation, so a new collection starts with UpdatedAt equal
        // to or just after CreatedAt.
        entity.UpdatedAt = DateTime.UtcNow;

        await repositoryDb.SaveChangesAsync(cancellationToken);

        item.Id = entity.Id;
        item.CreatedAt = entity.CreatedAt;
        item.UpdatedAt = entity.UpdatedAt;
        item.SourceId = entity.SourceId;
        item.Name = entity.Name;
        item.Description = entity.Description;
        item.Language = entity.Language;
        // Recounted with a separate query after the save, since the saved entity carries no
        // document count; a newly created collection gets 0.
        item.DocumentCount = await repositoryDb.Documents
            .AsNoTracking()
            .CountAsync(document => document.CollectionId == entity.Id, cancellationToken);

        return item;
    }

    public async Task<IReadOnlyList<InventorySavedQueryItem>> GetSavedQueriesAsync(
        bool activeOnly = false,
        CancellationToken cancellationToken = default) {
        await using SqlDbContext repositoryDb = _repositoryContextFactory.CreateDbContext();

        // Kept as IQueryable so the optional filter is added to the SQL rather than applied in
        // memory.
        var queries = repositoryDb.InventoryQueries.AsNoTracking();

        if (activeOnly) {
            queries = queries.Where(item => item.IsActive);
        }

        return await queries
            .OrderBy(item => item.Name)
            .Select(item => new InventorySavedQueryItem {
                Id = item.Id,
                Name = item.Name,
                Description = item.Description,
                QueryText = item.QueryText,
                IsActive = item.IsActive,
                CreatedAt = item.CreatedAt,
                UpdatedAt = item.UpdatedAt
            })
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// The query text is checked only by calling the preparation helper. Its prepared result is
    /// discarded and the trimmed original text is what gets stored.
    /// </summary>
    public async Task<InventorySavedQueryItem> SaveSavedQueryAsync(
        InventorySavedQueryItem item,
        CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(item);

        await using SqlDbContext repositoryDb = _repositoryContextFactory.CreateDbContext();

        string? name = item.Name?.Trim();

        string? description = item.Description?.Trim();

        string? queryText = item.QueryText?.Trim();

        if (string.IsNullOrWhiteSpace(name)) {
            throw new InvalidOperationException("SavedQueryNameRequired");
        }

        if (string.IsNullOrWhiteSpace(description)) {
            throw new InvalidOperationException("SavedQueryDescriptionRequired");
        }

        // Runs before the duplicate-name check, so an unusable query text is reported even when
        // the name also collides.
        _ = InventoryQuerySqlHelper.PrepareSelectQueryForExecution(queryText);

        bool duplicateExists = await repositoryDb.InventoryQueries
            .AsNoTracking()
            .AnyAsync(query => query.Name == name && query.Id != item.Id, cancellationToken);

        if (duplicateExists) {
            throw new InvalidOperationException("SavedQueryAlreadyExists");
        }

        InventoryQueryDefinition entity;

        if (item.Id > 0) {
            entity = await repositoryDb.InventoryQueries
                .FirstAsync(query => query.Id == item.Id, cancellationToken);
        }
        else {
            entity = new InventoryQueryDefinition {
                CreatedAt = DateTime.UtcNow
            };

            repositoryDb.InventoryQueries.Add(entity);
        }

        entity.Name = name;
        entity.Description = description;
        entity.QueryText = queryText;
        entity.IsActive = item.IsActive;
        entity.UpdatedAt = DateTime.UtcNow;

        await repositoryDb.SaveChangesAsync(cancellationToken);

        item.Id = entity.Id;
        item.Name = entity.Name;
        item.Description = entity.Description;
        item.QueryText = entity.QueryText;
        item.IsActive = entity.IsActive;
        item.CreatedAt = entity.CreatedAt;
        item.UpdatedAt = entity.UpdatedAt;

        return item;
    }

    /// <summary>
    /// Delegates to InventoryStructureRepository, passing true as its first argument, and maps the
    /// returned entities to portal items in memory.
    /// </summary>
    public async Task<IReadOnlyList<InventoryCustomTagItem>> GetCustomTagsAsync(
        CancellationToken cancellationToken = default) {
        await using SqlDbContext repositoryDb = _repositoryContextFactory.CreateDbContext();

        InventoryStructureRepository repository = new InventoryStructureRepository(repositoryDb);

        IReadOnlyList<CustomTag> tags = await repository.GetCustomTagsAsync(
            true,
            cancellationToken);

        return tags
            .Select(tag => new InventoryCustomTagItem {
                Id = tag.Id,
                Name = tag.Name,
                Description = tag.Description,
                IsActive = tag.IsActive,
                CreatedAt = tag.CreatedAt,
                UpdatedAt = tag.UpdatedAt
            })
            .ToList();
    }

    /// <summary>
    /// Validation and duplicate handling are left to UpsertCustomTagAsync; this method only maps
    /// the item in and copies the stored tag back onto the same item.
    /// </summary>
    public async Task<InventoryCustomTagItem> SaveCustomTagAsync(
        InventoryCustomTagItem item,
        CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(item);

        await using SqlDbContext repositoryDb = _repositoryContextFactory.CreateDbContext();

        InventoryStructureRepository repository = new InventoryStructureRepository(repositoryDb);

        CustomTag tag = await repository.UpsertCustomTagAsync(
            new CustomTagUpsertRow {
                Id = item.Id,
                Name = item.Name,
                Description = item.Description,
                IsActive = item.IsActive
            },
            cancellationToken);

        item.Id = tag.Id;
        item.Name = tag.Name;
        item.Description = tag.Description;
        item.IsActive = tag.IsActive;
        item.CreatedAt = tag.CreatedAt;
        item.UpdatedAt = tag.UpdatedAt;

        return item;
    }

    /// <summary>
    /// Runs a user-supplied query and returns at most 1000 rows as a preview. The text is prepared
    /// before any connection is opened, so an unusable query fails without touching the database.
    /// </summary>
    public async Task<InventoryQueryResult> ExecuteSelectQueryAsync(
        string queryText,
        IReadOnlyCollection<InventoryQueryParameterValue>? parameters = null,
        CancellationToken cancellationToken = default) {
        string executableQueryText = InventoryQuerySqlHelper.PrepareSelectQueryForExecution(queryText);

        await using SqlDbContext repositoryDb = _repositoryContextFactory.CreateDbContext();

        string? connectionString = repositoryDb.Database.GetConnectionString();

        if (string.IsNullOrWhiteSpace(connectionString)) {
            throw new InvalidOperationException("RepositoryConnectionStringMissing");
        }

        // A raw Npgsql connection is opened alongside the EF context so the query can run under
        // its own read-only transaction and be read column by column.
        await using var connection = new NpgsqlConnection(connectionString);
        await connection.OpenAsync(cancellationToken);

        await using NpgsqlTransaction readOnlyTransaction = await BeginReadOnlyAsync(connection, cancellationToken);
        await using NpgsqlCommand command = connection.CreateCommand();
        command.CommandText = executableQueryText;
        command.CommandType = CommandType.Text;
        // 120 seconds here is the client-side command timeout; BeginReadOnlyAsync also sets a
        // 120-second statement_timeout on the server.
        command.CommandTimeout = 120;
        AddQueryParameters(command, parameters);

        // SequentialAccess means each row's columns must be read in ascending order and each only
        // once, which ReadQueryRows does by walking the ordinals 0..n-1.
        await using NpgsqlDataReader reader = await command.ExecuteReaderAsync(
            CommandBehavior.SequentialAccess,
            cancellationToken);

        var result = await ReadQueryRows(
            reader,
            1000,
            cancellationToken);

        // HasMore means rows were left unread. Cancelling asks the server to stop the query so
        // those rows need not be streamed and drained when the reader is disposed.
        if (result.HasMore) {
            command.Cancel();
        }

        return result;
    }


    /// <summary>
    /// Adds each caller-supplied value as a bound parameter, so values never become part of the SQL
    /// text. Every name must pass the helper's check first, and the whole call fails on the first
    /// invalid one.
    /// </summary>
    private static void AddQueryParameters(
        NpgsqlCommand command,
        IReadOnlyCollection<InventoryQueryParameterValue>? parameters) {
        if (parameters is null || parameters.Count == 0) {
            return;
        }

        foreach (InventoryQueryParameterValue parameter in parameters) {
            if (!InventoryQuerySqlHelper.IsValidParameterName(parameter.Name)) {
                throw new InvalidOperationException("QueryParameterInvalid");
            }

            var commandParameter = command.CreateParameter();
            // Adds a leading '@' when it is missing, e.g. "docId" becomes "@docId", while "@docId"
            // is kept as is.
            commandParameter.ParameterName = parameter.Name.StartsWith('@')
                ? parameter.Name
                : $"@{parameter.Name}";

            // Without an explicit type, Npgsql infers the parameter type from the CLR value.
            if (parameter.DbType is not null) {
                commandParameter.NpgsqlDbType = parameter.DbType.Value;
            }

            // A null value is sent as SQL NULL via DBNull.Value.
            commandParameter.Value = parameter.Value ?? DBNull.Value;
            command.Parameters.Add(commandParameter);
        }
    }

    public async Task<IReadOnlyList<InventoryDocumentHistoryItem>> GetDocumentHistoryAsync(
        long documentId,
        CancellationToken cancellationToken = default) {
        await using SqlDbContext repositoryDb = _repositoryContextFactory.CreateDbContext();

        // Newest change first; an unknown documentId simply yields an empty list.
        return await repositoryDb.DocumentStatusHistories
            .AsNoTracking()
            .Where(history => history.DocumentId == documentId)
            .OrderByDescending(history => history.ChangedAt)
            .Select(history => new InventoryDocumentHistoryItem {
                DocumentId = history.DocumentId,
                FromState = history.FromState,
                ToState = history.ToState,
                EventTime = history.ChangedAt,
                User = history.ChangedBy,
                Note = history.Note
            })
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Returns the number of rows the database actually updated, which can be lower than the number
    /// of distinct ids when some ids do not exist. An empty id list returns 0 without creating a
    /// context.
    /// </summary>
    public async Task<int> AssignCollectionAsync(
        IReadOnlyCollection<long> documentIds,
        long collectionId,
        CancellationToken cancellationToken = default) {
        if (documentIds.Count == 0) {
            return 0;
        }

        await using SqlDbContext repositoryDb = _repositoryContextFactory.CreateDbContext();

        List<long> distinctIds = documentIds.Distinct().ToList();
        DateTime utcNow = DateTime.UtcNow;

        // The write lock is taken inside this transaction, before the update, and the commit comes
        // after the update.
        await using var transaction = await repositoryDb.Database.BeginTransactionAsync(
            IsolationLevel.ReadCommitted,
            cancellationToken);

        await InventoryWriteLock.AcquireAsync(repositoryDb, cancellationToken);

        // ExecuteUpdateAsync issues a single UPDATE statement that bypasses the change tracker;
        // every matched document gets the same collectionId and the same UpdatedAt timestamp.
        int updated = await repositoryDb.Documents
            .Where(document => distinctIds.Contains(document.Id))
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(document => document.CollectionId, collectionId)
                .SetProperty(document => document.UpdatedAt, utcNow),
            cancellationToken);

        await transaction.CommitAsync(cancellationToken);

        return updated;
    }

    /// <summary>
    /// Forwards a bulk state or process-step change to DocumentWorkflowService with duplicate ids
    /// removed. Only the request itself is null-checked. An empty id list returns 0 before any
    /// context is created.
    /// </summary>
    public async Task<int> UpdateProcessStepStateAsync(
        InventoryBulkUpdateRequest request,
        CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(request);

        if (request.DocumentIds.Count == 0) {
            return 0;
        }

        await using SqlDbContext repositoryDb = _repositoryContextFactory.CreateDbContext();

        WorkflowDocumentRepository repository = new WorkflowDocumentRepository(repositoryDb, _workflowDocumentLogger);
        DocumentWorkflowService workflowService = new DocumentWorkflowService(repository);

        return await workflowService.TransitionDocumentsAsync(
            new WorkflowTransitionRequest {
                DocumentIds = request.DocumentIds.Distinct().ToList(),
                ToProcessStepId = request.ProcessStepId,
                ToState = request.State,
                ChangedBy = request.ChangedBy,
                Note = "UpdatedFromInventoryPortalQuery",
                UpdateProcessedAt = false,
                ClearErrorMessage = request.State != DocumentState.Error
            },
            cancellationToken);
    }

    /// <summary>
    /// A None target type returns 0 without touching the database. Document maps to the Document
    /// tag target; any other value maps to DocumentFolder.
    /// </summary>
    public async Task<int> MutateCustomTagsAsync(
        InventoryBulkTagRequest request,
        CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(request);

        if (request.TargetType == InventoryQueryTargetType.None) {
            return 0;
        }

        await using SqlDbContext repositoryDb = _repositoryContextFactory.CreateDbContext();

        InventoryStructureRepository repository = new InventoryStructureRepository(repositoryDb);

        InventoryTagTargetType tagTargetType = request.TargetType == InventoryQueryTargetType.Document
            ? InventoryTagTargetType.Document
            : InventoryTagTargetType.DocumentFolder;

        // The Remove flag picks removal; otherwise the tags are added.
        InventoryTagMutation mutation = request.Remove
            ? InventoryTagMutation.Remove
            : InventoryTagMutation.Add;

        return await repository.MutateCustomTagsAsync(
            new CustomTagMutationRequest {
                TargetType = tagTargetType,
                Mutation = mutation,
                TargetIds = request.TargetIds,
                CustomTagIds = request.CustomTagIds,
                AssignedBy = request.AssignedBy
            },
            cancellationToken);
    }

    /// <summary>
    /// Converts one column value to preview or CSV text independent of the server culture. DateTime
    /// loses fractional seconds, e.g. "2024-01-02 03:04:05". DateTimeOffset adds its offset, e.g. "
    /// +02:00". Byte arrays become uppercase hex, and other values use invariant formatting, so
    /// 1.5m becomes "1.5".
    /// </summary>
    private static string? FormatValue(object? value) {
        return value switch {
            null => null,
            DateTime date => date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            DateTimeOffset date => date.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture),
            byte[] bytes => Convert.ToHexString(bytes),
            _ => Convert.ToString(value, CultureInfo.InvariantCulture)
        };
    }


    /// <summary>
    /// Columns named exactly "Title" or "MetaTitle" (case-sensitive) are read through
    /// InventoryTitleStorage.OpenReader; every other text column is returned as read from the
    /// database.
    /// </summary>
    private static TextReader QueryTextReader(NpgsqlDataReader reader, int ordinal) {
        TextReader raw = reader.GetTextReader(ordinal);
        string columnName = reader.GetName(ordinal);

        return columnName is "Title" or "MetaTitle"
            ? InventoryTitleStorage.OpenReader(raw)
            : raw;
    }

    /// <summary>
    /// Starts the transaction that every query run in this class goes through. RepeatableRead keeps
    /// one snapshot for all statements in it, so the schema, count and page queries in
    /// ExecuteSelectQueryPageAsync see the same data.
    /// </summary>
    private static async Task<NpgsqlTransaction> BeginReadOnlyAsync(
        NpgsqlConnection connection,
        CancellationToken ct) {
        var transaction = await connection.BeginTransactionAsync(IsolationLevel.RepeatableRead, ct);

        try {
            // SET TRANSACTION READ ONLY must be the first statement in the transaction, which is
            // why it runs right after BEGIN. SET LOCAL limits the 120-second statement timeout to
            // this transaction only.
            await using var command = new NpgsqlCommand(
                "SET TRANSACTION READ ONLY; SET LOCAL statement_timeout = '120s'",
                connection,
                transaction);

            await command.ExecuteNonQueryAsync(ct);
            return transaction;
        }
        catch {
            await transaction.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// Runs three statements on one command under one read-only transaction: a schema-only read to
    /// learn the output column names, a count query built from those names, and the page query
    /// itself. The parameters stay attached to the command, so all three statements receive the
    /// same values.
    /// </summary>
    public async Task<InventoryQueryResult> ExecuteSelectQueryPageAsync(
        string queryText,
        int page,
        int pageSize = 100,
        IReadOnlyCollection<InventoryQueryParameterValue>? parameters = null,
        CancellationToken cancellationToken = default) {
        string executableQueryText = InventoryQuerySqlHelper.PrepareSelectQueryForExecution(queryText);

        await using SqlDbContext repositoryDb = _repositoryContextFactory.CreateDbContext();

        await using var connection = new NpgsqlConnection(repositoryDb.Database.GetConnectionString());
        await connection.OpenAsync(cancellationToken);

        await using NpgsqlTransaction readOnlyTransaction = await BeginReadOnlyAsync(connection, cancellationToken);
        await using NpgsqlCommand command = new NpgsqlCommand(executableQueryText, connection) {
            CommandTimeout = 120
        };

        AddQueryParameters(command, parameters);

        List<string> outputColumns;

        // SchemaOnly returns column metadata without executing for rows. The reader must be
        // disposed before the command is reused, which is why it sits in its own using block.
        await using (NpgsqlDataReader schemaReader = await command.ExecuteReaderAsync(
            CommandBehavior.SchemaOnly,
            cancellationToken)) {
            outputColumns = Enumerable.Range(0, schemaReader.FieldCount)
                .Select(schemaReader.GetName)
                .ToList();
        }

        command.CommandText = InventoryQuerySqlHelper.PrepareCountQuery(
            executableQueryText,
            outputColumns);

        long matchingCount;
        long rowCount;

        // Column 0 of the count result is stored as RowCount and column 1 as MatchingCount.
        await using (NpgsqlDataReader countReader = await command.ExecuteReaderAsync(cancellationToken)) {
            await countReader.ReadAsync(cancellationToken);
            rowCount = countReader.GetInt64(0);
            matchingCount = countReader.GetInt64(1);
        }

        command.CommandText = InventoryQuerySqlHelper.PreparePageQuery(
            executableQueryText,
            outputColumns,
            page,
            pageSize);

        await using NpgsqlDataReader reader = await command.ExecuteReaderAsync(
            CommandBehavior.SequentialAccess,
            cancellationToken);

        // pageSize is passed as the row limit, so HasMore is set only if the page query returns
        // more than pageSize rows.
        var result = await ReadQueryRows(reader, pageSize, cancellationToken);
        result.Page = page;
        result.MatchingCount = matchingCount;
        result.RowCount = rowCount;

        // With no matching rows, nothing can be selected, so both id flags are cleared even if the
        // columns would identify a target.
        if (matchingCount == 0) {
            result.HasTargetIds = false;
            result.HasDocumentIds = false;
        }

        return result;
    }

    /// <summary>
    /// Turns reader rows into string values keyed by column name, stopping after limit rows. Long
    /// values are truncated, and any document or folder ids found are recorded on each row. Column
    /// names must be unique ignoring case because they are dictionary keys in each row.
    /// </summary>
    private static async Task<InventoryQueryResult> ReadQueryRows(
        NpgsqlDataReader reader,
        int limit,
        CancellationToken ct) {
        var columns = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName)
            .ToList();

        if (columns.Count > 128
            || columns.Distinct(StringComparer.OrdinalIgnoreCase).Count() != columns.Count) {
            throw new InvalidOperationException(
                "Select at most 128 uniquely named columns for the query preview.");
        }

        var result = new InventoryQueryResult {
            Columns = columns,
            TargetType = InventoryQuerySqlHelper.DetermineTargetType(columns)
        };

        result.HasTargetIds = result.TargetType != InventoryQueryTargetType.None;
        result.HasDocumentIds = result.TargetType == InventoryQueryTargetType.Document;

        // The loop reads one row beyond the limit to learn whether more exist. With limit 1000,
        // the 1001st read finds 1000 rows kept, sets HasMore and stops without storing that row.
        while (await reader.ReadAsync(ct)) {
            if (result.Rows.Count == limit) {
                result.HasMore = true;
                break;
            }

            var row = new InventoryQueryRow();

            for (int index = 0; index < columns.Count; index++) {
                string? value = null;

                if (!await reader.IsDBNullAsync(index, ct)) {
                    if (reader.GetFieldType(index) == typeof(string)) {
                        using var text = QueryTextReader(reader, index);
                        // One spare character detects overflow. ReadBlockAsync fills up to 1025
                        // chars; if it returns 1025, only 1024 are kept and an ellipsis is
                        // appended.
                        char[] buffer = new char[1025];
                        int count = await text.ReadBlockAsync(buffer, ct);
                        value = new string(buffer, 0, Math.Min(count, 1024));

                        if (count > 1024) {
                            value += "…";
                            result.HasTruncatedValues = true;
                        }
                    }
                    else if (reader.GetFieldType(index) == typeof(byte[])) {
                        using var binary = reader.GetStream(index);
                        // Same overflow check for binary data: 513 bytes are requested, with no
                        // error at end of stream. At most 512 are shown, as 1024 hex characters.
                        byte[] buffer = new byte[513];
                        int bytesRead = await binary.ReadAtLeastAsync(buffer, buffer.Length, false, ct);
                        value = Convert.ToHexString(buffer.AsSpan(0, Math.Min(512, bytesRead)));
                        if (bytesRead > 512) {
                            value += "…";
                            result.HasTruncatedValues = true;
                        }
                    }
                    else {
                        // Other types are formatted first and then cut to 1024 characters, so the
                        // limit applies to the formatted text.
                        value = FormatValue(reader.GetValue(index));
                        if (value?.Length > 1024) {
                            value = value[..1024] + "…";
                            result.HasTruncatedValues = true;
                        }
                    }
                }

                row.Values[columns[index]] = value;

                // Any value that parses as a whole number is a candidate id, but only the first
                // document-id column per row sets DocumentId. Folder ids are taken only when the
                // result targets document folders.
                if (value is not null
                    && long.TryParse(
                        value,
                        NumberStyles.Integer,
                        CultureInfo.InvariantCulture,
                        out long identifier)) {
                    if (row.DocumentId is null
                        && InventoryQuerySqlHelper.IsDocumentIdColumn(columns[index])) {
                        row.DocumentId = identifier;
                    }

                    if (result.TargetType == InventoryQueryTargetType.DocumentFolder
                        && row.DocumentFolderId is null
                        && InventoryQuerySqlHelper.IsDocumentFolderIdColumn(columns[index])) {
                        row.DocumentFolderId = identifier;
                    }
                }
            }

            // When a target column exists, its value overrides what the loop above found. For
            // example, a Document target with value "42" sets DocumentId to 42, while "0", "-5",
            // text or null set it to null. For a None target, the loop's values stay.
            string? targetColumn = InventoryQuerySqlHelper.TargetColumn(columns);
            bool hasTargetIdentifier = targetColumn is not null
                && long.TryParse(
                    row.GetValue(targetColumn),
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out long parsedTargetIdentifier)
                && parsedTargetIdentifier > 0;

            if (result.TargetType == InventoryQueryTargetType.Document) {
                row.DocumentId = hasTargetIdentifier
                    ? long.Parse(row.GetValue(targetColumn!)!, CultureInfo.InvariantCulture)
                    : null;
            }

            if (result.TargetType == InventoryQueryTargetType.DocumentFolder) {
                row.DocumentFolderId = hasTargetIdentifier
                    ? long.Parse(row.GetValue(targetColumn!)!, CultureInfo.InvariantCulture)
                    : null;
            }

            result.Rows.Add(row);
        }

        return result;
    }

    /// <summary>
    /// Streams every row of the query as CSV into destination, with no row limit and no value
    /// truncation, and returns the number of data rows written, not counting the header.
    /// </summary>
    public async Task<long> StreamSelectQueryCsvAsync(
        string queryText,
        Stream destination,
        IReadOnlyCollection<InventoryQueryParameterValue>? parameters = null,
        CancellationToken cancellationToken = default) {
        string executable = InventoryQuerySqlHelper.PrepareSelectQueryForExecution(queryText);
        await using SqlDbContext db = _repositoryContextFactory.CreateDbContext();
        await using var connection = new NpgsqlConnection(db.Database.GetConnectionString());
        await connection.OpenAsync(cancellationToken);
        await using var readOnly = await BeginReadOnlyAsync(connection, cancellationToken);
        await using var command = new NpgsqlCommand(executable, connection) {
            CommandTimeout = 120
        };

        AddQueryParameters(command, parameters);

        await using var reader = await command.ExecuteReaderAsync(
            CommandBehavior.SequentialAccess,
            cancellationToken);

        // UTF-8 without a byte-order mark and a 64 KB buffer. leaveOpen is true so the caller's
        // stream stays open after the writer is disposed.
        await using var writer = new StreamWriter(destination, new System.Text.UTF8Encoding(false), 65536, true);

        for (int index = 0; index < reader.FieldCount; index++) {
            if (index > 0) {
                await writer.WriteAsync(",".AsMemory(), cancellationToken);
            }

            // Header names are always quoted, with embedded quotes doubled, e.g. a"b becomes
            // "a""b".
            await writer.WriteAsync(("\"" + reader.GetName(index).Replace("\"", "\"\"") + "\"").AsMemory(), cancellationToken);
        }

        await writer.WriteAsync("\r\n".AsMemory(), cancellationToken);

        var characterBuffer = new char[4096];
        var byteBuffer = new byte[4096];
        long rows = 0;

        while (await reader.ReadAsync(cancellationToken)) {
            for (int index = 0; index < reader.FieldCount; index++) {
                if (index > 0) {
                    await writer.WriteAsync(",".AsMemory(), cancellationToken);
                }

                // Every field is wrapped in quotes, including nulls, so a null and an empty string
                // are both written as "".
                await writer.WriteAsync("\"".AsMemory(), cancellationToken);

                if (!await reader.IsDBNullAsync(index, cancellationToken)) {
                    if (reader.GetFieldType(index) == typeof(string)) {
                        using var text = QueryTextReader(reader, index);
                        int charactersRead;
                        // Text is copied in 4096-character chunks. Quote doubling per chunk gives
                        // the same result as on the whole value, because a quote is a single
                        // character.
                        while ((charactersRead = await text.ReadAsync(characterBuffer, cancellationToken)) > 0) {
                            await writer.WriteAsync(new string(characterBuffer, 0, charactersRead)
                                .Replace("\"", "\"\"")
                                .AsMemory(),
                                cancellationToken);
                        }
                    }
                    else if (reader.GetFieldType(index) == typeof(byte[])) {
                        using var binary = reader.GetStream(index);
                        int bytesRead;
                        // Hex-encoding each 4096-byte chunk and concatenating the pieces yields
                        // the hex of the whole value; each chunk becomes up to 8192 characters.
                        while ((bytesRead = await binary.ReadAsync(byteBuffer, cancellationToken)) > 0) {
                            await writer.WriteAsync(Convert.ToHexString(byteBuffer.AsSpan(0, bytesRead)).AsMemory(), cancellationToken);
                        }
                    }
                    else {
                        await writer.WriteAsync((FormatValue(reader.GetValue(index)) ?? string.Empty)
                            .Replace("\"", "\"\"")
                            .AsMemory(),
                            cancellationToken);
                    }
                }

                await writer.WriteAsync("\"".AsMemory(), cancellationToken);
            }

            // Rows end with CRLF, matching the header line.
            await writer.WriteAsync("\r\n".AsMemory(), cancellationToken);
            rows++;
        }

        // Flushes explicitly before returning the count, so all buffered output has reached
        // destination by the time the caller sees the count.
        await writer.FlushAsync(cancellationToken);
        return rows;
    }
}
