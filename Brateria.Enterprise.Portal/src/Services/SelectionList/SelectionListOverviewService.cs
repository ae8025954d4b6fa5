/*
 * Serves paged folder-browse results for an inventory after an access check. Each serialized page
 * is cached process-wide in a size-limited memory cache, keyed by repository connection, sorted
 * labels, request and the current projection revision. Concurrent misses for one key share a
 * single database read through a dictionary of lazy tasks, and at most four such reads run at
 * once. A separate per-user throttle stored in the database grants a refresh only once its allowed
 * time has passed, and otherwise reports the remaining wait.
 */
using System.Collections.Concurrent;
using System.Security.Claims;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;

namespace Brateria.Enterprise.Portal.Services.SelectionList;

public sealed partial class SelectionListOverviewService(SelectionListAccessService access)
{
	private SelectionListAccessService accessService = access;

	private static readonly Microsoft.Extensions.Caching.Memory.MemoryCache Pages = new(new Microsoft.Extensions.Caching.Memory.MemoryCacheOptions { SizeLimit = 16 * 1024 * 1024 });
	private static readonly ConcurrentDictionary<string, Lazy<Task<string>>> Reads = new();
	private static readonly SemaphoreSlim DatabaseReads = new(4, 4);
	public Task<FolderBrowseResult> ReadAsync(ClaimsPrincipal principal, FolderBrowseRequest request, CancellationToken ct = default)
		=> SelectionListTelemetry.MeasureAsync("overview.database", () => ReadCore(principal, request, ct));

	/// <summary>
	/// One page is read per repository, labels, request and projection revision, so a page is read
	/// again once the projection has moved on; callers asking for the same page at once share one
	/// read.
	/// </summary>
	async Task<FolderBrowseResult> ReadCore(ClaimsPrincipal principal, FolderBrowseRequest request, CancellationToken ct)
	{
		var granted = await accessService.RequireAsync(principal, request.InventoryId, ct);
		string epoch;
		await using (var db = granted.Open())
		{
			// FirstOrDefaultAsync yields 0 when the state table has no row, so the key still gets
			// a stable revision part.
			epoch = (await db.Database.SqlQueryRaw<long>("SELECT \"Revision\" AS \"Value\" FROM \"SelectionListProjectionState\"").FirstOrDefaultAsync(ct)).ToString();
		}
		// Labels are sorted ordinally so the same set in any order maps to one key.
		var key = JsonSerializer.Serialize(new { granted.ConnectionString, Labels = granted.Labels.Order(StringComparer.Ordinal), request, epoch });
		if (!Pages.TryGetValue(key, out string? payload))
		{
			// Lazy makes only one ReadPage start per key even if GetOrAdd runs its factory twice;
			// WaitAsync lets this caller give up on cancellation without cancelling the shared
			// read.
			payload = await Reads.GetOrAdd(key, _ => new Lazy<Task<string>>(() => ReadPage(granted, request, key, epoch))).Value.WaitAsync(ct);
		}
		return JsonSerializer.Deserialize<FolderBrowseResult>(payload!)!;
	}

	static async Task<string> ReadPage(SelectionListRepositoryAccess granted, FolderBrowseRequest request, string key, string epoch)
	{
		// The shared read runs on its own 30-second timeout, since no single caller's token should
		// cancel it for the others.
		using var lifetime = new CancellationTokenSource(TimeSpan.FromSeconds(30));
		var ct = lifetime.Token;
		bool acquired = false;
		try
		{
			await DatabaseReads.WaitAsync(ct);
			acquired = true;
			var result = await SelectionListOverviewIndex.ReadAsync(granted, request, epoch, ct);
			var payload = JsonSerializer.Serialize(result);
			// Size counts two bytes per UTF-16 character against the 16 MiB limit, so a
			// 1,000-character payload uses 2,000 units.
			Pages.Set(key, payload, new Microsoft.Extensions.Caching.Memory.MemoryCacheEntryOptions { Size = Math.Max(1, payload.Length * 2L), AbsoluteExpirationRelativeToNow = TimeSpan.FromSeconds(30) });
			return payload;
		}
		finally
		{
			if (acquired) DatabaseReads.Release();
			// Removing the entry on both success and failure lets a failed read be retried by the
			// next miss.
			Reads.TryRemove(key, out _);
		}
	}

	public async Task<TimeSpan> TryRefreshAsync(ClaimsPrincipal principal, Guid inventory, CancellationToken ct = default)
	{
		var granted = await accessService.RequireAsync(principal, inventory, ct);
		await using var db = granted.Open();
		// The update applies only when the stored time has passed, so RETURNING gives a row only
		// when this call claims a refresh, pushing the next allowed time 20 seconds ahead.
		var claimed = await db.Database.SqlQueryRaw<DateTime>("""
INSERT INTO "SelectionListOverviewRefresh"("UserId","InventoryId","AllowedAt")
VALUES ({0},{1},timezone('UTC',clock_timestamp())+interval '20 seconds')
ON CONFLICT ("UserId","InventoryId") DO UPDATE SET "AllowedAt"=EXCLUDED."AllowedAt"
WHERE "SelectionListOverviewRefresh"."AllowedAt"<=timezone('UTC',clock_timestamp())
RETURNING "AllowedAt" AS "Value"
""", granted.UserId, inventory).ToListAsync(ct);
		if (claimed.Count > 0) return TimeSpan.Zero;
		// Otherwise the remaining wait is computed in the database, clamped at zero.
		var waitSeconds = await db.Database.SqlQueryRaw<double>("""
SELECT greatest(0,extract(epoch FROM "AllowedAt"-timezone('UTC',clock_timestamp())))::double precision AS "Value"
FROM "SelectionListOverviewRefresh" WHERE "UserId"={0} AND "InventoryId"={1}
""", granted.UserId, inventory).SingleAsync(ct);
		return TimeSpan.FromSeconds(waitSeconds);
	}
}
