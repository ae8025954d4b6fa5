/*
 * Keeps one document claim per circuit at a time, taken through SelectionListLeaseService either
 * from a folder queue or from a ValidationScope, and closes the matching page-cache entry whenever
 * the claim is replaced or ended. A single-slot semaphore serializes claiming, moving, releasing,
 * confirming and each renewal tick, so these never interleave on Active, the skip list or the
 * queue key. After each claim a heartbeat loop renews the lease on the service's interval. If a
 * renewal fails, the loop drops the claim, sets Error and raises LeaseLost. Circuit connection
 * events stop and restart that loop, and disposal makes a release attempt bounded to three
 * seconds. SelectionListTelemetry times operations, counts failures and reports recovered expired
 * claims.
 */
using System.Diagnostics.Metrics;
using System.Security.Claims;
using Microsoft.AspNetCore.Components.Server.Circuits;
using Serilog;

namespace Brateria.Enterprise.Portal.Services.SelectionList;

public sealed class SelectionListSession(SelectionListLeaseService leases, SelectionListPageCache? pageCache = null) : CircuitHandler, IAsyncDisposable {
    private SelectionListLeaseService leaseService = leases;
    /// <summary>
    /// Without an injected cache this falls back to SelectionListPageCache.Shared.
    /// </summary>
    private readonly SelectionListPageCache cache = pageCache ?? SelectionListPageCache.Shared;
    /// <summary>
    /// Taken by every lease-changing method and by each renewal tick, so a renewal cannot overwrite
    /// Active while a move or release is swapping it.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Cancelled and replaced by each StartHeartbeat call. Its token ends the RenewLoop that
    /// belongs to the previous claim.
    /// </summary>
    private CancellationTokenSource? heartbeat;
    /// <summary>
    /// Set by ClaimAsync and StartAsync. Moves, releases and renewals reuse it with a
    /// null-forgiving operator, so they expect a claim call to have run first.
    /// </summary>
    private ClaimsPrincipal? principal;
    private readonly Dictionary<(Guid Inventory, long? Folder, long? Collection, string Search), int> overviewPages = [];
    /// <summary>
    /// Document ids passed over with MoveAsync(skip: true). They are sent to the lease service as
    /// exclusions and cleared whenever the queue changes.
    /// </summary>
    private readonly HashSet<long> skipped = [];
    /// <summary>
    /// The folder queue the skip list belongs to. It is null in scope mode and after a reset.
    /// </summary>
    private (Guid Inventory, long Folder)? queue;
    /// <summary>
    /// Sent with every claim as this session's identity.
    /// </summary>
    public Guid Id { get; } = Guid.NewGuid();
    public Guid InventoryId { get; set; }
    public string Search { get; set; } = "";
    public string? Message { get; set; }
    public long? BrowseFolderId { get; set; }
    public long? CollectionId { get; set; }

    /// <summary>
    /// When set, the session draws its documents from this labelled criteria set
    /// (a convocation or a batch of other CGIs' documents) instead of from the
    /// current folder, and <see cref="StartAsync"/> launches from it directly.
    /// </summary>
    public ValidationScope? Scope { get; private set; }
    public int OverviewPage {
        // Returns 1 for a combination not seen yet. Changing the search text from "" to "abc"
        // reads a separate entry, so each filter combination keeps its own page.
        get => overviewPages.GetValueOrDefault((InventoryId, BrowseFolderId, CollectionId, Search), 1);
        set {
            // Once 256 combinations are stored, the whole map is cleared before the new entry is
            // written, which bounds memory but forgets every other remembered page.
            if (overviewPages.Count >= 256) {
                overviewPages.Clear();
            }
            overviewPages[(InventoryId, BrowseFolderId, CollectionId, Search)] = value;
        }
    }
    public SelectionListClaim? Active { get; private set; }
    /// <summary>
    /// Set only when a renewal fails, and cleared again by any successful claim, move or confirm.
    /// </summary>
    public string? Error { get; private set; }

    /// <summary>
    /// Clears the in-queue skip list and forgets the current queue and criteria set,
    /// so a document another CGI finished stops being skipped.
    /// </summary>
    public void ResetSkipped() {
        skipped.Clear();
        queue = null;
        Scope = null;
    }

    /// <summary>
    /// Raised only from RenewLoop, after Active is cleared and Error is set, while the gate is
    /// still held.
    /// </summary>
    public event Action? LeaseLost;

    public async Task<SelectionListClaimAttempt> ClaimAsync(ClaimsPrincipal user, Guid inventoryId, long folderId, CancellationToken ct = default) {
        await gate.WaitAsync(ct);
        try {
            principal = user;
            Scope = null;
            // A different inventory or folder starts a new queue and drops the old skips.
            // Returning to the same folder keeps them.
            if (queue is not { } current || current.Inventory != inventoryId || current.Folder != folderId) {
                skipped.Clear();
                queue = (inventoryId, folderId);
            }
            // A claim in another folder is released and its page closed before claiming here. A
            // claim in the same folder is left for the lease service to return or replace.
            if (Active is not null && (Active.InventoryId != inventoryId || Active.FolderId != folderId)) {
                await leaseService.ReleaseAsync(user, Active, ct);
                cache.Close(Active);
                Active = null;
            }
            var attempt = await leaseService.ClaimAsync(user, inventoryId, folderId, Id, ct,
                new SelectionListQueuePosition([.. skipped], null, null));
            // Closes the old page only when the service returned a different token or no claim. If
            // it hands back the same claim, the page stays open.
            if (Active is not null && attempt.Claim?.Token != Active.Token) { cache.Close(Active); }
            Active = attempt.Claim;
            Error = null;
            // Runs even when the claim failed. The old loop is cancelled and no new one starts
            // without a claim.
            StartHeartbeat();
            return attempt;
        } finally { gate.Release(); }
    }

    /// <summary>
    /// Launches the criteria set's own document queue, first checkout first,
    /// which is what makes a convocation apportion itself across coworkers
    /// without anybody being handed particular documents.
    /// </summary>
    public async Task<SelectionListClaimAttempt> StartAsync(ClaimsPrincipal user, ValidationScope scope, CancellationToken ct = default) {
        await gate.WaitAsync(ct);
        try {
            // Stops the running loop so it does not keep renewing the claim being given up.
            heartbeat?.Cancel();
            if (Active is not null) {
                // Released with the previous principal, because the existing claim was made under
                // it.
                await leaseService.ReleaseAsync(principal, Active, ct);
                cache.Close(Active);
                Active = null;
            }
            principal = user;
            Scope = scope;
            // Scope mode starts with no exclusions and no folder queue.
            skipped.Clear();
            queue = null;
            var attempt = await leaseService.ClaimAsync(user, scope, Id, ct);
            Active = attempt.Claim;
            Error = null;
            StartHeartbeat();
            return attempt;
        } finally { gate.Release(); }
    }

    /// <summary>
    /// Steps to the set's next document. When neither a convocation nor a batch
    /// is underway this degrades to the plain folder queue, so opening a document
    /// from the overview still walks its folder.
    /// </summary>
    public async Task<SelectionListClaimAttempt> NextAsync(ClaimsPrincipal user, Guid inventory, long folder, CancellationToken ct = default) {
        // The folder path goes through ClaimAsync, which takes the gate itself, so this branch
        // must run before the gate is taken here.
        if (Scope is null) {
            return await ClaimAsync(user, inventory, folder, ct);
        }
        await gate.WaitAsync(ct);
        try {
            if (Scope.InventoryId != inventory) {
                throw new InvalidOperationException("De inventory is gewijzigd.");
            }
            var attempt = await leaseService.ClaimAsync(user, Scope, Id, ct,
                new SelectionListQueuePosition([.. skipped], null, null));
            if (Active is not null && attempt.Claim?.Token != Active.Token) { cache.Close(Active); }
            Active = attempt.Claim;
            Error = null;
            StartHeartbeat();
            return attempt;
        } finally { gate.Release(); }
    }

    /// <summary>
    /// Uses the current claim's folder queue, or the active scope when one is set. It is only
    /// called with the gate held.
    /// </summary>
    Task<SelectionListClaimAttempt> ClaimInQueue(SelectionListClaim current, SelectionListQueuePosition position, CancellationToken ct)
        => Scope is null
            ? leaseService.ClaimAsync(principal!, current.InventoryId, current.FolderId, Id, ct, position)
            : leaseService.ClaimAsync(principal!, Scope, Id, ct, position);

    public async Task<SelectionListClaimAttempt> MoveAsync(bool skip, bool previous = false, CancellationToken ct = default) {
        await gate.WaitAsync(ct);
        try {
        var current = Active ?? throw new InvalidOperationException("Geen actieve documentclaim.");
        // The lease is released before the next claim is requested. If the next claim fails, the
        // session ends up holding nothing.
        await leaseService.ReleaseAsync(principal!, current, ct);
        cache.Close(Active);
        heartbeat?.Cancel();
        Active = null;
        if (skip) { skipped.Add(current.DocumentId); }
        // A skip sends all exclusions and no anchor. A plain step sends the current id as an
        // anchor: moving back from document 42 puts 42 in the first slot, and moving forward puts
        // it in the second.
        var position = skip
            ? new SelectionListQueuePosition([.. skipped], null, null)
            : new SelectionListQueuePosition([],
                previous ? current.DocumentId : null,
                previous ? null : current.DocumentId);
        var attempt = await ClaimInQueue(current, position, ct);
        // If a plain step finds nothing, it retries once with the current id plus one in the first
        // slot and minus one in the second. From 42 that is (43, 41).
        if (!skip && attempt.Claim is null) {
            attempt = await ClaimInQueue(current, new([], current.DocumentId + 1, current.DocumentId - 1), ct);
        }
        Active = attempt.Claim;
        Error = null;
        StartHeartbeat();
            return attempt;
        } finally { gate.Release(); }
    }

    public async Task ReleaseAsync(CancellationToken ct = default) {
        await gate.WaitAsync(ct);
        try {
        heartbeat?.Cancel();
        if (Active is not null) { await leaseService.ReleaseAsync(principal!, Active, ct); }
        } finally { cache.Close(Active); Active = null; gate.Release(); }
    }

    public async Task ConfirmAsync(Func<SelectionListClaim, Task> confirm, CancellationToken ct = default) {
        await gate.WaitAsync(ct);
        try {
        if (Active is null) { throw new InvalidOperationException("Geen actieve documentclaim."); }
        // The callback receives the claim while the gate is held, and no lease release is sent
        // here. If the callback throws, Active and its heartbeat remain in place.
        await confirm(Active);
        cache.Close(Active);
        heartbeat?.Cancel();
        Active = null;
        Error = null;
        } finally { gate.Release(); }
    }

    private void StartHeartbeat() {
        heartbeat?.Cancel();
        heartbeat = new CancellationTokenSource();
        // Fire-and-forget. Failures surface through Error and LeaseLost, not through a returned
        // task.
        if (Active is not null) { _ = RenewLoop(heartbeat.Token); }
    }

    private async Task RenewLoop(CancellationToken ct) {
        try {
            while (true) {
                // Waits before renewing, so the first renewal happens one interval after the
                // claim.
                await Task.Delay(SelectionListLeaseService.RenewalInterval, ct);
                await gate.WaitAsync(ct);
                try {
                    // A move or release may have cleared the claim between ticks, in which case
                    // the loop ends quietly.
                    if (Active is null) { return; }
                    // The renewed claim replaces Active, and the cache is told about it.
                    Active = await leaseService.RenewAsync(principal!, Active, ct);
                    cache.Renew(Active);
                } catch (Exception) when (!ct.IsCancellationRequested) {
                    cache.Close(Active);
                    Active = null;
                    Error = "De documentclaim kon niet worden verlengd. Open het document opnieuw vanuit het overzicht.";
                    LeaseLost?.Invoke();
                    return;
                } finally { gate.Release(); }
            }
        } catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
    }

    public override Task OnConnectionDownAsync(Circuit circuit, CancellationToken cancellationToken) {
        // Only renewal stops. Active is kept so OnConnectionUpAsync can resume renewing it.
        heartbeat?.Cancel();
        return Task.CompletedTask;
    }

    public override Task OnConnectionUpAsync(Circuit circuit, CancellationToken cancellationToken) {
        StartHeartbeat();
        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync() {
        heartbeat?.Cancel();
        // Bounds the final release to three seconds. Any error from it is swallowed, so disposal
        // does not throw.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        try { await ReleaseAsync(timeout.Token); } catch (Exception) { }
    }
}

/// <summary>Contention and latency metrics for the shared document vault.</summary>
public static class SelectionListTelemetry {
    public const string MeterName = "Brateria.SelectionListValidation";
    static readonly Meter Meter = new(MeterName, "1.0");
    static readonly Histogram<double> Duration = Meter.CreateHistogram<double>("selection_list.duration", "ms");
    static readonly Counter<long> Failures = Meter.CreateCounter<long>("selection_list.failures");
    static readonly Counter<long> Expired = Meter.CreateCounter<long>("selection_list.expired_claims");
    static readonly Serilog.ILogger Logger = Log.ForContext("Module", "SelectionListValidation");

    public static IDisposable Time(string operation) => new Timing(operation);

    /// <summary>
    /// Times the action whether it succeeds or fails. Cancellation is rethrown uncounted; any other
    /// exception is counted, logged by type name and rethrown.
    /// </summary>
    public static async Task<T> MeasureAsync<T>(string operation, Func<Task<T>> action) {
        using var _ = Time(operation);
        try { return await action(); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { Failure(operation, ex); throw; }
    }

    public static T Measure<T>(string operation, Func<T> action) {
        using var _ = Time(operation);
        try { return action(); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { Failure(operation, ex); throw; }
    }

    public static void ExpiredClaims(int count) {
        // Zero is ignored so that empty recoveries produce no log line.
        if (count == 0) { return; }
        Expired.Add(count);
        Logger.Information("Recovered {Count} expired selection-list claims", count);
    }

    static void Failure(string operation, Exception ex) {
        Failures.Add(1, new KeyValuePair<string, object?>("operation", operation));
        Logger.Warning("Selection-list {Operation} failed ({ErrorType})", operation, ex.GetType().Name);
    }

    sealed class Timing(string operation) : IDisposable {
        string operation = operation;
        /// <summary>
        /// Captured when Time is called, so the recorded duration runs from Time until Dispose.
        /// </summary>
        readonly long started = System.Diagnostics.Stopwatch.GetTimestamp();
        public void Dispose() {
            var elapsed = System.Diagnostics.Stopwatch.GetElapsedTime(started).TotalMilliseconds;
            Duration.Record(elapsed, new KeyValuePair<string, object?>("operation", operation));
            Logger.Debug("Selection-list {Operation} took {ElapsedMs} ms", operation, elapsed);
        }
    }
}
