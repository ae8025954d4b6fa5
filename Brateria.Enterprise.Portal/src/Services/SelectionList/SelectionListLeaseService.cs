/*
 * Leases documents to a user's browser session for selection-list validation, and renews and
 * releases those leases. A claim first reuses a live lease that the session already holds in the
 * scope. Otherwise it takes candidate ids from a shared in-memory queue for the scope, refilled by
 * a recursive folder-tree SQL query, and tries to lease each id inside a transaction that holds
 * the inventory write lock. Renew and release check the claim again through RequireAsync under the
 * same lock. Release also sets the document back to Ready, deletes the lease and empties the
 * candidate cache. Every time comparison uses the database server clock.
 */
using System.Security.Claims;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Primitives;
using Npgsql;
using Brateria.Enterprise.Repository.Data;
using Brateria.Enterprise.Repository.Entities;
using Brateria.Enterprise.Repository.Helpers;

namespace Brateria.Enterprise.Portal.Services.SelectionList;

public sealed partial class SelectionListLeaseService(SelectionListAccessService access) {
  /// <summary>
  /// Lease lifetime: claiming and renewing both set ExpiresAt to the database server time plus five
  /// minutes.
  /// </summary>
  public static readonly TimeSpan Duration = TimeSpan.FromMinutes(5);
  public static readonly TimeSpan RenewalInterval = TimeSpan.FromMinutes(1);
  /// <summary>
  /// Process-wide cache of candidate queues, keyed by a scope hash. With SizeLimit 128 and Size 1
  /// set on each entry, at most 128 scopes are cached. MemoryCache requires every entry to set a
  /// Size once a limit is configured.
  /// </summary>
  private static readonly MemoryCache CandidatePages = new(new MemoryCacheOptions {SizeLimit = 128});
  /// <summary>
  /// GetOrCreate is not atomic, so this lock stops two requests from creating separate pages, each
  /// with its own semaphore, for the same key.
  /// </summary>
  private static readonly object CandidateGate = new();
  /// <summary>
  /// Session-wide owner prefix, for example "slv:7:" followed by 32 hex digits for user 7.
  /// ClaimScope adds ":" and matches leases against it with StartsWith.
  /// </summary>
  internal static string Owner(int userId, Guid session) => $"slv:{userId}:{session:N}";
  /// <summary>
  /// Adds the input revision, for example "…:42". ClaimScope parses the text after the prefix back
  /// into 42, and RequireAsync compares the full string.
  /// </summary>
  private static string Owner(int userId, Guid session, long revision) => Owner(userId, session) + ":" + revision;
  public Task<SelectionListClaimAttempt> ClaimAsync(
    ClaimsPrincipal principal,
    Guid inventoryId,
    long folderId,
    Guid sessionId,
    CancellationToken ct = default,
    SelectionListQueuePosition? position = null) =>
    SelectionListTelemetry.MeasureAsync(
      "claim.database", () => ClaimCoreAsync(
        principal,
        inventoryId,
        folderId,
        sessionId,
        ct,
        position));
  /// <summary>
  /// Returns up to size claimable top-level document ids. It walks the folder tree down from the
  /// root, keeping a path array that stops cycles and depth at 1000 levels, and keeps only folders
  /// whose label is granted. A document needs State 1 or 2, and State 1 when it has no lease. An
  /// existing lease counts only if it is an expired "slv:" lease for the document's current step.
  /// The document must also have no validation result and an active step that matches the snapshot
  /// of its latest input.
  /// </summary>
  private static async Task<List<long>> ReadCandidates(SelectionListRepositoryAccess granted, ValidationScope scope,
    SelectionListQueuePosition? position, DateTime now, int size, CancellationToken ct) {
    await using var connection = new NpgsqlConnection(granted.ConnectionString);
      await connection.OpenAsync(ct);
      // With a Before position the page runs backwards, with descending ids and a ">=" bound.
      // Otherwise it runs ascending with "<=".
      string order = position?.Before is null ? "ASC" : "DESC";
      string comparison = position?.Before is null ? "<=" : ">=";
      await using var command = new NpgsqlCommand($"WITH RECURSIVE tree AS (\n  SELECT \"Id\",\"InventoryAccessLabel\",ARRAY[\"Id\"] path FROM \"DocumentFolders\" WHERE \"Id\"=@root\n  UNION ALL SELECT f.\"Id\",f.\"InventoryAccessLabel\",t.path||f.\"Id\" FROM \"DocumentFolders\" f\n  JOIN tree t ON f.\"ParentDocumentFolderId\"=t.\"Id\"\n  WHERE NOT f.\"Id\"=ANY(t.path) AND cardinality(t.path)<1000\n)\nSELECT candidate.\"Id\" FROM tree t CROSS JOIN LATERAL (\n  SELECT d.\"Id\" FROM \"Documents\" d\n  WHERE d.\"DocumentFolderId\"=t.\"Id\" AND d.\"ParentDocumentId\" IS NULL\n    AND (@collection IS NULL OR d.\"CollectionId\"=@collection)\n    AND (@before IS NULL OR d.\"Id\"<@before) AND (@after IS NULL OR d.\"Id\">@after)\n    AND (@bound IS NULL OR d.\"Id\" {comparison} @bound)\n    AND NOT d.\"Id\"=ANY(@excluded)\n    AND d.\"State\" IN(1,2)\n    AND coalesce((SELECT l.\"Owner\" LIKE 'slv:%' AND l.\"ExpiresAt\"<=@now AND l.\"TargetProcessStepId\"=d.\"ProcessStepId\"\n      FROM \"DocumentProcessingLeases\" l WHERE l.\"DocumentId\"=d.\"Id\"),d.\"State\"=1)\n    AND NOT (SELECT EXISTS(SELECT 1 FROM \"SelectionListValidationResults\" r WHERE r.\"DocumentId\"=d.\"Id\"))\n    AND (SELECT p.\"IsActive\" AND (SELECT s.\"ProcessStepName\"=p.\"StepName\"\n        FROM \"SelectionListValidationInputs\" i JOIN \"SelectionListConfigurationSnapshots\" s ON s.\"Id\"=i.\"ConfigurationSnapshotId\"\n        WHERE i.\"DocumentId\"=d.\"Id\" ORDER BY i.\"Revision\" DESC LIMIT 1)\n      FROM \"ProcessStepDefinitions\" p WHERE p.\"Id\"=d.\"ProcessStepId\")\n  ORDER BY d.\"Id\" {order} LIMIT @perFolder\n) candidate WHERE t.\"InventoryAccessLabel\"=ANY(@labels)\nORDER BY candidate.\"Id\" {order} LIMIT @size",
        connection);
      command.Parameters.AddWithValue("root", scope.RootFolderId);
      command.Parameters.AddWithValue("collection", NpgsqlTypes.NpgsqlDbType.Bigint,
        scope.CollectionId ?? (object)DBNull.Value);
      command.Parameters.AddWithValue("before", NpgsqlTypes.NpgsqlDbType.Bigint,
        position?.Before ?? (object)DBNull.Value);
      command.Parameters.AddWithValue("after", NpgsqlTypes.NpgsqlDbType.Bigint,
        position?.After ?? (object)DBNull.Value);
      command.Parameters.AddWithValue("excluded", position?.Excluded ?? []);
      // The now value is sent as a timestamp without time zone, with Kind Unspecified, so it
      // compares directly with the stored ExpiresAt values taken from ServerTime.
      command.Parameters.AddWithValue("now", NpgsqlTypes.NpgsqlDbType.Timestamp,
        DateTime.SpecifyKind(now, DateTimeKind.Unspecified));
      command.Parameters.AddWithValue("labels", granted.Labels);
      command.Parameters.AddWithValue("size", size);
      // The first pass takes at most one document per folder, so the page is spread over folders
      // before any one folder fills it.
      command.Parameters.AddWithValue("perFolder", 1);
      command.Parameters.AddWithValue("bound", NpgsqlTypes.NpgsqlDbType.Bigint, DBNull.Value);
      async Task<List<long>> Run() {
        var found = new List<long>();
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct)) found.Add(reader.GetInt64(0));
        return found;
      }
      var ids = await Run();
      // A single-id request, or an empty first pass, needs no second pass.
      if (size == 1 || ids.Count == 0) return ids;
      // The second pass allows size ids per folder, bounded by the last id of a full first pass.
      // For example, with size 10 and a first pass ending at id 500 ascending, the second pass
      // returns up to 10 ids that are 500 or lower from any folders. A first pass with fewer than
      // 10 ids leaves the bound null.
      command.Parameters["perFolder"].Value = size;
      command.Parameters["bound"].Value = ids.Count == size ? ids[^1] : DBNull.Value;
      var anchored = await Run();
      // If the bounded pass finds nothing, the query runs once more without a bound.
      if (anchored.Count > 0) return anchored;
      command.Parameters["bound"].Value = DBNull.Value;
      return await Run();
  }
  /// <summary>
  /// The cache key is the SHA-256 hex of the connection string, the scope and the labels sorted
  /// ordinally. Sessions with the same repository, scope and label set therefore share one queue,
  /// and label order does not change the key.
  /// </summary>
  private static async Task<long?> TakeCandidate(SelectionListRepositoryAccess granted,
    ValidationScope scope, Func<Task<List<long>>> read,
    CancellationToken ct) {
    var key = Convert.ToHexString(
      System.Security.Cryptography.SHA256.HashData(
        System.Text.Encoding.UTF8.GetBytes(
          System.Text.Json.JsonSerializer.Serialize(new {
            granted.ConnectionString, scope,
            Labels = granted.Labels
              .Order(StringComparer.Ordinal)
          }))));
    CandidatePage page;
    lock (CandidateGate)
      page = CandidatePages.GetOrCreate(key, entry => {
        entry.Size = 1;
        entry.AbsoluteExpirationRelativeToNow = TimeSpan.FromSeconds(30);
        return new CandidatePage();
      })!;
    // The per-page semaphore serializes refilling and dequeuing across concurrent requests, so
    // each cached id is handed out at most once.
    await page.Gate.WaitAsync(ct);
    try {
      // The queue is refilled when it is empty or more than one second old. The page entry itself
      // expires 30 seconds after creation. An empty read makes the method return null.
      if (page.Ids.Count == 0 || page.Expires <= DateTime.UtcNow) {
        page.Ids = new(await read());
        page.Expires = DateTime.UtcNow.AddSeconds(1);
      }
      return page.Ids.TryDequeue(out var id)
        ? id
        : null;
    }
    finally { page.Gate.Release(); }
  }
  /// <summary>
  /// Throws UnauthorizedAccessException when the root's or the document's folder label is not
  /// granted. Throws InvalidOperationException when the document has no folder, is in a different
  /// collection, or its folder is neither the root nor below it. The SQL walks upward through
  /// ancestors from the document's folder, with the same cycle and depth guard.
  /// </summary>
  private static async Task RequireScopeMember(SqlDbContext db, SelectionListRepositoryAccess granted,
    ValidationScope scope, Document doc, CancellationToken ct) {
    await RequireFolder(db, granted, scope.RootFolderId, ct);
    if (doc.DocumentFolderId is not { } folder ||
        scope.CollectionId is { } collection && doc.CollectionId != collection)
      throw new InvalidOperationException("Het document behoort niet meer tot de gekozen map en collectie.");
    await RequireFolder(db, granted, folder, ct);
    var inTree = await db.Database.SqlQueryRaw<bool>(
      "SELECT EXISTS(\n  WITH RECURSIVE ancestors AS (\n    SELECT \"Id\",\"ParentDocumentFolderId\",ARRAY[\"Id\"] path FROM \"DocumentFolders\" WHERE \"Id\"={0}\n    UNION ALL SELECT f.\"Id\",f.\"ParentDocumentFolderId\",a.path||f.\"Id\" FROM ancestors a\n    JOIN \"DocumentFolders\" f ON f.\"Id\"=a.\"ParentDocumentFolderId\"\n    WHERE NOT f.\"Id\"=ANY(a.path) AND cardinality(a.path)<1000\n  ) SELECT 1 FROM ancestors WHERE \"Id\"={1}\n) AS \"Value\"",
      folder, scope.RootFolderId).SingleAsync(ct);
    if (!inTree) throw new InvalidOperationException("De mapstructuur is gewijzigd. Open de werkvoorraad opnieuw.");
  }
  /// <summary>
  /// Queue of candidate ids for one scope key. Gate guards Ids and Expires.
  /// </summary>
  private sealed class CandidatePage {
    public readonly SemaphoreSlim Gate = new(1, 1);
    public Queue<long> Ids = [];
    public DateTime Expires;
  }
  /// <summary>
  /// Checks the claim again under the write lock, then moves ExpiresAt to the server time plus
  /// Duration and returns a copy of the claim with the new expiry. If RequireAsync throws, the
  /// transaction is disposed without a commit, so nothing changes.
  /// </summary>
  public async Task<SelectionListClaim> RenewAsync(ClaimsPrincipal principal, SelectionListClaim claim,
    CancellationToken ct = default) {
    var granted = await access.RequireAsync(principal, claim.InventoryId, ct);
    await using var db = granted.Open();
    await using var tx = await db.Database.BeginTransactionAsync(ct);
    await
      InventoryWriteLock.AcquireAsync(db, ct);
    var lease = await RequireAsync(db, granted, claim, ct);
    lease.ExpiresAt = await ServerTime(db, ct) + Duration;
    await db.SaveChangesAsync(ct);
    await tx.CommitAsync(ct);
    return claim with {
      ExpiresAt = lease.ExpiresAt
    };
  }
  public async Task ReleaseAsync(ClaimsPrincipal principal, SelectionListClaim claim,
    CancellationToken ct = default) {
    var granted = await access
      .RequireAsync(principal, claim.InventoryId, ct);
    await using var db = granted.Open();
    await using var tx = await db.Database.BeginTransactionAsync(ct);
    await InventoryWriteLock.AcquireAsync(db, ct);
    var lease = await RequireAsync(db, granted, claim, ct);
    var doc = await db.Documents.SingleAsync(d => d.Id == claim.DocumentId, ct);
    // Recording the transition from Processing to Ready in the same transaction that deletes the
    // lease makes the document claimable again.
    Transition(db, doc, DocumentState.Ready, await ServerTime(db, ct), granted.Actor,
      "Selection-list validation released.");
    db.Remove(lease);
    await db.SaveChangesAsync(ct);
    await tx.CommitAsync(ct);
    // The cache is cleared only after the commit, so queues built while this document was leased
    // are dropped and the next read can find it again.
    CandidatePages.Clear();
  }
  /// <summary>
  /// The lease must match the document, token, owner with revision and step, and must not have
  /// expired by server time. The document must still be pending, top-level, in the claimed folder,
  /// on the same step and Processing. Its latest input revision must equal the claim's revision,
  /// and no validation result may exist. Any failure throws InvalidOperationException, and an
  /// ungranted folder throws UnauthorizedAccessException first.
  /// </summary>
  internal static async Task<DocumentProcessingLease> RequireAsync(SqlDbContext db, SelectionListRepositoryAccess granted, SelectionListClaim claim, CancellationToken ct) {
    await RequireFolder(db, granted, claim.FolderId, ct);
    var now = await ServerTime(db, ct);
    var owner = Owner(granted.UserId, claim.SessionId, claim.Revision);
    var lease = await db.Set<DocumentProcessingLease>().SingleOrDefaultAsync(x =>
      x.DocumentId == claim.DocumentId && x.Token == claim.Token && x.Owner == owner &&
      x.TargetProcessStepId == claim.StepId && x.ExpiresAt > now, ct);
    // The conditions short-circuit in order, so LatestRevision runs only after Pending has
    // confirmed that the document has an input.
    if (lease is null || !await Pending(db).AnyAsync(x => x.Id == claim.DocumentId && x.DocumentFolderId == claim.FolderId && x.ParentDocumentId == null && x.ProcessStepId == claim.StepId && x.State == DocumentState.Processing, ct) || await LatestRevision(db, claim.DocumentId, ct) != claim.Revision || await db.SelectionListValidationResults.AnyAsync(x => x.DocumentId == claim.DocumentId, ct))
      throw new InvalidOperationException("De claim is verlopen of vervangen. Open het document opnieuw vanuit het overzicht.");
    return lease;
  }
  /// <summary>
  /// A document is pending when it is top-level, its step is active, it has no validation result,
  /// and its newest input (no higher revision exists) uses a snapshot whose step name equals the
  /// document's step name. This matches the SQL filter in ReadCandidates, apart from the lease and
  /// state checks.
  /// </summary>
  internal static IQueryable<Document> Pending(SqlDbContext db) => db.Documents.Where(document => document.ParentDocumentId == null && document.ProcessStep!.IsActive &&
    !db.SelectionListValidationResults.Any(r => r.DocumentId == document.Id) &&
    db.SelectionListValidationInputs.Any(input => input.DocumentId == document.Id && input.ConfigurationSnapshot!.ProcessStepName ==
      document.ProcessStep!.StepName &&
      !db.SelectionListValidationInputs.Any(newer => newer.DocumentId == document.Id && newer.Revision > input.Revision))
  );
  /// <summary>
  /// clock_timestamp keeps advancing inside a transaction, unlike now(), so each call reads the
  /// current UTC wall clock of the database.
  /// </summary>
  internal static Task<DateTime> ServerTime(SqlDbContext db, CancellationToken ct) => db.Database.SqlQueryRaw<DateTime>("SELECT timezone('UTC',clock_timestamp()) AS \"Value\"").SingleAsync(ct);
  private static Task<long> LatestRevision(SqlDbContext db, long docId, CancellationToken ct) => db.SelectionListValidationInputs.Where(x => x.DocumentId == docId).MaxAsync(x => x.Revision, ct);
  /// <summary>
  /// Throws UnauthorizedAccessException unless granted.Allows accepts the folder's label.
  /// </summary>
  private static async Task RequireFolder(SqlDbContext db, SelectionListRepositoryAccess granted, long id,
    CancellationToken ct) {
    var label = await db.DocumentFolders.Where(x => x.Id == id).Select(x => x.InventoryAccessLabel)
      .SingleOrDefaultAsync(ct);
    if (!granted.Allows(label)) throw new UnauthorizedAccessException("Geen toegang tot deze folder.");
  }
  /// <summary>
  /// Adds the history row before changing the document, so the From fields hold the old step and
  /// state. A null nextStep keeps the step. The changes are only staged, and the caller saves them.
  /// </summary>
  internal static void Transition(SqlDbContext db,
    Document doc, DocumentState state, DateTime now, string actor, string note,
    long? nextStep = null) {
    db.DocumentStatusHistories.Add(new DocumentStatusHistory {
      DocumentId = doc.Id, FromProcessStepId = doc.ProcessStepId, ToProcessStepId = nextStep ?? doc.ProcessStepId,
      FromState = doc.State, ToState = state, ChangedAt = now, ChangedBy = actor, Note = note
    });
    if (nextStep is not null) doc.ProcessStepId = nextStep;
    doc.State = state;
    doc.UpdatedAt = now;
  }
  /// <summary>
  /// Claims the next document of a folder: the document of the folder tree from that folder down.
  /// </summary>
  private Task<SelectionListClaimAttempt> ClaimCoreAsync(ClaimsPrincipal principal, Guid inventoryId, long folderId,
    Guid sessionId, CancellationToken ct, SelectionListQueuePosition? position) =>
    ClaimScope(principal, new ValidationScope(inventoryId, folderId), sessionId, ct, position);
  /// <summary>
  /// A lease the session still holds in the scope is continued (same token). Otherwise candidates are
  /// taken one by one until one can be leased; a candidate another session took meanwhile is passed
  /// over. Without a candidate, the attempt has no claim and tells whether others hold documents of
  /// the scope.
  /// </summary>
  private async Task<SelectionListClaimAttempt> ClaimScope(ClaimsPrincipal principal, ValidationScope scope,
    Guid sessionId, CancellationToken ct, SelectionListQueuePosition? position) {
    var granted = await access.RequireAsync(principal, scope.InventoryId, ct);
    // The trailing ":" matches only owner strings that carry a revision after this session's
    // prefix.
    var session = Owner(granted.UserId, sessionId) + ":";
    await using (var db = granted.Open()) {
      var now = await ServerTime(db, ct);
      // Each live lease of this session is checked in turn. Leases excluded by the position, or
      // outside the scope, are skipped. UnauthorizedAccessException is not caught and propagates.
      foreach (var held in await db.Set<DocumentProcessingLease>().Where(x => x.Owner.StartsWith(session) && x.ExpiresAt > now).ToListAsync(ct)) {
        var doc = await db.Documents.SingleAsync(d => d.Id == held.DocumentId, ct);
        if (position?.Excluded?.Contains(doc.Id) == true) continue;
        try { await RequireScopeMember(db, granted, scope, doc, ct); } catch (InvalidOperationException) { continue; }
        // The revision is parsed from the owner suffix, for example "…:42" gives 42. The token and
        // expiry are kept as they are.
        return new SelectionListClaimAttempt(new SelectionListClaim(scope.InventoryId, doc.DocumentFolderId!.Value, doc.Id,
          long.Parse(held.Owner[session.Length..]), held.Token, sessionId, held.TargetProcessStepId, held.ExpiresAt), false);
      }
    }
    // Dequeued ids are consumed, so an id that fails TryClaim is not offered again from this page.
    // The loop ends on a claim or on an empty queue.
    while (true) {
      var id = await TakeCandidate(granted, scope, async () => {
        await using var db = granted.Open();
        return await ReadCandidates(granted, scope, position, await ServerTime(db, ct), 10, ct);
      }, ct);
      if (id is null) {
        await using var db = granted.Open();
        var now = await ServerTime(db, ct);
        // With no candidate, the attempt has no claim and reports whether any unexpired lease in
        // the database belongs to another owner.
        return new SelectionListClaimAttempt(null!, await db.Set<DocumentProcessingLease>().AnyAsync(x => x.ExpiresAt > now && !x.Owner.StartsWith(session), ct));
      }
      var claim = await TryClaim(granted, scope, id.Value, sessionId, ct);
      if (claim is not null) return new SelectionListClaimAttempt(claim, false);
    }
  }
  /// <summary>
  /// Returns null when the document is no longer pending in Ready or Processing, or when its lease
  /// belongs to someone else. The write lock serializes this method with other claims, renewals and
  /// releases.
  /// </summary>
  private static async Task<SelectionListClaim?> TryClaim(SelectionListRepositoryAccess granted, ValidationScope scope, long id,
    Guid sessionId, CancellationToken ct) {
    await using var db = granted.Open();
    await using var tx = await db.Database.BeginTransactionAsync(ct);
    await InventoryWriteLock.AcquireAsync(db, ct);
    var now = await ServerTime(db, ct);
    var doc = await Pending(db).SingleOrDefaultAsync(d => d.Id == id && (d.State == DocumentState.Ready || d.State == DocumentState.Processing), ct);
    if (doc is null) return null;
    var lease = await db.Set<DocumentProcessingLease>().SingleOrDefaultAsync(x => x.DocumentId == id, ct);
    // Only an expired lease of the selection-list viewer may be taken over (as the candidate query
    // reads them).
    if (lease is not null && (!lease.Owner.StartsWith("slv:") || lease.ExpiresAt > now || lease.TargetProcessStepId != doc.ProcessStepId)) return null;
    // A Processing document without a lease is not taken.
    if (lease is null && doc.State != DocumentState.Ready) return null;
    // A document outside the scope throws here, and the exception leaves ClaimScope rather than
    // skipping to the next candidate.
    await RequireScopeMember(db, granted, scope, doc, ct);
    // Storing the revision in the owner means a later input revision invalidates the claim through
    // RequireAsync.
    var revision = await LatestRevision(db, id, ct);
    // A new lease records the source step and state. A reused expired lease keeps its original
    // source values.
    if (lease is null) {
      lease = new DocumentProcessingLease { DocumentId = id, SourceProcessStepId = doc.ProcessStepId!.Value, SourceState = doc.State };
      db.Add(lease);
    }
    // A fresh token makes any claim still held by the previous lease owner fail RequireAsync.
    lease.Token = Guid.NewGuid();
    lease.Owner = Owner(granted.UserId, sessionId, revision);
    lease.TargetProcessStepId = doc.ProcessStepId!.Value;
    lease.ExpiresAt = now + Duration;
    Transition(db, doc, DocumentState.Processing, now, granted.Actor, "Selection-list validation claimed.");
    await db.SaveChangesAsync(ct);
    await tx.CommitAsync(ct);
    return new SelectionListClaim(scope.InventoryId, doc.DocumentFolderId!.Value, id, revision, lease.Token, sessionId, lease.TargetProcessStepId, lease.ExpiresAt);
  }
  /// <summary>
  /// Claims within an explicit scope, timed under "claim.scope.database".
  /// </summary>
  public Task<SelectionListClaimAttempt> ClaimAsync(ClaimsPrincipal principal,
    ValidationScope scope,
    Guid sessionId, CancellationToken ct = default, SelectionListQueuePosition? position = null) =>
    SelectionListTelemetry.MeasureAsync(
      "claim.scope.database", () => ClaimScope(principal, scope, sessionId, ct, position));
}
