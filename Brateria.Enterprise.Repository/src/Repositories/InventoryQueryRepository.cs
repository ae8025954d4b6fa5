/*
 * Persists owner- and repository-scoped Inventory selections and bulk operations in PostgreSQL,
 * sending raw SQL over the EF Core connection. A selection is a versioned set of document or
 * folder ids on a 30-minute sliding expiry. Callers create it, change it a page at a time or fill
 * it from a stream, and every change bumps the version so a call carrying an older version fails.
 * PrepareAsync freezes a selection and a validated action into an operation with one target row
 * per affected item, and deletions expand into whole document and folder trees. ExecuteAsync moves
 * the operation from prepared to running under a database advisory lock and works through pending
 * targets in separately committed batches, skipping items that changed since preparation.
 * RecoverAsync marks interrupted runs and purges aged rows, and CleanupFilesAsync later removes
 * the file paths that deletions queued.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Npgsql;
using NpgsqlTypes;
using Brateria.Enterprise.Repository.Data;
using Brateria.Enterprise.Repository.Entities;
using Brateria.Enterprise.Repository.Helpers;
using Brateria.Enterprise.Repository.Services;
using Brateria.Enterprise.Repository.Workflows;

namespace Brateria.Enterprise.Repository.Repositories;

/// <summary>Database-owned Inventory query, export, and operation persistence.</summary>
public sealed class InventoryQueryRepository
{
    /// <summary>
    /// Request-scoped context whose single connection carries every command, temp table,
    /// transaction and session advisory lock used below.
    /// </summary>
    private readonly SqlDbContext db;
    /// <summary>
    /// Login identity written on selections and operations and matched in every ownership check;
    /// CreateSelectionAsync refuses a blank value.
    /// </summary>
    private readonly string owner;
    /// <summary>
    /// Tenant key stored beside the owner; selection and operation reads match both, so one owner's
    /// rows in another repository stay invisible.
    /// </summary>
    private readonly string repositoryKey;
    /// <summary>
    /// Supplies the command timeout, the batch size that ExecuteAsync clamps, and the managed
    /// storage roots used by file cleanup.
    /// </summary>
    private readonly InventoryQueryOptions settings;
    /// <summary>
    /// SQL fragment for the current UTC wall-clock time, interpolated into the tag insert; the
    /// other statements spell out the same expression.
    /// </summary>
    private const string Now = "timezone('UTC',clock_timestamp())";
    /// <summary>
    /// Key of the session-level PostgreSQL advisory lock taken by both ExecuteAsync and
    /// RecoverAsync, so one execution at a time runs against the database and recovery does not run
    /// while an execution holds the lock.
    /// </summary>
    private const long OperationLock = 641987226036;

    /// <summary>Initializes the repository from configured tenant identity.</summary>
    /// <param name="db">The request-scoped database.</param>
    /// <param name="owner">The login identity owning selections and operations.</param>
    /// <param name="repositoryKey">The configured tenant/repository key.</param>
    /// <param name="options">Bounded Inventory settings.</param>
    public InventoryQueryRepository(SqlDbContext db, string owner, string repositoryKey, InventoryQueryOptions? options = null)
    {
        this.db = db;
        this.owner = owner;
        this.repositoryKey = repositoryKey;
        settings = options ?? new InventoryQueryOptions();
    }

    /// <summary>
    /// Builds every raw command on the EF connection and enlists it in EF's current transaction, if
    /// one is open, so raw SQL and EF-started transactions commit or roll back together.
    /// </summary>
    private NpgsqlCommand Command(string sql, params (string Name, object? Value)[] values)
    {
        NpgsqlTransaction? transaction = db.Database.CurrentTransaction?.GetDbTransaction() as NpgsqlTransaction;
        NpgsqlCommand cmd = new(sql, (NpgsqlConnection)db.Database.GetDbConnection(), transaction)
        {
            CommandTimeout = settings.CommandTimeoutSeconds,
        };

        foreach ((string name, object? value) in values)
            if (value is null)
            {
                // An untyped null cannot be inferred by Npgsql, so nulls get an explicit type
                // chosen by parameter name: "step" and "collection" become bigint, "op" becomes
                // uuid (CleanupFilesAsync tests @op::uuid IS NULL), and any other name becomes
                // text.
                cmd.Parameters.Add(new NpgsqlParameter(name, name is "step" or "collection" ? NpgsqlDbType.Bigint : name == "op" ? NpgsqlDbType.Uuid : NpgsqlDbType.Text)
                {
                    Value = DBNull.Value,
                });
            }
            else
            {
                // Non-null values take their PostgreSQL type from the CLR type, so a long[] binds
                // as bigint[] for unnest and ANY, and a Guid binds as uuid.
                cmd.Parameters.AddWithValue(name, value);
            }

        return cmd;
    }

    private async Task Open(CancellationToken ct)
    {
        // Opens only when the connection is not already open, so repeated calls within one request
        // reuse the same session and its temp tables and locks.
        if (db.Database.GetDbConnection().State != ConnectionState.Open)
            await db.Database.OpenConnectionAsync(ct);
    }

    private async Task<int> Execute(string sql, CancellationToken ct, params (string Name, object? Value)[] args)
    {
        // The command is disposed after execution; the returned count is the affected-row count
        // that callers such as LockSelection compare against 1.
        await using NpgsqlCommand cmd = Command(sql, args);
        return await cmd.ExecuteNonQueryAsync(ct);
    }

    private async Task<long> Scalar(string sql, CancellationToken ct, params (string Name, object? Value)[] args)
    {
        await using NpgsqlCommand cmd = Command(sql, args);
        object? value = await cmd.ExecuteScalarAsync(ct);
        // Every caller selects a count or an integer column; Convert.ToInt64 turns a null scalar
        // into 0, so a missing row reads as zero.
        return Convert.ToInt64(value);
    }

    /// <summary>Creates an empty owner-scoped selection of Documents or Inventory Folders.</summary>
    /// <param name="kind">1 Document and 2 DocumentFolder.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The new selection.</returns>
    public async Task<InventorySelection> CreateSelectionAsync(int kind, CancellationToken ct = default)
    {
        // Only 1 (documents) and 2 (folders) are accepted; the SQL elsewhere branches on exactly
        // these two values.
        if (kind is not 1 and not 2)
            throw new ArgumentOutOfRangeException(nameof(kind));

        // Without both identity parts the selection could never be read back, because
        // ReadSelectionAsync and LockSelection match on owner and repository.
        if (string.IsNullOrWhiteSpace(owner) || string.IsNullOrWhiteSpace(repositoryKey))
            throw new UnauthorizedAccessException();

        await Open(ct);
        // Version starts at 1 and TouchedAt at the database clock, which starts the 30-minute
        // window checked by ReadSelectionAsync and LockSelection.
        const string? sql = "INSERT INTO \"InventoryQuerySelections\"(\"Id\",\"Owner\",\"RepositoryKey\",\"TargetKind\",\"Version\",\"TouchedAt\")\r\nVALUES(@id,@owner,@repository,@kind,1,timezone('UTC',clock_timestamp()))";

        Guid id = Guid.NewGuid();
        await Execute(sql, ct, ("id", id), ("owner", owner), ("repository", repositoryKey), ("kind", kind));
        // A new selection has no target rows, so its count is 0 without querying.
        return new InventorySelection(id, 1, kind, 0);
    }

    /// <summary>Reads and extends one selection while verifying its ownership and version.</summary>
    /// <param name="id">Selection id.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The current selection.</returns>
    public async Task<InventorySelection> ReadSelectionAsync(Guid id, CancellationToken ct = default)
    {
        await Open(ct);
        // An UPDATE with RETURNING instead of a SELECT both reads the row and slides its expiry
        // forward; the subquery counts only Included rows, because excluded ids are kept as rows
        // with Included false.
        const string? sql = "UPDATE \"InventoryQuerySelections\" SET \"TouchedAt\"=timezone('UTC',clock_timestamp())\r\nWHERE \"Id\"=@id AND \"Owner\"=@owner AND \"RepositoryKey\"=@repository AND \"TouchedAt\">timezone('UTC',clock_timestamp())-interval '30 minutes'\r\nRETURNING \"Version\",\"TargetKind\",(SELECT count(*) FROM \"InventoryQuerySelectionTargets\" WHERE \"SelectionId\"=@id AND \"Included\")";

        await using NpgsqlCommand cmd = Command(sql, ("id", id), ("owner", owner), ("repository", repositoryKey));

        await using NpgsqlDataReader r = await cmd.ExecuteReaderAsync(ct);
        bool found = await r.ReadAsync(ct);
        // No row means the selection is expired, belongs to another owner or repository, or does
        // not exist; these cases are reported alike.
        if (!found)
            throw new InvalidOperationException("De selectie is verlopen of hoort bij een andere gebruiker/repository. Voer de query opnieuw uit.");

        // Version and count come from the database, so after ChangeSelectionAsync or
        // FillSelectionAsync the caller receives the bumped version to pass into the next call.
        return new InventorySelection(id, r.GetInt64(0), r.GetInt32(1), r.GetInt64(2));
    }

    /// <summary>Adds or removes at most one bounded page of identifiers under an optimistic lock.</summary>
    /// <param name="id">Selection id.</param>
    /// <param name="version">Expected selection version.</param>
    /// <param name="ids">Identifiers to change.</param>
    /// <param name="included">True to add, false to exclude.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The updated selection.</returns>
    public async Task<InventorySelection> ChangeSelectionAsync(Guid id, long version, IReadOnlyCollection<long> ids, bool included, CancellationToken ct = default)
    {
        // At most 1000 positive ids per call; an empty collection passes and still bumps the
        // version.
        if (ids.Count > 1000 || ids.Any(x => x <= 0))
            throw new ArgumentException("Selecteer maximaal één pagina per verzoek.");

        await Open(ct);
        // The version bump and the target upsert share one transaction, so a failed upsert also
        // undoes the version change.
        await using IDbContextTransaction tx = await db.Database.BeginTransactionAsync(ct);
        // Optimistic check: a caller holding version 3 bumps it to 4 here, and a concurrent caller
        // still passing 3 then matches no row and fails.
        await LockSelection(id, version, ct);

        // Upsert keeps one row per selection and target; removing stores Included false instead of
        // deleting. Ids are de-duplicated first because PostgreSQL rejects an ON CONFLICT DO
        // UPDATE that would touch the same row twice in one statement.
        await Execute("INSERT INTO \"InventoryQuerySelectionTargets\"(\"SelectionId\",\"TargetId\",\"Included\")\r\nSELECT @id,x,@included FROM unnest(@ids) x\r\nON CONFLICT(\"SelectionId\",\"TargetId\") DO UPDATE SET \"Included\"=excluded.\"Included\"",
            ct,
            ("id", id),
            ("ids", ids.Distinct().ToArray()),
            ("included", included));

        await tx.CommitAsync(ct);
        // Read after commit so the returned version and count reflect the committed change.
        return await ReadSelectionAsync(id, ct);
    }

    /// <summary>
    /// Bumps the version only when the caller's version, owner, repository and the 30-minute window
    /// all still match; it must run inside the caller's transaction so the bump rolls back with any
    /// later failure.
    /// </summary>
    private async Task LockSelection(Guid id, long version, CancellationToken ct)
    {
        const string? sql = "UPDATE \"InventoryQuerySelections\" SET \"Version\"=\"Version\"+1,\"TouchedAt\"=timezone('UTC',clock_timestamp())\r\nWHERE \"Id\"=@id AND \"Version\"=@version AND \"Owner\"=@owner AND \"RepositoryKey\"=@repository\r\n  AND \"TouchedAt\">timezone('UTC',clock_timestamp())-interval '30 minutes'";

        int rows = await Execute(sql, ct, ("id", id), ("version", version), ("owner", owner), ("repository", repositoryKey));

        // Zero rows covers a stale version as well as an expired or foreign selection; throwing
        // disposes the caller's transaction and rolls it back.
        if (rows != 1)
            throw new InvalidOperationException("De selectie is intussen gewijzigd. Voer de query opnieuw uit.");
    }

    /// <summary>Stream-copies query identifiers through PostgreSQL, replacing the selection's contents under an optimistic lock.</summary>
    /// <param name="id">Selection identifier.</param>
    /// <param name="version">Expected selection version.</param>
    /// <param name="ids">Identifiers from the current filtered query.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The updated selection.</returns>
    public async Task<InventorySelection> FillSelectionAsync(Guid id, long version, IAsyncEnumerable<long> ids, CancellationToken ct = default)
    {
        // Unlike ChangeSelectionAsync this has no 1000-id limit, because ids travel through a
        // binary COPY rather than a parameter array.
        await Open(ct);
        await using IDbContextTransaction tx = await db.Database.BeginTransactionAsync(ct);
        await LockSelection(id, version, ct);
        // The temp table belongs to this session and is dropped at commit, so it must be created
        // inside the transaction that consumes it.
        await Execute("CREATE TEMP TABLE query_selection_copy(id bigint) ON COMMIT DROP", ct);
        await using (NpgsqlBinaryImporter copy = await ((NpgsqlConnection)db.Database.GetDbConnection()).BeginBinaryImportAsync("COPY query_selection_copy(id) FROM STDIN (FORMAT BINARY)", ct))
        {
            // Ids that are zero or negative are dropped while streaming; an empty stream leaves
            // the selection empty after the replace below.
            await foreach (long target in ids.WithCancellation(ct))
                if (target > 0)
                {
                    await copy.StartRowAsync(ct);
                    await copy.WriteAsync(target, NpgsqlDbType.Bigint, ct);
                }

            // CompleteAsync commits the COPY stream; disposing the importer without it would
            // cancel the import.
            await copy.CompleteAsync(ct);
        }
        // Replaces the whole selection: existing rows, including excluded ones, are removed and
        // each streamed id is inserted once (GROUP BY collapses duplicates) as included.
        await Execute("DELETE FROM \"InventoryQuerySelectionTargets\" WHERE \"SelectionId\"=@id;\r\nINSERT INTO \"InventoryQuerySelectionTargets\"(\"SelectionId\",\"TargetId\",\"Included\")\r\nSELECT @id,id,true FROM query_selection_copy GROUP BY id", ct, ("id", id));
        await tx.CommitAsync(ct);
        return await ReadSelectionAsync(id, ct);
    }

    /// <summary>Returns selected identifiers from one bounded current page.</summary>
    /// <param name="id">Selection id.</param>
    /// <param name="ids">Page identifiers.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Selected identifiers in the page.</returns>
    public async Task<HashSet<long>> SelectedPageAsync(Guid id, IEnumerable<long> ids, CancellationToken ct = default)
    {
        // Called for its ownership and expiry check and to slide the expiry; the returned
        // selection is not used.
        await ReadSelectionAsync(id, ct);
        // Take(1001) caps the work on a large input while still detecting an oversized page: 1500
        // distinct ids yield 1001 values and throw.
        long[] values = ids.Distinct().Take(1001).ToArray();
        if (values.Length > 1000)
            throw new ArgumentException("Page too large.");

        // Only ids that are in the page and currently included come back, so the result is the
        // intersection of the page with the selection.
        await using NpgsqlCommand cmd = Command("SELECT \"TargetId\" FROM \"InventoryQuerySelectionTargets\" WHERE \"SelectionId\"=@id AND \"Included\" AND \"TargetId\"=ANY(@ids)", ("id", id), ("ids", values));
        await using NpgsqlDataReader r = await cmd.ExecuteReaderAsync(ct);
        HashSet<long> result = [];
        while (await r.ReadAsync(ct))
            result.Add(r.GetInt64(0));

        return result;
    }

    /// <summary>Copies a server selection into a fresh selection for a bounded export job.</summary>
    /// <param name="id">Source selection id.</param>
    /// <param name="version">Expected source version.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The export's frozen selection.</returns>
    public async Task<InventorySelection> CopySelectionAsync(Guid id, long version, CancellationToken ct = default)
    {
        await Open(ct);
        // Source read, new selection and row copy run in one transaction, so a failure leaves no
        // half-filled copy.
        await using IDbContextTransaction tx = await db.Database.BeginTransactionAsync(ct);

        // The read also extends the source's expiry but does not bump its version.
        InventorySelection source = await ReadSelectionAsync(id, ct);
        // A plain comparison rather than LockSelection, so exporting leaves the source version
        // unchanged for the user who keeps editing it.
        if (source.Version != version)
            throw new InvalidOperationException("De selectie is gewijzigd. Start de export opnieuw.");

        // Runs inside the transaction opened above, because Command enlists each command in EF's
        // current transaction.
        InventorySelection copy = await CreateSelectionAsync(source.TargetKind, ct);
        // Only included rows are copied, so the copy has no excluded rows and starts at version 1.
        await Execute("INSERT INTO \"InventoryQuerySelectionTargets\"(\"SelectionId\",\"TargetId\",\"Included\")\r\nSELECT @copy,\"TargetId\",true FROM \"InventoryQuerySelectionTargets\" WHERE \"SelectionId\"=@source AND \"Included\"",
            ct,
            ("copy", copy.Id),
            ("source", source.Id));

        await tx.CommitAsync(ct);
        // CreateSelectionAsync reports a count of 0, so the source's included count is carried
        // over instead of re-querying.
        return copy with { Count = source.Count };
    }

    /// <summary>Freezes one selection and action into an auditable operation ready for confirmation.</summary>
    /// <param name="selectionId">Frozen selection reference.</param>
    /// <param name="version">Expected selection version.</param>
    /// <param name="action">Typed action and its mutation settings.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The prepared operation.</returns>
    public async Task<InventoryOperation> PrepareAsync(Guid selectionId, long version, InventoryQueryActionSettings action, CancellationToken ct = default)
    {
        // Rejects numeric action values with no matching enum member, which would otherwise be
        // stored and fail later in MutateBatch.
        if (!Enum.IsDefined(action.Action))
            throw new ArgumentOutOfRangeException(nameof(action));

        await Open(ct);
        await using IDbContextTransaction tx = await db.Database.BeginTransactionAsync(ct);
        // The shared Inventory write lock is taken before reading the selection, so the snapshot
        // of targets and expected values is built under that lock.
        await InventoryWriteLock.AcquireAsync(db, ct);

        InventorySelection selection = await ReadSelectionAsync(selectionId, ct);
        // The caller must present the version they confirmed, and an empty selection cannot become
        // an operation.
        if (selection.Version != version || selection.Count == 0)
            throw new InvalidOperationException("Selecteer eerst de records en bevestig de actuele selectie.");

        // Throws for an action that does not fit the target kind or references missing or inactive
        // rows; the same checks run again before every batch.
        await ValidateAction(action, selection.TargetKind, ct);

        // State 0 is the prepared state that ExecuteAsync requires; SelectionVersion freezes the
        // version that ExecuteAsync later checks again when starting.
        const string? sql = "INSERT INTO \"InventoryQueryOperations\"(\"Id\",\"SelectionId\",\"SelectionVersion\",\"Owner\",\"RepositoryKey\",\"TargetKind\",\"Action\",\"SettingsJson\",\"State\",\"Selected\",\"TouchedAt\")\r\nVALUES(@id,@selection,@version,@owner,@repository,@kind,@action,@settings,0,@count,timezone('UTC',clock_timestamp()))";

        Guid operationId = Guid.NewGuid();
        await Execute(sql, ct,
            ("id", operationId),
            ("selection", selectionId),
            ("version", version),
            ("owner", owner),
            ("repository", repositoryKey),
            ("kind", selection.TargetKind),
            ("action", (int)action.Action),
            ("settings", JsonSerializer.Serialize(action, Json)),
            ("count", selection.Count));

        // Deletion expands each selected root into its full subtree; other actions target exactly
        // the selected ids, each as its own root.
        if (action.Action == InventoryQueryAction.Delete)
            await ExpandDeletion(operationId, selection, ct);
        else
            await Execute("INSERT INTO \"InventoryQueryOperationTargets\"(\"OperationId\",\"TargetKind\",\"TargetId\",\"RootId\",\"ExpectedValue\")\r\nSELECT @op,@kind,s.\"TargetId\",s.\"TargetId\",CASE WHEN @kind=2 THEN f.\"InventoryAccessLabel\" END\r\nFROM \"InventoryQuerySelectionTargets\" s LEFT JOIN \"DocumentFolders\" f ON @kind=2 AND f.\"Id\"=s.\"TargetId\"\r\nWHERE s.\"SelectionId\"=@selection AND s.\"Included\"",
                ct,
                ("op", operationId),
                ("kind", selection.TargetKind),
                ("selection", selectionId));

        // Totals are derived from the target rows just written, so a deletion of two folders
        // holding 40 documents reports Folders 2 and Documents 40. Replacements counts folders
        // that already carry a different non-empty label, only when the numeric action is 5.
        await Execute("UPDATE \"InventoryQueryOperations\" o SET\r\n\"Documents\"=(SELECT count(*) FROM \"InventoryQueryOperationTargets\" t WHERE t.\"OperationId\"=o.\"Id\" AND t.\"TargetKind\"=1),\r\n\"Folders\"=(SELECT count(*) FROM \"InventoryQueryOperationTargets\" t WHERE t.\"OperationId\"=o.\"Id\" AND t.\"TargetKind\"=2),\r\n\"Replacements\"=(SELECT count(*) FROM \"InventoryQueryOperationTargets\" t WHERE t.\"OperationId\"=o.\"Id\" AND t.\"TargetKind\"=2\r\n    AND t.\"ExpectedValue\" IS NOT NULL AND t.\"ExpectedValue\"<>'' AND t.\"ExpectedValue\"<>@label AND @action=5)\r\nWHERE o.\"Id\"=@op",
            ct,
            ("op", operationId),
            ("label", action.LabelName ?? ""),
            ("action", (int)action.Action));

        // For recovery, snapshots each document's step and UpdatedAt as a JSON array, only for
        // documents in state 2 without a lease. Others keep a null ExpectedValue and therefore
        // fail the comparison in SkipUnavailable at execution time.
        if (action.Action == InventoryQueryAction.RecoverProcessing)
            await Execute("UPDATE \"InventoryQueryOperationTargets\" t\r\nSET \"ExpectedValue\"=jsonb_build_array(d.\"ProcessStepId\",d.\"UpdatedAt\")::text\r\nFROM \"Documents\" d WHERE t.\"OperationId\"=@op AND t.\"TargetKind\"=1 AND t.\"TargetId\"=d.\"Id\"\r\n  AND d.\"State\"=2 AND NOT EXISTS(SELECT 1 FROM \"DocumentProcessingLeases\" l WHERE l.\"DocumentId\"=d.\"Id\")", ct, ("op", operationId));

        await tx.CommitAsync(ct);
        // Read after commit so the returned totals are the persisted ones.
        return await ReadOperationAsync(operationId, ct);
    }

    /// <summary>Reads the current state and persisted progress of an operation.</summary>
    /// <param name="id">Operation id.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The operation.</returns>
    public async Task<InventoryOperation> ReadOperationAsync(Guid id, CancellationToken ct = default)
    {
        await Open(ct);
        // Filtering on owner and repository as well as id keeps other users' operations unreadable
        // even when their id is known.
        await using NpgsqlCommand? cmd = Command("SELECT \"State\",\"SettingsJson\",\"Selected\",\"Documents\",\"Folders\",\"Processed\",\"Changed\",\"Skipped\",\"Replacements\",\"Error\"\r\nFROM \"InventoryQueryOperations\" WHERE \"Id\"=@op AND \"Owner\"=@owner AND \"RepositoryKey\"=@repository", ("op", id), ("owner", owner), ("repository", repositoryKey));

        await using NpgsqlDataReader r = await cmd.ExecuteReaderAsync(ct);
        bool found = await r.ReadAsync(ct);
        // A missing and a foreign operation are reported alike.
        if (!found)
            throw new UnauthorizedAccessException();

        // Settings are deserialized with the same web-default JSON options used when PrepareAsync
        // stored them, so property names round-trip.
        return new InventoryOperation(
            id,
            (InventoryOperationState)r.GetInt32(0),
            JsonSerializer.Deserialize<InventoryQueryActionSettings>(r.GetString(1), Json)!,
            r.GetInt64(2),
            r.GetInt64(3),
            r.GetInt64(4),
            r.GetInt64(5),
            r.GetInt64(6),
            r.GetInt64(7),
            r.GetInt64(8),
            r.IsDBNull(9) ? null : r.GetString(9));
    }

    /// <summary>Returns the newest owner-scoped operation that has left the prepared state.</summary>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The newest persisted operation, if any.</returns>
    public async Task<InventoryOperation?> LatestOperationAsync(CancellationToken ct = default)
    {
        await Open(ct);
        // State 0 (prepared, not yet confirmed) is excluded, so only operations that ExecuteAsync
        // has started or finished are returned, newest first by TouchedAt.
        await using NpgsqlCommand? cmd = Command("SELECT \"Id\" FROM \"InventoryQueryOperations\" WHERE \"Owner\"=@owner AND \"RepositoryKey\"=@repository AND \"State\"<>0\r\nORDER BY \"TouchedAt\" DESC LIMIT 1", ("owner", owner), ("repository", repositoryKey));
        // With no matching row the scalar is null, the pattern fails and the method returns null.
        return await cmd.ExecuteScalarAsync(ct) is Guid id ? await ReadOperationAsync(id, ct) : null;
    }

    /// <summary>
    /// Used by PrepareAsync and again inside each ExecuteAsync batch, so rows referenced by the
    /// settings must still be valid at the moment each batch runs.
    /// </summary>
    private async Task ValidateAction(InventoryQueryActionSettings a, int kind, CancellationToken ct)
    {
        // Process-state, collection and recovery actions only apply to documents (kind 1).
        if ((a.Action is InventoryQueryAction.ProcessState or InventoryQueryAction.Collection or InventoryQueryAction.RecoverProcessing) && kind != 1)
            throw new InvalidOperationException("Deze actie vereist documenten.");

        // The collection id must be given and match exactly one row.
        if (a.Action == InventoryQueryAction.Collection && (!a.CollectionId.HasValue || await Scalar("SELECT count(*) FROM \"Collections\" WHERE \"Id\"=@id", ct, ("id", a.CollectionId)) != 1))
            throw new InvalidOperationException("Kies een bestaande collectie.");

        if (a.Action is InventoryQueryAction.ProcessState or InventoryQueryAction.RecoverProcessing)
        {
            // Recovery may only move documents to Ready.
            if (a.Action == InventoryQueryAction.RecoverProcessing && a.State != (int)DocumentState.Ready)
                throw new InvalidOperationException("Verwerking herstellen kan alleen naar Gereed.");

            // The state must be a defined DocumentState and may not be Processing.
            if (!Enum.IsDefined(typeof(DocumentState), a.State) || a.State == (int)DocumentState.Processing)
                throw new InvalidOperationException("Processing wordt uitsluitend via een documentclaim ingesteld.");

            // A step is optional; when given it must exist and be active.
            if (a.ProcessStepId is not null && await Scalar("SELECT count(*) FROM \"ProcessStepDefinitions\" WHERE \"Id\"=@id AND \"IsActive\"", ct, ("id", a.ProcessStepId)) != 1)
                throw new InvalidOperationException("Kies een actieve processtap.");
        }

        if (a.Action is InventoryQueryAction.AddTags or InventoryQueryAction.RemoveTags)
        {
            // Duplicates are removed before counting, so tags 5, 5 and 7 become two ids and the
            // query must then find exactly two rows.
            long[] tags = a.Tags?.Distinct().ToArray() ?? [];
            // Between 1 and 1000 distinct tags, all existing; adding also requires them active,
            // while removal accepts inactive tags so old assignments can still be taken off.
            if (tags.Length == 0 || tags.Length > 1000 || await Scalar("SELECT count(*) FROM \"CustomTags\" WHERE \"Id\"=ANY(@ids) AND (@remove OR \"IsActive\")", ct, ("ids", tags), ("remove", a.Action == InventoryQueryAction.RemoveTags)) != tags.Length)
                throw new InvalidOperationException("Kies geldige tags.");
        }

        // Label actions apply only to folders and need an inventory id, a label id and a non-blank
        // label name.
        if (a.Action is InventoryQueryAction.AddLabel or InventoryQueryAction.RemoveLabel)
            if (kind != 2 || !a.InventoryId.HasValue || !a.LabelId.HasValue || string.IsNullOrWhiteSpace(a.LabelName))
                throw new InvalidOperationException("Kies een geldig folderlabel.");
    }

    /// <summary>
    /// Writes the deletion's target rows with RootId and Depth so ReserveDeletion can skip whole
    /// trees and ExecuteAsync can delete deepest items first.
    /// </summary>
    private async Task ExpandDeletion(Guid op, InventorySelection selection, CancellationToken ct)
    {
        if (selection.TargetKind == 2)
        {
            // Walks folder subtrees from every selected folder, tracking the visited path to flag
            // cycles and stopping at depth 1000. A root that also appears deeper under another
            // selected root is dropped as a root: with A and its child B selected, B is stored
            // once under root A rather than as a tree of its own.
            await Execute("CREATE TEMP TABLE query_delete_folders ON COMMIT DROP AS\r\nWITH RECURSIVE tree AS(\r\n  SELECT f.\"Id\",f.\"Id\" root,0 depth,ARRAY[f.\"Id\"] path,false cycle FROM \"DocumentFolders\" f\r\n  JOIN \"InventoryQuerySelectionTargets\" s ON s.\"TargetId\"=f.\"Id\" AND s.\"SelectionId\"=@selection AND s.\"Included\"\r\n  UNION ALL SELECT f.\"Id\",p.root,p.depth+1,p.path||f.\"Id\",f.\"Id\"=ANY(p.path)\r\n  FROM \"DocumentFolders\" f JOIN tree p ON f.\"ParentDocumentFolderId\"=p.\"Id\" WHERE NOT p.cycle AND p.depth<1000)\r\nSELECT * FROM tree;\r\nCREATE INDEX ON query_delete_folders(\"Id\");\r\nINSERT INTO \"InventoryQueryOperationTargets\"(\"OperationId\",\"TargetKind\",\"TargetId\",\"RootId\",\"Depth\")\r\nSELECT @op,2,t.\"Id\",t.root,t.depth FROM query_delete_folders t\r\nWHERE NOT t.cycle AND NOT EXISTS(SELECT 1 FROM query_delete_folders p WHERE p.\"Id\"=t.root AND p.depth>0)",
                ct,
                ("op", op),
                ("selection", selection.Id));

            // Rows flagged as a cycle or stopped at depth 1000 mean an incomplete tree; throwing
            // rolls back the whole preparation, including the target rows just inserted.
            long invalid = await Scalar("SELECT count(*) FROM query_delete_folders WHERE cycle OR depth=1000", ct);
            if (invalid > 0)
                throw new InvalidOperationException("De folderhiërarchie bevat een cyclus of is te diep. Herstel de hiërarchie vóór verwijderen.");
        }

        // Document roots are the selected documents (kind 1) or every document in a target folder,
        // which inherits that folder's root (kind 2); child documents follow ParentDocumentId.
        // DISTINCT ON keeps each document once at its deepest depth, and for kind 1 nested
        // selected roots are dropped as with folders.
        await Execute("CREATE TEMP TABLE query_delete_documents ON COMMIT DROP AS\r\nWITH RECURSIVE tree AS(\r\n  SELECT d.\"Id\",CASE WHEN @kind=1 THEN d.\"Id\" ELSE f.\"RootId\" END root,0 depth,ARRAY[d.\"Id\"] path,false cycle\r\n  FROM \"Documents\" d\r\n  LEFT JOIN \"InventoryQueryOperationTargets\" f ON @kind=2 AND f.\"OperationId\"=@op AND f.\"TargetKind\"=2 AND f.\"TargetId\"=d.\"DocumentFolderId\"\r\n  WHERE (@kind=2 AND f.\"TargetId\" IS NOT NULL) OR (@kind=1 AND EXISTS(SELECT 1 FROM \"InventoryQuerySelectionTargets\" s\r\n    WHERE s.\"SelectionId\"=@selection AND s.\"Included\" AND s.\"TargetId\"=d.\"Id\"))\r\n  UNION ALL SELECT d.\"Id\",p.root,p.depth+1,p.path||d.\"Id\",d.\"Id\"=ANY(p.path)\r\n    FROM \"Documents\" d JOIN tree p ON d.\"ParentDocumentId\"=p.\"Id\" WHERE NOT p.cycle AND p.depth<1000)\r\nSELECT * FROM tree;\r\nCREATE INDEX ON query_delete_documents(\"Id\");\r\nINSERT INTO \"InventoryQueryOperationTargets\"(\"OperationId\",\"TargetKind\",\"TargetId\",\"RootId\",\"Depth\")\r\nSELECT DISTINCT ON(t.\"Id\") @op,1,t.\"Id\",t.root,t.depth FROM query_delete_documents t\r\nWHERE NOT t.cycle AND (@kind=2 OR NOT EXISTS(SELECT 1 FROM query_delete_documents p WHERE p.\"Id\"=t.root AND p.depth>0))\r\nORDER BY t.\"Id\",t.depth DESC,t.root",
            ct,
            ("op", op),
            ("kind", selection.TargetKind),
            ("selection", selection.Id));

        // Same completeness rule for document trees as for folders.
        long invalidDocuments = await Scalar("SELECT count(*) FROM query_delete_documents WHERE cycle OR depth=1000", ct);
        if (invalidDocuments > 0)
            throw new InvalidOperationException("Documentonderdelen bevatten een cyclus of zijn te diep. Herstel de structuur vóór verwijderen.");
    }

    /// <summary>
    /// Runs once when execution starts. It marks every target of a root as skipped (Status 2) when
    /// any member of that tree is unavailable, so a tree is deleted completely or not at all.
    /// </summary>
    private async Task ReserveDeletion(Guid op, CancellationToken ct)
    {
        // A document is unavailable when it is gone, in state 2, leased, or has a child outside
        // the target set, or when a duplicate or same-hash document is in state 2 or leased. The
        // hash test applies only to 32-byte hashes. A folder is unavailable when it is gone, has
        // Status 1, or holds a child folder or document outside the target set.
        await Execute("WITH unavailable AS(\r\n  SELECT DISTINCT t.\"RootId\" FROM \"InventoryQueryOperationTargets\" t\r\n  LEFT JOIN \"Documents\" d ON t.\"TargetKind\"=1 AND d.\"Id\"=t.\"TargetId\"\r\n  LEFT JOIN \"DocumentFolders\" f ON t.\"TargetKind\"=2 AND f.\"Id\"=t.\"TargetId\"\r\n  WHERE t.\"OperationId\"=@op AND (\r\n    (t.\"TargetKind\"=1 AND (d.\"Id\" IS NULL OR d.\"State\"=2 OR EXISTS(SELECT 1 FROM \"DocumentProcessingLeases\" l WHERE l.\"DocumentId\"=d.\"Id\")\r\n      OR EXISTS(SELECT 1 FROM \"Documents\" other LEFT JOIN \"DocumentProcessingLeases\" l ON l.\"DocumentId\"=other.\"Id\"\r\n        WHERE (other.\"IsExactDuplicateOfId\"=d.\"Id\" OR other.\"IsTextDuplicateOfId\"=d.\"Id\" OR (octet_length(d.\"Hash\")=32 AND other.\"Hash\"=d.\"Hash\"))\r\n          AND (other.\"State\"=2 OR l.\"DocumentId\" IS NOT NULL))\r\n      OR EXISTS(SELECT 1 FROM \"Documents\" child WHERE child.\"ParentDocumentId\"=d.\"Id\" AND NOT EXISTS(\r\n        SELECT 1 FROM \"InventoryQueryOperationTargets\" known WHERE known.\"OperationId\"=@op AND known.\"TargetKind\"=1 AND known.\"TargetId\"=child.\"Id\"))))\r\n    OR (t.\"TargetKind\"=2 AND (f.\"Id\" IS NULL OR f.\"Status\"=1\r\n      OR EXISTS(SELECT 1 FROM \"DocumentFolders\" child WHERE child.\"ParentDocumentFolderId\"=f.\"Id\" AND NOT EXISTS(\r\n        SELECT 1 FROM \"InventoryQueryOperationTargets\" known WHERE known.\"OperationId\"=@op AND known.\"TargetKind\"=2 AND known.\"TargetId\"=child.\"Id\"))\r\n      OR EXISTS(SELECT 1 FROM \"Documents\" child WHERE child.\"DocumentFolderId\"=f.\"Id\" AND NOT EXISTS(\r\n        SELECT 1 FROM \"InventoryQueryOperationTargets\" known WHERE known.\"OperationId\"=@op AND known.\"TargetKind\"=1 AND known.\"TargetId\"=child.\"Id\"))))))\r\nUPDATE \"InventoryQueryOperationTargets\" t SET \"Status\"=2,\"Reason\"='Document/folderboom in gebruik of inhoud gewijzigd sinds bevestiging'\r\nFROM unavailable u WHERE t.\"OperationId\"=@op AND t.\"RootId\"=u.\"RootId\"",
            ct,
            ("op", op));
    }

    /// <summary>
    /// Deletes the rows in the current query_operation_batch temp table, which ExecuteAsync
    /// creates; it returns deleted documents plus deleted folders.
    /// </summary>
    private async Task<long> DeleteBatch(Guid op, CancellationToken ct)
    {
        // These statements must run before the document rows disappear: they queue artifact (kind
        // 0) and ORF/Markdown (kind 1) paths for cleanup, and record exports as kind 2 already
        // retained. They also capture the hashes, clear ancestor folder content hashes, and detach
        // duplicate links. IsDuplicate then becomes true if a link remains, false with a 32-byte
        // hash, otherwise null.
        await Execute("INSERT INTO \"InventoryQueryFileCleanup\"(\"OperationId\",\"DocumentId\",\"Path\",\"Kind\",\"TouchedAt\")\r\nSELECT @op,a.\"DocumentId\",a.\"StoragePath\",0,timezone('UTC',clock_timestamp()) FROM \"SelectionListValidationArtifacts\" a\r\n  JOIN query_operation_batch b ON b.\"TargetKind\"=1 AND b.\"TargetId\"=a.\"DocumentId\"\r\nUNION SELECT @op,p.\"DocumentId\",p.\"OrfFileName\" COLLATE \"C\",1,timezone('UTC',clock_timestamp()) FROM \"DocumentProperties\" p\r\n  JOIN query_operation_batch b ON b.\"TargetKind\"=1 AND b.\"TargetId\"=p.\"DocumentId\" WHERE p.\"OrfFileName\" IS NOT NULL AND p.\"OrfFileName\"<>''\r\nUNION SELECT @op,p.\"DocumentId\",p.\"MarkdownFileName\" COLLATE \"C\",1,timezone('UTC',clock_timestamp()) FROM \"DocumentProperties\" p\r\n  JOIN query_operation_batch b ON b.\"TargetKind\"=1 AND b.\"TargetId\"=p.\"DocumentId\" WHERE p.\"MarkdownFileName\" IS NOT NULL AND p.\"MarkdownFileName\"<>'';\r\nINSERT INTO \"InventoryQueryFileCleanup\"(\"OperationId\",\"DocumentId\",\"Path\",\"Kind\",\"State\",\"Error\",\"TouchedAt\")\r\nSELECT @op,e.\"DocumentId\",COALESCE(e.\"ExportLocation\",e.\"ExternalDocumentId\",e.\"ExternalSystem\"),2,2,\r\n  'Behouden: externe export naar '||e.\"ExternalSystem\",timezone('UTC',clock_timestamp()) FROM \"DocumentExports\" e\r\n  JOIN query_operation_batch b ON b.\"TargetKind\"=1 AND b.\"TargetId\"=e.\"DocumentId\";\r\nCREATE TEMP TABLE query_deleted_hashes ON COMMIT DROP AS\r\n  SELECT DISTINCT d.\"Hash\" FROM \"Documents\" d JOIN query_operation_batch b ON b.\"TargetKind\"=1 AND d.\"Id\"=b.\"TargetId\" WHERE octet_length(d.\"Hash\")=32;\r\nWITH RECURSIVE ancestors AS(\r\n  SELECT f.\"Id\",f.\"ParentDocumentFolderId\" FROM \"DocumentFolders\" f WHERE f.\"Id\" IN(\r\n    SELECT d.\"DocumentFolderId\" FROM \"Documents\" d JOIN query_operation_batch b ON b.\"TargetKind\"=1 AND d.\"Id\"=b.\"TargetId\"\r\n    UNION SELECT \"TargetId\" FROM query_operation_batch WHERE \"TargetKind\"=2)\r\n  UNION SELECT f.\"Id\",f.\"ParentDocumentFolderId\" FROM \"DocumentFolders\" f JOIN ancestors a ON f.\"Id\"=a.\"ParentDocumentFolderId\")\r\nUPDATE \"DocumentFolders\" f SET \"ContentHash\"=NULL,\"ContentHashCalculatedAt\"=NULL FROM ancestors a WHERE f.\"Id\"=a.\"Id\";\r\nWITH referenced AS MATERIALIZED(\r\n  SELECT d.\"Id\" FROM query_operation_batch b JOIN \"Documents\" d ON d.\"IsExactDuplicateOfId\"=b.\"TargetId\" WHERE b.\"TargetKind\"=1\r\n  UNION SELECT d.\"Id\" FROM query_operation_batch b JOIN \"Documents\" d ON d.\"IsTextDuplicateOfId\"=b.\"TargetId\" WHERE b.\"TargetKind\"=1),\r\nchanges AS(SELECT d.\"Id\",CASE WHEN e.\"TargetId\" IS NOT NULL THEN NULL ELSE d.\"IsExactDuplicateOfId\" END exact,\r\n  CASE WHEN t.\"TargetId\" IS NOT NULL THEN NULL ELSE d.\"IsTextDuplicateOfId\" END text_duplicate\r\n  FROM referenced r JOIN \"Documents\" d ON d.\"Id\"=r.\"Id\"\r\n  LEFT JOIN query_operation_batch e ON e.\"TargetKind\"=1 AND e.\"TargetId\"=d.\"IsExactDuplicateOfId\"\r\n  LEFT JOIN query_operation_batch t ON t.\"TargetKind\"=1 AND t.\"TargetId\"=d.\"IsTextDuplicateOfId\")\r\nUPDATE \"Documents\" d SET \"IsExactDuplicateOfId\"=c.exact,\"IsTextDuplicateOfId\"=c.text_duplicate,\r\n  \"IsDuplicate\"=CASE WHEN c.exact IS NOT NULL OR c.text_duplicate IS NOT NULL THEN true WHEN octet_length(d.\"Hash\")=32 THEN false ELSE NULL END\r\nFROM changes c WHERE d.\"Id\"=c.\"Id\";\r\nDELETE FROM \"SelectionListValidationResults\" r USING query_operation_batch b WHERE b.\"TargetKind\"=1 AND r.\"DocumentId\"=b.\"TargetId\";\r\nDELETE FROM \"SelectionListValidationArtifacts\" a USING query_operation_batch b WHERE b.\"TargetKind\"=1 AND a.\"DocumentId\"=b.\"TargetId\";\r\nDELETE FROM \"SelectionListValidationInputs\" i USING query_operation_batch b WHERE b.\"TargetKind\"=1 AND i.\"DocumentId\"=b.\"TargetId\";",
            ct,
            ("op", op));

        // Documents go before folders, and the batch ordering puts deeper documents first, so
        // children are removed ahead of their parents.
        int docs = await Execute("DELETE FROM \"Documents\" d USING query_operation_batch b WHERE b.\"TargetKind\"=1 AND d.\"Id\"=b.\"TargetId\"", ct);
        // Hashes come from the temp table captured before the delete, because the deleted rows can
        // no longer be read.
        List<byte[]> hashes = [];
        await using (NpgsqlCommand cmd = Command("SELECT \"Hash\" FROM query_deleted_hashes"))
        await using (NpgsqlDataReader reader = await cmd.ExecuteReaderAsync(ct))
            while (await reader.ReadAsync(ct))
                hashes.Add((byte[])reader[0]);

        // Only the hashes of deleted documents are passed for exact-duplicate recalculation, and
        // only when at least one was captured.
        if (hashes.Count > 0)
            await new InventoryExactDuplicateService(db).RecalculateAffectedAsync(hashes, [], ct);

        // Folders are deleted last in the batch, after their documents are gone.
        int folders = await Execute("DELETE FROM \"DocumentFolders\" f USING query_operation_batch b WHERE b.\"TargetKind\"=2 AND f.\"Id\"=b.\"TargetId\"", ct);
        return docs + folders;
    }

    /// <summary>Confirms and then processes an operation in bounded, separately committed batches.</summary>
    /// <param name="id">Operation id.</param>
    /// <param name="authorize">API callback checking collection, tag, and step access before confirmation and each action batch.</param>
    /// <param name="progress">Optional persisted-progress callback.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <param name="deletedPage">Optional compact callback with successfully deleted DocumentIds for derived-state cleanup.</param>
    /// <returns>The final operation.</returns>
    public async Task<InventoryOperation> ExecuteAsync(Guid id, Func<InventoryQueryActionSettings, CancellationToken, Task> authorize, Action<InventoryOperation>? progress = null, CancellationToken ct = default, Action<IReadOnlyCollection<long>>? deletedPage = null)
    {
        await Open(ct);
        InventoryOperation operation = await ReadOperationAsync(id, ct);
        // Only a prepared operation is executed; any other state is returned unchanged, so
        // repeating the call after a run does not restart it.
        if (operation.State != InventoryOperationState.Prepared)
            return operation;

        // The caller checks access before the lock and before any write; a throw here leaves the
        // operation prepared.
        await authorize(operation.Settings, ct);

        // A try-lock rather than a blocking lock, so a second execution or recovery fails fast
        // instead of queueing.
        await using NpgsqlCommand? gate = Command($"SELECT pg_try_advisory_lock({OperationLock})");
        object? acquired = await gate.ExecuteScalarAsync(ct);
        // pg_try_advisory_lock returns a boolean; false means another session holds the key.
        if ((bool)acquired! == false)
            throw new InvalidOperationException("Er loopt al een Inventory-wijziging in deze repository. Probeer opnieuw zodra die klaar is.");

        // Set only after the start transaction commits; it decides below whether a failure marks
        // the operation finished or leaves it prepared.
        bool started = false;
        try
        {
            await using (IDbContextTransaction tx = await db.Database.BeginTransactionAsync(ct))
            {
                await InventoryWriteLock.AcquireAsync(db, ct);
                // Moves state 0 to 1 only if the selection still has the frozen version, the same
                // owner and an unexpired window; this conditional update is what makes a
                // confirmation single-use.
                int locked = await Execute("UPDATE \"InventoryQueryOperations\" o SET \"State\"=1,\"TouchedAt\"=timezone('UTC',clock_timestamp())\r\nFROM \"InventoryQuerySelections\" s WHERE o.\"Id\"=@op AND o.\"State\"=0 AND s.\"Id\"=o.\"SelectionId\"\r\n  AND s.\"Version\"=o.\"SelectionVersion\" AND s.\"Owner\"=o.\"Owner\" AND s.\"TouchedAt\">timezone('UTC',clock_timestamp())-interval '30 minutes'",
                    ct,
                    ("op", id));

                if (locked != 1)
                    throw new InvalidOperationException("De selectie of bevestiging is verlopen. Bevestig de actie opnieuw.");

                // set_config with is_local true scopes the operation id to the current
                // transaction, which is why each batch transaction sets it again.
                await OwnOperation(id, ct);

                // Whole unavailable trees are reserved as skipped in the same transaction that
                // starts the run.
                if (operation.Settings.Action == InventoryQueryAction.Delete)
                    await ReserveDeletion(id, ct);
                // The initial totals count the reservation: Processed covers every target no
                // longer pending, Skipped those with Status 2.
                await UpdateTotals(id, 0, ct, true);
                await tx.CommitAsync(ct);
                started = true;
            }

            // Clamps the configured size to 1..10000, so 0 becomes 1 and 50000 becomes 10000.
            int batchSize = Math.Clamp(settings.BatchSize, 1, 10000);
            for (; ; )
            {
                ct.ThrowIfCancellationRequested();
                // Authorization and validation repeat before every batch, so revoked access or a
                // deactivated tag stops the run at the next batch.
                await authorize(operation.Settings, ct);
                List<long> deletedIds = [];
                await using (IDbContextTransaction tx = await db.Database.BeginTransactionAsync(ct))
                {
                    await InventoryWriteLock.AcquireAsync(db, ct);
                    await OwnOperation(id, ct);
                    // The target kind is read back from the operation rather than kept in memory.
                    int kind = (int)await Scalar("SELECT \"TargetKind\" FROM \"InventoryQueryOperations\" WHERE \"Id\"=@op", ct, ("op", id));
                    await ValidateAction(operation.Settings, kind, ct);

                    // Takes the next pending targets ordered by kind then deepest first, so
                    // documents precede folders and children precede parents. query_operation_seen
                    // keeps a copy taken before any rows are removed from the batch, so Processed
                    // still counts skipped targets; ANALYZE gives the planner row counts for the
                    // fresh temp tables.
                    await Execute("CREATE TEMP TABLE query_operation_batch ON COMMIT DROP AS\r\nSELECT \"TargetKind\",\"TargetId\",\"ExpectedValue\" FROM \"InventoryQueryOperationTargets\"\r\nWHERE \"OperationId\"=@op AND \"Status\"=0\r\nORDER BY \"TargetKind\",\"Depth\" DESC,\"TargetId\" LIMIT @take;\r\nCREATE UNIQUE INDEX ON query_operation_batch(\"TargetKind\",\"TargetId\");\r\nCREATE TEMP TABLE query_operation_seen ON COMMIT DROP AS SELECT * FROM query_operation_batch;\r\nANALYZE query_operation_batch; ANALYZE query_operation_seen",
                        ct, ("op", id), ("take", batchSize));

                    // An empty batch means no pending targets remain; committing drops the temp
                    // tables before leaving the loop.
                    long selected = await Scalar("SELECT count(*) FROM query_operation_batch", ct);
                    if (selected == 0)
                    {
                        await tx.CommitAsync(ct);
                        break;
                    }

                    // Marks targets that changed since preparation as skipped and removes them
                    // from the batch, so the mutation only touches what remains.
                    await SkipUnavailable(id, operation.Settings.Action, ct);
                    // Ids are collected after skipping, so the callback receives only documents
                    // that this batch actually deletes.
                    if (operation.Settings.Action == InventoryQueryAction.Delete && deletedPage is not null)
                    {
                        await using NpgsqlCommand? ids = Command("SELECT \"TargetId\" FROM query_operation_batch WHERE \"TargetKind\"=1");
                        await using NpgsqlDataReader reader = await ids.ExecuteReaderAsync(ct);
                        while (await reader.ReadAsync(ct)) deletedIds.Add(reader.GetInt64(0));
                    }

                    // Changed counts rows the action really modified, which can be lower than the
                    // batch size when targets already had the desired value.
                    long changed = operation.Settings.Action == InventoryQueryAction.Delete
                        ? await DeleteBatch(id, ct)
                        : await MutateBatch(id, operation.Settings, ct);

                    // Targets still in the batch become Status 1 (processed); skipped ones already
                    // carry Status 2.
                    await Execute("UPDATE \"InventoryQueryOperationTargets\" t SET \"Status\"=1\r\nFROM query_operation_batch b WHERE t.\"OperationId\"=@op AND t.\"Status\"=0\r\n  AND t.\"TargetKind\"=b.\"TargetKind\" AND t.\"TargetId\"=b.\"TargetId\"",
                        ct,
                        ("op", id));
                    // With a batch of 100 targets where 3 are skipped and 90 rows change,
                    // Processed grows by 100, Skipped by 3 and Changed by 90.
                    await UpdateTotals(id, changed, ct);
                    // A cancellation seen here throws before commit, so the whole batch rolls back
                    // instead of being half recorded.
                    ct.ThrowIfCancellationRequested();
                    await tx.CommitAsync(ct);
                }
                // Invoked only after commit, so derived-state cleanup never sees ids from a batch
                // that rolled back.
                if (deletedIds.Count > 0) deletedPage?.Invoke(deletedIds);

                operation = await ReadOperationAsync(id, ct);
                progress?.Invoke(operation);
            }

            // CancellationToken.None ensures the completed state is written even if the caller's
            // token has just fired.
            await Finish(id, InventoryOperationState.Completed, null, CancellationToken.None);
        }
        catch (Exception ex)
        {
            // A failure before the start commit leaves the operation prepared, because that
            // transaction rolled back; only a started run is marked finished here.
            if (started)
            {
                using CancellationTokenSource finish = new(TimeSpan.FromSeconds(15));
                // Finish runs outside any transaction, because the failing batch transaction was
                // already disposed and rolled back. A 15-second token bounds the write instead of
                // the possibly cancelled caller token.
                await Finish(
                    id,
                    ex is OperationCanceledException ? InventoryOperationState.Cancelled : InventoryOperationState.Failed,
                    ex is OperationCanceledException ? "Gestopt; afgeronde batches blijven opgeslagen." : ex.Message,
                    finish.Token);
            }
            // Cancellation after start is swallowed, so the caller gets the cancelled operation
            // back; every other exception, and any exception before start, is rethrown.
            if (!started || ex is not OperationCanceledException)
                throw;
        }
        finally
        {
            // The session lock is released on every path once acquired, with
            // CancellationToken.None, so a cancelled caller cannot leave the key held on this
            // connection.
            await using NpgsqlCommand? release = Command($"SELECT pg_advisory_unlock({OperationLock})");
            await release.ExecuteScalarAsync(CancellationToken.None);
        }

        return await ReadOperationAsync(id, CancellationToken.None);
    }

    /// <summary>
    /// Stores the operation id as a transaction-local database setting for the remainder of the
    /// current transaction.
    /// </summary>
    private Task<int> OwnOperation(Guid id, CancellationToken ct)
        => Execute("SELECT set_config('brateria.query_operation',@op,true)", ct, ("op", id.ToString()));

    /// <summary>
    /// A null error is stored as an empty string, so finished operations read back with an empty
    /// rather than null Error.
    /// </summary>
    private Task<int> Finish(Guid id, InventoryOperationState state, string? error, CancellationToken ct)
        => Execute("UPDATE \"InventoryQueryOperations\" SET \"State\"=@state,\"Error\"=@error,\"TouchedAt\"=timezone('UTC',clock_timestamp()) WHERE \"Id\"=@op",
            ct,
            ("op", id),
            ("state", (int)state),
            ("error", error ?? ""));

    /// <summary>
    /// The initial form recomputes totals from target statuses; the incremental form adds this
    /// batch's counts to the stored totals.
    /// </summary>
    private Task<int> UpdateTotals(Guid id, long changed, CancellationToken ct, bool initial = false)
    {
        // Used once at start, when reservation may already have marked many targets skipped before
        // any batch ran.
        if (initial)
            return Execute("UPDATE \"InventoryQueryOperations\" o SET \"Changed\"=\"Changed\"+@changed,\"TouchedAt\"=timezone('UTC',clock_timestamp()),\r\n\"Processed\"=(SELECT count(*) FROM \"InventoryQueryOperationTargets\" t WHERE t.\"OperationId\"=o.\"Id\" AND t.\"Status\"<>0),\r\n\"Skipped\"=(SELECT count(*) FROM \"InventoryQueryOperationTargets\" t WHERE t.\"OperationId\"=o.\"Id\" AND t.\"Status\"=2)\r\nWHERE \"Id\"=@op",
                ct,
                ("op", id),
                ("changed", changed));

        // Processed grows by the whole batch snapshot, Skipped by the batch targets now at Status
        // 2, and Changed by the value reported by the action.
        return Execute("UPDATE \"InventoryQueryOperations\" o SET \"Changed\"=\"Changed\"+@changed,\"TouchedAt\"=timezone('UTC',clock_timestamp()),\r\n\"Processed\"=\"Processed\"+(SELECT count(*) FROM query_operation_seen),\r\n\"Skipped\"=\"Skipped\"+(SELECT count(*) FROM \"InventoryQueryOperationTargets\" t JOIN query_operation_seen s\r\n  ON s.\"TargetKind\"=t.\"TargetKind\" AND s.\"TargetId\"=t.\"TargetId\" WHERE t.\"OperationId\"=o.\"Id\" AND t.\"Status\"=2)\r\nWHERE \"Id\"=@op",
            ct,
            ("op", id),
            ("changed", changed));
    }

    /// <summary>
    /// Re-checks each target in the batch against live rows and marks those no longer safe to
    /// change as skipped, with a reason per row.
    /// </summary>
    private async Task SkipUnavailable(Guid op, InventoryQueryAction action, CancellationToken ct)
    {
        // Documents skip when missing or leased, or, in recovery mode, when no longer in state 2
        // or when step and UpdatedAt differ from the prepared snapshot. Outside recovery they skip
        // when in state 2. Folders skip when missing or when they directly hold a document in
        // state 2 or with a lease.
        await Execute("WITH unavailable AS MATERIALIZED(\r\n  SELECT b.\"TargetKind\",b.\"TargetId\",\r\n    CASE WHEN d.\"Id\" IS NULL THEN 'Document bestaat niet meer'\r\n      WHEN l.\"DocumentId\" IS NOT NULL THEN 'Document heeft een lease; ook verlopen leases blijven beschermd'\r\n      WHEN @recover AND d.\"State\"<>2 THEN 'Document staat niet in verwerking'\r\n      WHEN @recover THEN 'Document gewijzigd sinds de herstelactie werd voorbereid'\r\n      ELSE 'Document staat in verwerking; gebruik Verwerking herstellen nadat de workers zijn gestopt' END AS reason\r\n  FROM query_operation_batch b\r\n  LEFT JOIN \"Documents\" d ON d.\"Id\"=b.\"TargetId\" LEFT JOIN \"DocumentProcessingLeases\" l ON l.\"DocumentId\"=d.\"Id\"\r\n  WHERE b.\"TargetKind\"=1 AND (d.\"Id\" IS NULL OR l.\"DocumentId\" IS NOT NULL\r\n    OR (NOT @recover AND d.\"State\"=2)\r\n    OR (@recover AND (d.\"State\"<>2 OR b.\"ExpectedValue\" IS DISTINCT FROM jsonb_build_array(d.\"ProcessStepId\",d.\"UpdatedAt\")::text)))\r\n  UNION ALL SELECT b.\"TargetKind\",b.\"TargetId\",'Folder bestaat niet meer of bevat documenten in gebruik' FROM query_operation_batch b\r\n  LEFT JOIN \"DocumentFolders\" f ON f.\"Id\"=b.\"TargetId\" WHERE b.\"TargetKind\"=2 AND\r\n    (f.\"Id\" IS NULL OR EXISTS(SELECT 1 FROM \"Documents\" d LEFT JOIN \"DocumentProcessingLeases\" l ON l.\"DocumentId\"=d.\"Id\"\r\n      WHERE d.\"DocumentFolderId\"=b.\"TargetId\" AND (d.\"State\"=2 OR l.\"DocumentId\" IS NOT NULL))))\r\nUPDATE \"InventoryQueryOperationTargets\" t SET \"Status\"=2,\"Reason\"=b.reason\r\nFROM unavailable b WHERE t.\"OperationId\"=@op AND t.\"Status\"=0 AND t.\"TargetKind\"=b.\"TargetKind\" AND t.\"TargetId\"=b.\"TargetId\"",
            ct,
            ("op", op),
            ("recover", action == InventoryQueryAction.RecoverProcessing));

        // Deletion targets were already reserved at start, so a newly skipped deletion target
        // means the tree changed mid-run; throwing rolls back this batch and fails the operation.
        if (action == InventoryQueryAction.Delete &&
            await Scalar("SELECT count(*) FROM \"InventoryQueryOperationTargets\" t JOIN query_operation_batch b\r\nON b.\"TargetId\"=t.\"TargetId\" AND b.\"TargetKind\"=t.\"TargetKind\" WHERE t.\"OperationId\"=@op AND t.\"Status\"=2", ct, ("op", op)) > 0)
            throw new InvalidOperationException("Een gereserveerd verwijderdoel is gewijzigd. De lopende batch is teruggedraaid.");

        // Drops every batch row whose target is no longer pending, leaving only targets to be
        // mutated or deleted.
        await Execute("DELETE FROM query_operation_batch b USING \"InventoryQueryOperationTargets\" t\r\nWHERE t.\"OperationId\"=@op AND t.\"TargetKind\"=b.\"TargetKind\" AND t.\"TargetId\"=b.\"TargetId\" AND t.\"Status\"<>0", ct, ("op", op));
    }

    /// <summary>
    /// Applies one non-delete action to the remaining batch rows and returns the number of rows
    /// changed; delete is handled by DeleteBatch.
    /// </summary>
    private async Task<long> MutateBatch(Guid op, InventoryQueryActionSettings a, CancellationToken ct)
    {
        // Only documents whose collection differs are updated, so a repeated run reports 0
        // changes.
        if (a.Action == InventoryQueryAction.Collection)
            return await Execute("UPDATE \"Documents\" d SET \"CollectionId\"=@collection,\"UpdatedAt\"=timezone('UTC',clock_timestamp())\r\nFROM query_operation_batch b WHERE b.\"TargetKind\"=1 AND d.\"Id\"=b.\"TargetId\" AND d.\"CollectionId\" IS DISTINCT FROM @collection", ct, ("collection", a.CollectionId));

        if (a.Action is InventoryQueryAction.ProcessState or InventoryQueryAction.RecoverProcessing)
        {
            // The materialized CTE captures each document's prior step and state before the
            // update. The history insert runs even though the final SELECT never reads it, because
            // PostgreSQL executes every data-modifying WITH clause. A null step keeps the current
            // step, and ErrorMessage is kept only when the new state is -1.
            return await Scalar("WITH previous AS MATERIALIZED(SELECT d.* FROM \"Documents\" d JOIN query_operation_batch b ON b.\"TargetId\"=d.\"Id\" AND b.\"TargetKind\"=1\r\n  WHERE d.\"State\"<>@state OR (@step IS NOT NULL AND d.\"ProcessStepId\" IS DISTINCT FROM @step)),\r\nupdated AS(UPDATE \"Documents\" d SET \"ProcessStepId\"=COALESCE(@step,d.\"ProcessStepId\"),\"State\"=@state,\r\n  \"UpdatedAt\"=timezone('UTC',clock_timestamp()),\"ErrorMessage\"=CASE WHEN @state=-1 THEN d.\"ErrorMessage\" ELSE NULL END\r\n  FROM previous p WHERE d.\"Id\"=p.\"Id\" RETURNING d.\"Id\"),\r\nhistory AS(INSERT INTO \"DocumentStatusHistories\"(\"DocumentId\",\"FromProcessStepId\",\"FromState\",\"ToProcessStepId\",\"ToState\",\"Note\",\"ChangedBy\",\"ChangedAt\")\r\n  SELECT p.\"Id\",p.\"ProcessStepId\",p.\"State\",COALESCE(@step,p.\"ProcessStepId\"),@state,@note,@actor,timezone('UTC',clock_timestamp()) FROM previous p)\r\nSELECT count(*) FROM updated",
                ct,
                ("step", a.ProcessStepId),
                ("state", a.State),
                ("actor", owner),
                ("note", a.Action == InventoryQueryAction.RecoverProcessing
                    ? "Recovered processing without a lease after operator confirmed workers were stopped."
                    : "UpdatedFromInventoryPortalQuery"));
        }

        if (a.Action is InventoryQueryAction.AddTags or InventoryQueryAction.RemoveTags)
        {
            // The kind decides between document and folder tag tables; table and key are
            // interpolated from these two fixed literals only.
            int kind = (int)await Scalar("SELECT \"TargetKind\" FROM \"InventoryQueryOperations\" WHERE \"Id\"=@op", ct, ("op", op));
            string table = kind == 1 ? "DocumentCustomTags" : "DocumentFolderCustomTags";
            string key = kind == 1 ? "DocumentId" : "DocumentFolderId";

            // Adding inserts every batch target times every tag and ignores pairs that already
            // exist. The count is of distinct targets that gained at least one tag: two targets
            // with three tags, one of which already has all three, count 1.
            return a.Action == InventoryQueryAction.AddTags
                ? await Scalar($"WITH changed AS(INSERT INTO \"{table}\"(\"{key}\",\"CustomTagId\",\"AssignedBy\",\"AssignedAt\")\r\n  SELECT b.\"TargetId\",tag,@actor,{Now} FROM query_operation_batch b CROSS JOIN unnest(@tags) tag\r\n  ON CONFLICT DO NOTHING RETURNING \"{key}\") SELECT count(DISTINCT \"{key}\") FROM changed",
                    ct, ("tags", a.Tags), ("actor", owner))
                : await Scalar($"WITH changed AS(DELETE FROM \"{table}\" t USING query_operation_batch b\r\n  WHERE t.\"{key}\"=b.\"TargetId\" AND t.\"CustomTagId\"=ANY(@tags) RETURNING t.\"{key}\") SELECT count(DISTINCT \"{key}\") FROM changed",
                    ct, ("tags", a.Tags));
        }

        if (a.Action is InventoryQueryAction.AddLabel or InventoryQueryAction.RemoveLabel)
        {
            // Folders whose live label no longer matches the prepared snapshot are marked skipped
            // and removed from the batch before any label is written.
            await Execute("UPDATE \"InventoryQueryOperationTargets\" t SET \"Status\"=2,\"Reason\"='Folderlabel gewijzigd sinds bevestiging'\r\nFROM query_operation_batch b,\"DocumentFolders\" f WHERE t.\"OperationId\"=@op AND t.\"TargetKind\"=2\r\n  AND b.\"TargetId\"=t.\"TargetId\" AND f.\"Id\"=t.\"TargetId\" AND f.\"InventoryAccessLabel\" IS DISTINCT FROM t.\"ExpectedValue\";\r\nDELETE FROM query_operation_batch b USING \"InventoryQueryOperationTargets\" t\r\nWHERE t.\"OperationId\"=@op AND t.\"TargetKind\"=2 AND b.\"TargetId\"=t.\"TargetId\" AND t.\"Status\"=2", ct, ("op", op));

            // Removal clears the label only where it still equals the given name; adding sets it
            // only where it differs, so unchanged folders are not counted.
            return await Execute("UPDATE \"DocumentFolders\" f SET \"InventoryAccessLabel\"=CASE WHEN @remove THEN NULL ELSE @label END,\"UpdatedAt\"=timezone('UTC',clock_timestamp())\r\nFROM query_operation_batch b WHERE f.\"Id\"=b.\"TargetId\" AND\r\n  ((@remove AND f.\"InventoryAccessLabel\"=@label) OR (NOT @remove AND f.\"InventoryAccessLabel\" IS DISTINCT FROM @label))",
                ct,
                ("remove", a.Action == InventoryQueryAction.RemoveLabel),
                ("label", a.LabelName));
        }

        // Reached for any action not handled above.
        throw new InvalidOperationException("Unsupported Inventory action.");
    }

    /// <summary>Marks interrupted operations and deletes aged Inventory selections, finished cleanup references and operations.</summary>
    public async Task RecoverAsync(CancellationToken ct = default)
    {
        await Open(ct);
        // Recovery runs only when no session holds the execution lock, so an operation still
        // running elsewhere is never marked interrupted.
        await using NpgsqlCommand? cmd = Command($"SELECT pg_try_advisory_lock({OperationLock})");
        object? acquired = await cmd.ExecuteScalarAsync(ct);
        if ((bool)acquired! == true)
        {
            try
            {
                // Running operations (state 1) become state 5 with an interruption message.
                // Selections idle for over 30 minutes are deleted, and after 7 days idle the
                // cleanup rows and operations are deleted, but never while cleanup rows are
                // pending (0) or failed (3). Cleanup rows are removed before their operations in
                // the same batch.
                await Execute("UPDATE \"InventoryQueryOperations\" SET \"State\"=5,\"Error\"='Onderbroken; afgeronde batches blijven opgeslagen.',\"TouchedAt\"=timezone('UTC',clock_timestamp()) WHERE \"State\"=1;\r\nDELETE FROM \"InventoryQuerySelections\" s WHERE s.\"TouchedAt\"<timezone('UTC',clock_timestamp())-interval '30 minutes'\r\n  AND NOT EXISTS(SELECT 1 FROM \"InventoryQueryOperations\" o WHERE o.\"SelectionId\"=s.\"Id\" AND o.\"State\"=1);\r\nDELETE FROM \"InventoryQueryFileCleanup\" c USING \"InventoryQueryOperations\" o\r\n  WHERE o.\"Id\"=c.\"OperationId\" AND o.\"State\"<>1 AND o.\"TouchedAt\"<timezone('UTC',clock_timestamp())-interval '7 days'\r\n  AND NOT EXISTS(SELECT 1 FROM \"InventoryQueryFileCleanup\" pending WHERE pending.\"OperationId\"=o.\"Id\" AND pending.\"State\" IN(0,3));\r\nDELETE FROM \"InventoryQueryOperations\" o WHERE o.\"State\"<>1 AND o.\"TouchedAt\"<timezone('UTC',clock_timestamp())-interval '7 days'\r\n  AND NOT EXISTS(SELECT 1 FROM \"InventoryQueryFileCleanup\" c WHERE c.\"OperationId\"=o.\"Id\" AND c.\"State\" IN(0,3))", ct);
            }
            finally
            {
                // Releases the key only on the branch that acquired it.
                await using NpgsqlCommand? release = Command($"SELECT pg_advisory_unlock({OperationLock})");
                await release.ExecuteScalarAsync(CancellationToken.None);
            }
        }
    }

    /// <summary>Deletes pending cleanup files that are managed, not shared and outside every source location, one committed row at a time.</summary>
    /// <param name="operation">Optional operation id to clean deterministically.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Removed/retained/failed counts of this pass, or the persisted totals of the given operation.</returns>
    public async Task<CleanupResult> CleanupFilesAsync(Guid? operation = null, CancellationToken ct = default)
    {
        await Open(ct);
        // after is the keyset cursor over cleanup ids; the counters cover this pass only.
        long after = 0, removed = 0, retained = 0, failed = 0;
        for (; ; )
        {
            ct.ThrowIfCancellationRequested();
            List<(long, long, string, int)> batch = [];
            // Reads pending (0) and failed (3) rows 100 at a time in id order, optionally for one
            // operation; a null operation binds as a typed uuid null.
            await using (NpgsqlCommand cmd = Command("SELECT c.\"Id\",c.\"DocumentId\",c.\"Path\",c.\"Kind\" FROM \"InventoryQueryFileCleanup\" c\r\nWHERE c.\"Id\">@after AND c.\"State\" IN(0,3) AND (@op::uuid IS NULL OR c.\"OperationId\"=@op)\r\nORDER BY c.\"Id\" LIMIT 100", ("after", after), ("op", operation)))
            await using (NpgsqlDataReader r = await cmd.ExecuteReaderAsync(ct))
                while (await r.ReadAsync(ct))
                    batch.Add((r.GetInt64(0), r.GetInt64(1), r.GetString(2), r.GetInt32(3)));

            // No more rows past the cursor ends the pass.
            if (batch.Count == 0)
                break;
            foreach ((long id, long row, string path, int kind) in batch)
            {
                string? reason = null;
                int state = 1;
                try
                {
                    // Each row gets its own transaction and write lock, so one file's outcome
                    // commits independently of the others.
                    await using IDbContextTransaction tx = await db.Database.BeginTransactionAsync(ct);
                    await InventoryWriteLock.AcquireAsync(db, ct);
                    // Paths that fail the managed-storage test are retained (state 2) and never
                    // touched on disk.
                    if (!IsManagedFile(path, kind, row, settings.ManagedStorageRoots))
                    {
                        state = 2; reason = "Behouden: extern of niet aantoonbaar beheerd opslagpad.";
                    }
                    else if (await Scalar("SELECT (SELECT count(*) FROM \"SelectionListValidationArtifacts\" WHERE md5(inventory_query_path_key(\"StoragePath\"))=md5(inventory_query_path_key(@path)) AND inventory_query_path_key(\"StoragePath\")=inventory_query_path_key(@path))+\r\n  (SELECT count(*) FROM \"DocumentProperties\" WHERE (md5(inventory_query_path_key(\"OrfFileName\"))=md5(inventory_query_path_key(@path)) AND inventory_query_path_key(\"OrfFileName\")=inventory_query_path_key(@path))\r\n    OR (md5(inventory_query_path_key(\"MarkdownFileName\"))=md5(inventory_query_path_key(@path)) AND inventory_query_path_key(\"MarkdownFileName\")=inventory_query_path_key(@path)))+\r\n  (SELECT count(*) FROM \"DocumentExports\" WHERE md5(inventory_query_path_key(\"ExportLocation\"))=md5(inventory_query_path_key(@path)) AND inventory_query_path_key(\"ExportLocation\")=inventory_query_path_key(@path))+\r\n  (SELECT count(*) FROM \"InventoryQueryFileCleanup\" WHERE \"Kind\"=2 AND md5(inventory_query_path_key(\"Path\"))=md5(inventory_query_path_key(@path)) AND inventory_query_path_key(\"Path\")=inventory_query_path_key(@path))", ct, ("path", path)) > 0)
                    {
                        // A path that still matches, through inventory_query_path_key, any
                        // artifact, ORF or Markdown property, export location or retained export
                        // cleanup row is kept, because another document still uses it.
                        state = 2; reason = "Behouden: bestand wordt door een ander document gebruikt.";
                    }
                    else
                    {
                        // The path is kept when it lies inside, or equals, any configured source
                        // location.
                        bool inSource = false;
                        await using (NpgsqlCommand? roots = Command("SELECT \"Location\" FROM \"InventorySources\" WHERE \"Location\" IS NOT NULL"))
                        await using (NpgsqlDataReader rootsReader = await roots.ExecuteReaderAsync(ct))
                            while (await rootsReader.ReadAsync(ct))
                                if (IsWithin(path, rootsReader.GetString(0)) || Path.IsPathFullyQualified(rootsReader.GetString(0)) && string.Equals(Path.GetFullPath(path), Path.GetFullPath(rootsReader.GetString(0)), StringComparison.OrdinalIgnoreCase))
                                    inSource = true;
                        if (inSource)
                        {
                            state = 2; reason = "Behouden: pad bevindt zich in een oorspronkelijke bronlocatie.";
                        }
                        else
                        {
                            // File.Delete does not throw for a missing file and a missing
                            // directory is ignored, so a retry after the file is already gone
                            // still ends in state 1.
                            try { File.Delete(path); } catch (DirectoryNotFoundException) { }
                        }
                    }
                    // Records the outcome with the attempt count inside the same transaction as
                    // the checks.
                    await Execute("UPDATE \"InventoryQueryFileCleanup\" SET \"State\"=@state,\"Error\"=@error,\"Attempts\"=\"Attempts\"+1,\"TouchedAt\"=timezone('UTC',clock_timestamp()) WHERE \"Id\"=@id", ct, ("id", id), ("state", state), ("error", reason ?? ""));
                    await tx.CommitAsync(ct);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation stops the whole pass without marking the row failed.
                    throw;
                }
                catch (Exception ex)
                {
                    // The per-row transaction is already disposed and rolled back, so the failure
                    // is written outside it; state 3 keeps the row eligible for a later pass.
                    state = 3;
                    reason = ex.Message;
                    await Execute("UPDATE \"InventoryQueryFileCleanup\" SET \"State\"=3,\"Error\"=@error,\"Attempts\"=\"Attempts\"+1,\"TouchedAt\"=timezone('UTC',clock_timestamp()) WHERE \"Id\"=@id", ct, ("id", id), ("error", reason));
                }
                if (state == 1) removed++;
                else if (state == 2) retained++; else failed++;
                // The cursor advances even on failure, so a failed row is not retried within the
                // same pass and the loop terminates.
                after = id;
            }
        }

        // For a given operation, persisted totals over all passes are returned, with Failed
        // counting both pending and failed rows.
        if (operation.HasValue)
        {
            await using NpgsqlCommand cmd = Command("SELECT count(*) FILTER(WHERE \"State\"=1),count(*) FILTER(WHERE \"State\"=2),count(*) FILTER(WHERE \"State\" IN(0,3))\r\nFROM \"InventoryQueryFileCleanup\" WHERE \"OperationId\"=@op", ("op", operation.Value));
            await using NpgsqlDataReader r = await cmd.ExecuteReaderAsync(ct);
            await r.ReadAsync(ct);
            return new CleanupResult(r.GetInt64(0), r.GetInt64(1), r.GetInt64(2));
        }
        // Without an operation the counts of this pass alone are returned.
        return new CleanupResult(removed, retained, failed);
    }

    /// <summary>Verifies containment using full paths and case-insensitive comparison.</summary>
    /// <param name="path">Candidate managed file.</param>
    /// <param name="root">Configured managed Intake root.</param>
    /// <returns>True when path stays strictly within root.</returns>
    public static bool IsWithin(string path, string root)
    {
        // Relative paths are rejected outright, since containment cannot be decided for them.
        if (!Path.IsPathFullyQualified(path) || !Path.IsPathFullyQualified(root)) return false;
        // GetFullPath collapses ".." segments, so C:\in\..\out\x.md is tested as C:\out\x.md.
        string full = Path.GetFullPath(path);
        // The trailing separator prevents a sibling prefix match: root C:\data\in gives prefix
        // C:\data\in\, which C:\data\inbox\x.md does not start with.
        string prefix = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar;
        // The root itself does not start with its own prefix, so only paths strictly below it
        // count.
        return full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Checks that a cleanup path is a managed artifact or Intake output reached without reparse points.</summary>
    /// <param name="path">Candidate file.</param>
    /// <param name="kind">0 validation artifact, 1 Intake output.</param>
    /// <param name="documentId">Owning document.</param>
    /// <param name="roots">Configured managed Intake roots.</param>
    /// <returns>True when the file is demonstrably managed storage.</returns>
    public static bool IsManagedFile(string path, int kind, long documentId, IEnumerable<string> roots)
    {
        // Only fully qualified paths can be managed.
        if (!Path.IsPathFullyQualified(path)) return false;
        FileInfo file = new(Path.GetFullPath(path));
        // A file that is a reparse point is rejected, and so is every existing ancestor directory
        // that is one, so a link cannot redirect a deletion outside managed storage.
        if (file.Exists && (file.Attributes & FileAttributes.ReparsePoint) != 0) return false;
        for (DirectoryInfo? directory = file.Directory; directory is not null; directory = directory.Parent)
            if (directory.Exists && (directory.Attributes & FileAttributes.ReparsePoint) != 0) return false;

        if (kind == 0)
            return file.Directory?.Parent?.Name == documentId.ToString(CultureInfo.InvariantCulture) && Guid.TryParseExact(file.Directory!.Name, "N", out _);

        // Any kind other than 0 or 1, including retained exports (kind 2), is never considered
        // managed.
        if (kind != 1) return false;
        // Intake output must lie strictly under a configured managed root and carry an .orf, .md
        // or .markdown extension.
        return roots.Any(root => IsWithin(path, root))
            && (file.Extension.Equals(".orf", StringComparison.OrdinalIgnoreCase)
                || file.Extension.Equals(".md", StringComparison.OrdinalIgnoreCase)
                || file.Extension.Equals(".markdown", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Web defaults (camelCase, case-insensitive reading) are used to both store and read action
    /// settings, so the two sides must keep using this instance.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Outcome of one file-cleanup pass.</summary>
    /// <param name="Removed">Files verified safe and removed.</param>
    /// <param name="Retained">Files deliberately retained as external or shared.</param>
    /// <param name="Failed">Transient IO failures safe to retry.</param>
    public sealed record CleanupResult(long Removed, long Retained, long Failed);
}
