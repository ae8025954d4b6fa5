/*
 * Claims, loads, moves between workflow states and bulk-imports documents through an EF Core
 * context backed by PostgreSQL. Claiming resolves a process step, runs the claim through
 * InventoryPostgres to get document ids, then reloads those documents with their source and folder
 * to build a location for each. Transitions run one raw SQL statement inside a read-committed
 * transaction after taking the inventory write lock, so locking, updating, auditing and lease
 * release happen together. Both claims and transitions use ResolveProcessStepIdAsync, where an
 * explicit step id wins over a step name. Bulk upserts validate, trim and de-duplicate rows before
 * handing them to PostgresDocumentImport.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Npgsql;
using Brateria.Enterprise.Repository.Data;
using Brateria.Enterprise.Repository.Entities;
using Brateria.Enterprise.Repository.Helpers;
using Brateria.Enterprise.Repository.Workflows;

namespace Brateria.Enterprise.Repository.Repositories;

public sealed partial class WorkflowDocumentRepository : IWorkflowDocumentRepository
{
	/// <summary>
	/// Upper bound enforced by ValidateBatchSize; the accepted range is 0 to 10000 inclusive.
	/// </summary>
	private const int MaxBatchSize = 10000;

	private readonly SqlDbContext _db;
	private readonly ILogger<WorkflowDocumentRepository> _logger;

	public WorkflowDocumentRepository(SqlDbContext db, ILogger<WorkflowDocumentRepository> logger)
	{
		_db = db;
		_logger = logger;
	}

	/// <summary>
	/// Returns null when no step has this name; the cast to long? makes a missing row come back as
	/// null rather than 0, while SingleOrDefaultAsync throws if two steps share the name.
	/// </summary>
	public async Task<long?> GetProcessStepIdAsync(string stepName, CancellationToken cancellationToken = default)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(stepName);

		return await _db.ProcessStepDefinitions
			.AsNoTracking()
			.Where(step => step.StepName == stepName)
			.Select(step => (long?)step.Id)
			.SingleOrDefaultAsync(cancellationToken);
	}

	/// <summary>
	/// Returns an empty list when the parent has no children; ordering by Id gives callers a stable
	/// order across calls.
	/// </summary>
	public async Task<IReadOnlyList<Document>> LoadChildrenAsync(
		long parentDocumentId,
		WorkflowDocumentIncludeOptions? includeOptions = null,
		CancellationToken cancellationToken = default)
	{
		if (parentDocumentId <= 0)
		{
			throw new ArgumentOutOfRangeException(nameof(parentDocumentId));
		}

		var query = ApplyIncludes(_db.Documents, includeOptions ?? WorkflowDocumentIncludeOptions.None)
			.Where(document => document.ParentDocumentId == parentDocumentId)
			.OrderBy(document => document.Id);

		return await query.ToListAsync(cancellationToken);
	}

	/// <summary>
	/// Returns an empty array, without running the claim, when neither a step id nor a known step
	/// name is supplied. The same resolved step id is passed for both step arguments of the claim.
	/// </summary>
	public async Task<IReadOnlyList<WorkflowClaimedDocument>> ClaimBatchAsync(
		WorkflowClaimRequest request,
		WorkflowDocumentIncludeOptions? includeOptions = null,
		CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(request);

		var processStepId = await ResolveProcessStepIdAsync(request.ProcessStepId, request.ProcessStepName, cancellationToken);
		if (!processStepId.HasValue)
		{
			return Array.Empty<WorkflowClaimedDocument>();
		}

		var ids = await InventoryPostgres.ClaimAsync(_db, processStepId.Value, processStepId.Value, ValidateBatchSize(request.BatchSize), request.SmallestFirst,
			request.SourceState, request.ClaimedState, NormalizeExtensions(request.FileExtensions), request.InventorySourceIds, request.SourceTypes, HistoryActorResolver.ResolveChangedBy(request.ChangedBy), request.Note, request.StatsProcessId,
			null, cancellationToken);
		// The claim ran as SQL outside EF, so tracked entities may hold old values; clearing makes
		// the reload below read fresh rows instead of cached instances.
		_db.ChangeTracker.Clear();
		// The source and folder navigations are forced on because the location below dereferences
		// them; the caller's other include flags are kept by the with expression.
		var options = (includeOptions ?? WorkflowDocumentIncludeOptions.None) with { IncludeInventorySource = true, IncludeDocumentFolder = true };
		var docs = await LoadByIdsAsync(ids, options, cancellationToken);
		return docs.Select(d =>
		{
			// A document without a folder gets an empty relative path, and a local path is
			// computed only for FileSystem sources, otherwise null.
			var loc = new InventoryDocumentLocation(d.InventorySource.SourceType, d.InventorySource.SourceIdentifier, d.InventorySource.Location,
				d.DocumentFolder?.RelativePath ?? "", d.SourceItemId, d.InventorySource.SourceType == InventorySourceType.FileSystem ? InventoryPostgres.Result(d).Path : null);
			return new WorkflowClaimedDocument(d.Id, loc, d.Extension, d);
		}).ToArray();
	}

	private sealed class ClaimRow
	{
		public long Id { get; set; }
		public string SourceType { get; set; } = string.Empty;
		public string SourceIdentifier { get; set; } = string.Empty;
		public string? SourceLocation { get; set; }
		public string? LocalPath { get; set; }
		public string? SourceItemId { get; set; }
		public string FolderRelativePath { get; set; } = string.Empty;
		public string Extension { get; set; } = string.Empty;
	}

	/// <summary>
	/// Returns how many documents changed. Ids are de-duplicated and sorted, so [5, 3, 5] becomes
	/// [3, 5], matching the Id order in which the SQL locks rows; an empty list returns 0 before
	/// any transaction is opened.
	/// </summary>
	public async Task<int> TransitionDocumentsAsync(WorkflowTransitionRequest request, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(request);
		var ids = request.DocumentIds.Distinct().Order().ToArray();
		if (ids.Length == 0) return 0;
		// A lease token marks a completion, so its target state must differ from Processing.
		if (request.ExpectedLeaseToken.HasValue && request.ToState == DocumentState.Processing)
			throw new ArgumentException("A leased completion must leave Processing.");
		// A null expected step skips the step check in the SQL, and a null target step keeps each
		// row's current step through COALESCE.
		var expectedStep = await ResolveProcessStepIdAsync(request.ExpectedProcessStepId, request.ExpectedProcessStepName, cancellationToken);
		var targetStep = await ResolveProcessStepIdAsync(request.ToProcessStepId, request.ToProcessStepName, cancellationToken);
		await using var tx = await _db.Database.BeginTransactionAsync(IsolationLevel.ReadCommitted, cancellationToken);
		// The write lock is taken inside the transaction, before the statement runs.
		await InventoryWriteLock.AcquireAsync(_db, cancellationToken);
		// The MATERIALIZED previous CTE selects and locks rows in Id order and keeps their old
		// step and state for the history rows. Without a token a row qualifies only when it has no
		// lease at all; with a token its lease must match the token, be unexpired and target the
		// document's current step. History is written only when @history is true. With a token,
		// the result is -1 unless every changed row also had its lease deleted.
		const string sql = """
WITH previous AS MATERIALIZED (
  SELECT d."Id",d."ProcessStepId",d."State" FROM "Documents" d
  WHERE d."Id"=ANY(@ids) AND (@expectedStep IS NULL OR d."ProcessStepId"=@expectedStep)
    AND (@expectedState IS NULL OR d."State"=@expectedState)
    AND ((@token IS NULL AND NOT EXISTS(SELECT 1 FROM "DocumentProcessingLeases" l WHERE l."DocumentId"=d."Id"))
      OR EXISTS(SELECT 1 FROM "DocumentProcessingLeases" l WHERE l."DocumentId"=d."Id"
        AND l."Token"=@token AND l."ExpiresAt">timezone('UTC',clock_timestamp()) AND d."State"=2 AND d."ProcessStepId"=l."TargetProcessStepId"))
  ORDER BY d."Id" FOR UPDATE),
changed AS (
  UPDATE "Documents" d SET "ProcessStepId"=COALESCE(@targetStep,d."ProcessStepId"),"State"=@state,
    "UpdatedAt"=timezone('UTC',clock_timestamp()),
    "ProcessedAt"=CASE WHEN @processed THEN timezone('UTC',clock_timestamp()) ELSE d."ProcessedAt" END,
    "ErrorMessage"=CASE WHEN @clearError THEN NULL ELSE d."ErrorMessage" END
  FROM previous p WHERE d."Id"=p."Id" RETURNING d."Id"),
audited AS (
  INSERT INTO "DocumentStatusHistories"("DocumentId","StatsProcessId","FromProcessStepId","FromState","ToProcessStepId","ToState","Note","ChangedBy","ChangedAt")
  SELECT p."Id",@stats,p."ProcessStepId",p."State",COALESCE(@targetStep,p."ProcessStepId"),@state,@note,@actor,timezone('UTC',clock_timestamp())
  FROM previous p JOIN changed c ON c."Id"=p."Id" WHERE @history),
released AS (DELETE FROM "DocumentProcessingLeases" l USING changed c WHERE l."DocumentId"=c."Id" AND l."Token"=@token
  AND l."ExpiresAt">timezone('UTC',clock_timestamp()) RETURNING l."DocumentId")
SELECT CASE WHEN @token IS NULL OR (SELECT count(*) FROM released)=(SELECT count(*) FROM changed)
  THEN (SELECT count(*) FROM changed) ELSE -1 END
""";
		await using var command = InventoryPostgres.Command(_db, sql);
		InventoryPostgres.Add(command, "ids", NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Bigint, ids);
		InventoryPostgres.Add(command, "expectedStep", NpgsqlTypes.NpgsqlDbType.Bigint, (object?)expectedStep);
		InventoryPostgres.Add(command, "targetStep", NpgsqlTypes.NpgsqlDbType.Bigint, (object?)targetStep);
		InventoryPostgres.Add(command, "expectedState", NpgsqlTypes.NpgsqlDbType.Integer,
			request.ExpectedState == null ? null : (int)request.ExpectedState);
		InventoryPostgres.Add(command, "state", NpgsqlTypes.NpgsqlDbType.Integer, (int)request.ToState);
		InventoryPostgres.Add(command, "token", NpgsqlTypes.NpgsqlDbType.Uuid, (object?)request.ExpectedLeaseToken);
		InventoryPostgres.Add(command, "stats", NpgsqlTypes.NpgsqlDbType.Integer, (object?)request.StatsProcessId);
		InventoryPostgres.Add(command, "note", NpgsqlTypes.NpgsqlDbType.Text, request.Note);
		InventoryPostgres.Add(command, "actor", NpgsqlTypes.NpgsqlDbType.Text, HistoryActorResolver.ResolveChangedBy(request.ChangedBy));
		InventoryPostgres.Add(command, "processed", NpgsqlTypes.NpgsqlDbType.Boolean, request.UpdateProcessedAt);
		InventoryPostgres.Add(command, "clearError", NpgsqlTypes.NpgsqlDbType.Boolean, request.ClearErrorMessage);
		InventoryPostgres.Add(command, "history", NpgsqlTypes.NpgsqlDbType.Boolean, request.WriteStatusHistory);
		// The scalar is a PostgreSQL bigint count; the checked cast throws instead of wrapping if
		// it cannot fit in an int, and -1 passes through unchanged.
		var changed = checked((int)(long)(await command.ExecuteScalarAsync(cancellationToken))!);
		// A leased completion is all or nothing: with 3 ids and only 2 valid leases, changed is 2,
		// the exception is thrown before commit and the disposed transaction rolls everything
		// back. Without a token a partial count is returned and committed.
		if (request.ExpectedLeaseToken.HasValue && changed != ids.Length)
			throw new InvalidOperationException("Lease expired or replaced; the entire completion was rejected.");
		await tx.CommitAsync(cancellationToken);
		// Rows were changed by raw SQL, so tracked entities would be stale after commit.
		_db.ChangeTracker.Clear();
		return changed;
	}

	/// <summary>
	/// Validation and de-duplication run before the import, so one invalid row aborts the whole
	/// batch before any database work; this variant passes false as the final import argument.
	/// </summary>
	public Task<WorkflowBulkOperationResult> BulkUpsertDocumentsAsync(
		IReadOnlyCollection<DocumentImportRow> rows,
		long? defaultProcessStepId = null,
		DocumentState? defaultState = null,
		CancellationToken cancellationToken = default)
		=> PostgresDocumentImport.ExecuteAsync(_db, NormalizeImportRows(rows), defaultProcessStepId, defaultState, cancellationToken, false);

	/// <summary>
	/// Same as BulkUpsertDocumentsAsync except that true is passed as the final import argument.
	/// </summary>
	public Task<WorkflowBulkOperationResult> BulkUpsertFileInventoryAsync(
		IReadOnlyCollection<DocumentImportRow> rows,
		long? defaultProcessStepId = null,
		DocumentState? defaultState = null,
		CancellationToken cancellationToken = default)
		=> PostgresDocumentImport.ExecuteAsync(_db, NormalizeImportRows(rows), defaultProcessStepId, defaultState, cancellationToken,
			true);

	/// <summary>
	/// An id takes priority even when a name is also given; a blank name with no id yields null,
	/// and an unknown name yields null from the lookup.
	/// </summary>
	private async Task<long?> ResolveProcessStepIdAsync(long? processStepId, string? processStepName, CancellationToken cancellationToken)
	{
		if (processStepId.HasValue)
		{
			return processStepId;
		}

		if (string.IsNullOrWhiteSpace(processStepName))
		{
			return null;
		}

		return await GetProcessStepIdAsync(processStepName, cancellationToken);
	}

	private sealed record DocumentIdRow(long Id);
	private sealed record BulkResultRow(bool IsInserted, long Id);

	/// <summary>
	/// Rows with the same key collapse to the last one seen, so two rows sharing an ExternalId
	/// leave only the second.
	/// </summary>
	private static IReadOnlyList<DocumentImportRow> NormalizeImportRows(IReadOnlyCollection<DocumentImportRow> rows)
	{
		var deduplicatedRows = new Dictionary<string, DocumentImportRow>(StringComparer.Ordinal);

		foreach (var originalRow in rows)
		{
			var row = NormalizeImportRow(originalRow);
			var key = BuildImportRowKey(row);
			deduplicatedRows[key] = row;
		}

		return deduplicatedRows.Values.ToList();
	}

	/// <summary>
	/// Opaque identifiers are rejected when too long because truncating them would change their
	/// identity, while descriptive text fields are cut to their column length. Only SourceItemId
	/// turns blank into null; an empty DocumentVersion is kept.
	/// </summary>
	private static DocumentImportRow NormalizeImportRow(DocumentImportRow row)
	{
		if (row.InventorySourceId <= 0)
		{
			throw new ArgumentException("InventorySourceId must be a positive identifier.", nameof(row));
		}

		if (row.ParentDocumentId.HasValue && string.IsNullOrWhiteSpace(row.SourceItemId))
		{
			throw new ArgumentException("Child documents require a SourceItemId.", nameof(row));
		}

		return row with
		{
			SourceItemId = ValidateOpaqueValue(row.SourceItemId, 2048, nameof(row.SourceItemId), emptyAsNull: true),
			DocumentVersion = ValidateOpaqueValue(row.DocumentVersion, 128, nameof(row.DocumentVersion)),
			CollectionSourceId = TrimToLength(row.CollectionSourceId, 256),
			FileName = TrimToLength(row.FileName, 512) ?? string.Empty,
			Extension = TrimToLength(row.Extension, 32) ?? string.Empty,
			Title = TrimToLength(row.Title, 512),
			DMDossierId = TrimToLength(row.DMDossierId, 128),
			DMDocumentId = TrimToLength(row.DMDocumentId, 128),
			ErrorMessage = TrimToLength(row.ErrorMessage, 4000)
		};
	}

	/// <summary>
	/// The key follows identity priority: ExternalId first, then source, parent and item id, then
	/// folder, file name and extension compared case-insensitively. For example, folder 7 with file
	/// Report.PDF and extension pdf gives path:7|REPORT.PDF|PDF, so Report.pdf in the same folder
	/// is treated as a duplicate.
	/// </summary>
	private static string BuildImportRowKey(DocumentImportRow row)
	{
		if (row.ExternalId.HasValue)
		{
			return $"external:{row.ExternalId.Value:D}";
		}

		if (!string.IsNullOrWhiteSpace(row.SourceItemId))
		{
			return $"source:{row.InventorySourceId}|parent:{row.ParentDocumentId?.ToString() ?? "root"}|{row.SourceItemId}";
		}

		var folder = row.DocumentFolderId?.ToString() ?? "null";
		return $"path:{folder}|{row.FileName.ToUpperInvariant()}|{row.Extension.ToUpperInvariant()}";
	}

	/// <summary>
	/// Null and empty values pass through unchanged; a 600-character value with a limit of 512
	/// keeps its first 512 characters.
	/// </summary>
	private static string? TrimToLength(string? value, int maxLength)
	{
		if (string.IsNullOrEmpty(value))
		{
			return value;
		}

		return value.Length <= maxLength ? value : value[..maxLength];
	}

	/// <summary>
	/// The &amp;&amp; binds tighter than ||, so null always returns null, while a blank string
	/// returns null only when emptyAsNull is set.
	/// </summary>
	private static string? ValidateOpaqueValue(string? value, int maxLength, string parameterName, bool emptyAsNull = false)
	{
		if (value == null || emptyAsNull && string.IsNullOrWhiteSpace(value))
		{
			return null;
		}

		if (value.Length > maxLength)
		{
			throw new ArgumentException($"{parameterName} cannot exceed {maxLength} characters.", parameterName);
		}

		return value;
	}

	/// <summary>
	/// Each flag adds one navigation. A non-empty list of extraction field names takes precedence
	/// over IncludeExtractions and loads a filtered set.
	/// </summary>
	private static IQueryable<Document> ApplyIncludes(IQueryable<Document> query, WorkflowDocumentIncludeOptions options)
	{
		if (options.AsNoTracking)
		{
			query = query.AsNoTracking();
		}

		var extractionFieldNames = NormalizeExtractionFieldNames(options.ExtractionFieldNames);

		if (options.IncludeCollection)
		{
			query = query.Include(document => document.Collection);
		}

		if (options.IncludeProperties)
		{
			query = query.Include(document => document.Properties);
		}

		if (extractionFieldNames.Count > 0)
		{
			query = query.Include(document => document.Extractions.Where(extraction => extractionFieldNames.Contains(extraction.FieldName)));
		}
		else if (options.IncludeExtractions)
		{
			query = query.Include(document => document.Extractions);
		}

		if (options.IncludeDocumentType)
		{
			query = query.Include(document => document.DocumentType);
		}

		if (options.IncludeDocumentSubType)
		{
			query = query.Include(document => document.DocumentSubType);
		}

		if (options.IncludeProcessStep)
		{
			query = query.Include(document => document.ProcessStep);
		}

		if (options.IncludeInventorySource)
		{
			query = query.Include(document => document.InventorySource);
		}

		if (options.IncludeDocumentFolder)
		{
			query = query.Include(document => document.DocumentFolder);
		}

		if (options.IncludeParentDocument)
		{
			query = query.Include(document => document.ParentDocument);
		}

		if (options.IncludeExports)
		{
			query = query.Include(document => document.Exports);
		}

		if (options.IncludeDossiers)
		{
			query = query
				.Include(document => document.DossierDocuments)
				.ThenInclude(link => link.Dossier);
		}

		if (options.IncludeStatusHistory)
		{
			query = query.Include(document => document.StatusHistory);
		}

		// Split queries are enabled only for the listed navigations; Collection, Properties and
		// the single-valued navigations do not trigger them.
		if (options.IncludeExtractions || extractionFieldNames.Count > 0 || options.IncludeExports || options.IncludeDossiers || options.IncludeStatusHistory)
		{
			query = query.AsSplitQuery();
		}

		return query;
	}

	/// <summary>
	/// Drops blank names, trims the rest and removes case-insensitive duplicates keeping the first
	/// spelling, so [" Total", "total", ""] becomes ["Total"].
	/// </summary>
	private static IReadOnlyCollection<string> NormalizeExtractionFieldNames(IReadOnlyCollection<string>? fieldNames)
	{
		if (fieldNames is null || fieldNames.Count == 0)
		{
			return Array.Empty<string>();
		}

		return fieldNames
			.Where(fieldName => !string.IsNullOrWhiteSpace(fieldName))
			.Select(fieldName => fieldName.Trim())
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.ToArray();
	}

	private static int ValidateBatchSize(int batchSize)
	{
		if (batchSize < 0)
		{
			throw new ArgumentOutOfRangeException(nameof(batchSize), batchSize, "Batch size must be non-negative.");
		}

		if (batchSize > MaxBatchSize)
		{
			throw new ArgumentOutOfRangeException(nameof(batchSize), batchSize, $"Batch size may not exceed {MaxBatchSize}.");
		}

		return batchSize;
	}

	/// <summary>
	/// Each extension keeps only letters, digits, dots and hyphens, so " .P D F!" becomes ".PDF".
	/// Values that become empty are dropped, the rest are cut to 32 characters, and
	/// case-insensitive duplicates are removed keeping the first.
	/// </summary>
	private static List<string> NormalizeExtensions(IReadOnlyCollection<string>? extensions)
	{
		if (extensions is null || extensions.Count == 0)
		{
			return new List<string>();
		}

		return extensions
			.Where(extension => !string.IsNullOrWhiteSpace(extension))
			.Select(extension => Regex.Replace(extension.Trim(), @"[^a-zA-Z0-9\.\-]", string.Empty))
			.Where(extension => !string.IsNullOrWhiteSpace(extension))
			.Select(extension => extension.Length > 32 ? extension[..32] : extension)
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.ToList();
	}

	private sealed class DocumentImportStageRow
	{
		public int StageId { get; init; }
		public Guid? ExternalId { get; init; }
		public long InventorySourceId { get; init; }
		public long? DocumentFolderId { get; init; }
		public long? ParentDocumentId { get; init; }
		public string? SourceItemId { get; init; }
		public byte[]? SourceItemIdHash { get; init; }
		public string? DocumentVersion { get; init; }
		public long? CollectionId { get; init; }
		public string? CollectionSourceId { get; init; }
		public string FileName { get; init; } = string.Empty;
		public string Extension { get; init; } = string.Empty;
		public byte[]? Hash { get; init; }
		public byte[]? NormalizedTextHash { get; init; }
		public long FileSize { get; init; }
		public DateTime? DateCreated { get; init; }
		public DateTime? DateModified { get; init; }
		public string? Title { get; init; }
		public string? DMDossierId { get; init; }
		public string? DMDocumentId { get; init; }
		public long? DocumentTypeId { get; init; }
		public long? DocumentSubTypeId { get; init; }
		public long? ProcessStepId { get; init; }
		public int? State { get; init; }
		public string? ErrorMessage { get; init; }
		public DateTime? CreatedAt { get; init; }
		public DateTime? UpdatedAt { get; init; }
		public DateTime? ProcessedAt { get; init; }
	}
}
