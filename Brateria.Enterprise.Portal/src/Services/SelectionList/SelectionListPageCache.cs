/*
 * Keeps rendered page images of selection-list documents in a disk folder per claim token, under a
 * folder unique to each cache object. Register records a claim, GetAsync renders each page at most
 * once at a time and shares the result among concurrent callers, and Open streams a page file
 * back. Close, CloseDeleted, Clear and Sweep cancel renders and delete folders, all under one lock
 * that guards the entry map. Each claim folder carries a lease marker with its expiry, so Sweep
 * can also remove expired folders left on disk by other cache objects.
 */
namespace Brateria.Enterprise.Portal.Services.SelectionList;

using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;

public sealed partial class SelectionListPageCache : IDisposable {
	/// <summary>
	/// Process-wide instance, used when no caller builds its own cache with a different root.
	/// </summary>
	public static SelectionListPageCache Shared { get; } = new();
	/// <summary>
	/// Static, so at most two renders run at once across every cache object in the process; further
	/// renders queue on it.
	/// </summary>
	static readonly SemaphoreSlim RenderSlots = new(2);
	const string MarkerKind = "Brateria.SelectionListViewer.v1";
	readonly ILogger<SelectionListPageCache> logger;
	readonly string root;
	readonly object gate = new();
	readonly Dictionary<Guid, Entry> entries = [];
	/// <summary>
	/// Random per cache object, so two caches sharing one root never write into the same folder.
	/// </summary>
	readonly string instance = "slv-v1-" + Guid.NewGuid().ToString("N");
	bool disposed;

	public SelectionListPageCache(
		string? rootPath = null, ILogger<SelectionListPageCache>? logger = null
	) {
		// With no rootPath, the default options path is made absolute first and passes the check
		// below; a relative rootPath that is passed in is rejected.
		this.root = Path.GetFullPath(rootPath ?? new SelectionListViewerCacheOptions().RootPath);
		if (!Path.IsPathFullyQualified(rootPath ?? this.root))
			throw new ArgumentException("The viewer cache requires an absolute directory.");
		this.logger = logger ?? NullLogger<SelectionListPageCache>.Instance;
	}

	public void Register(SelectionListClaim claim) {
		lock (this.gate) {
			ObjectDisposedException.ThrowIf(this.disposed, this);
			// A token seen again is accepted only if its claim is unchanged apart from ExpiresAt.
			// A closed token stays in the map as closed, so RequireOpen refuses to register it
			// again.
			if (this.entries.TryGetValue(claim.Token, out var existing)) {
				RequireOpen(existing);
				if (existing.Claim with { ExpiresAt = claim.ExpiresAt } != claim)
					throw new InvalidOperationException("The document claim changed.");
				return;
			}
			if (claim.ExpiresAt <= DateTime.UtcNow)
				throw new InvalidOperationException("The document claim expired.");
			// The folder name joins the inventory id, document id, revision and token, so each
			// claim gets its own folder. It is only created on disk when the first page is
			// rendered.
			var directory = Path.Combine(this.root, this.instance, $"{claim.InventoryId:N}-{claim.DocumentId}-{claim.Revision}-{claim.Token:N}");
			var entry = new Entry(claim, directory);
			this.entries.Add(claim.Token, entry);
		}
	}

	public SelectionListClaim Find(Guid token) {
		lock (this.gate) {
			if (!this.entries.TryGetValue(token, out var entry))
				throw new InvalidOperationException("Open het document opnieuw vanuit het overzicht.");
			RequireOpen(entry);
			return entry.Claim;
		}
	}

	public void Renew(SelectionListClaim claim) {
		lock (this.gate) {
			// Unknown or closed tokens are ignored, so a renewal never brings a closed claim back.
			if (!this.entries.TryGetValue(claim.Token, out var entry) || entry.Closed)
				return;
			entry.Claim = claim;
			// With no folder yet there is no marker to update; GetAsync writes one from the
			// current claim when it creates the folder.
			if (!Directory.Exists(entry.Directory))
				return;
			try { WriteMarker(entry); }
			catch (Exception error) when (error is IOException or UnauthorizedAccessException) {
				this.logger.LogWarning(error, "Could not renew viewer cache marker; expired files may be rendered again.");
			}
		}
	}

	static void RequireOpen(Entry entry) {
		if (entry.Closed || entry.Claim.ExpiresAt <= DateTime.UtcNow)
			throw new InvalidOperationException("De documentclaim is niet meer geldig.");
	}

	static void WriteMarker(Entry entry) {
		var marker = Path.Combine(entry.Directory, "lease.json");
		var temp = marker + ".tmp";
		// Written to a temporary file and then moved over the old marker, so a sweep never reads a
		// half-written marker.
		File.WriteAllText(temp, JsonSerializer.Serialize(new LeaseMarker(MarkerKind, entry.Claim.ExpiresAt)));
		File.Move(temp, marker, true);
	}

	/// <summary>
	/// Returns the path of the page image, not its contents. page counts from 1, and render must
	/// write the whole image to the path it is given.
	/// </summary>
	public async Task<string> GetAsync(SelectionListClaim claim, int page, Action<string, CancellationToken> render, CancellationToken ct) {
		ArgumentOutOfRangeException.ThrowIfNegativeOrZero(page);
		ct.ThrowIfCancellationRequested();
		Entry entry;
		Flight flight;
		lock (this.gate) {
			if (!this.entries.TryGetValue(claim.Token, out entry!))
				throw new InvalidOperationException("The viewer claim has not been opened.");
			RequireOpen(entry);
			var image = Path.Combine(entry.Directory, $"page-{page}.image");
			// A finished image is returned straight away without a render slot or a flight.
			if (File.Exists(image)) return image;
			if (!entry.Flights.TryGetValue(page, out flight!)) {
				// The owner file marks the instance folder for SweepInstance, and the claim marker
				// is written before any render, so other sweeps can judge the folder by its
				// expiry.
				Directory.CreateDirectory(Path.Combine(this.root, this.instance));
				File.WriteAllText(Path.Combine(this.root, this.instance, "owner.json"), JsonSerializer.Serialize(MarkerKind));
				Directory.CreateDirectory(entry.Directory);
				WriteMarker(entry);
				// Linked to the entry's token, so Close, Clear or Sweep cancel every running
				// render of that claim.
				flight = new Flight(entry.Stop.Token);
				entry.Flights.Add(page, flight);
				var owned = flight;
				// Started with CancellationToken.None so the delegate always runs and its finally
				// block always releases the slot and removes the temporary file.
				flight.Task = Task.Run(async () => {
					var token = owned.Stop.Token;
					// Every attempt gets a unique temporary name, so a cancelled render and its
					// replacement never write the same file.
					var temp = Path.Combine(entry.Directory, $"page-{page}-{Guid.NewGuid():N}.tmp");
					var acquired = false;
					try {
						await RenderSlots.WaitAsync(token);
						acquired = true;
						token.ThrowIfCancellationRequested();
						render(temp, token);
						// The move happens under the lock after checking the token and the claim
						// again, so a page never appears in a folder that Close has just emptied.
						lock (this.gate) {
							token.ThrowIfCancellationRequested();
							RequireOpen(entry);
							File.Move(temp, image, true);
						}
						return image;
					} finally {
						if (acquired) RenderSlots.Release();
						this.TryDeleteFile(temp);
						// Close may have deleted the folder while the render was running, so the
						// folder is removed again if the render left files in it.
						lock (this.gate) if (entry.Closed) Cleanup(entry.Directory);
					}
				}, CancellationToken.None);
			}
			// Counts the callers awaiting this flight. A caller whose ct is cancelled stops
			// waiting, but the render goes on while others still wait.
			flight.Waiters++;
		}
		try {
			return await flight.Task.WaitAsync(ct);
		} finally {
			lock (this.gate) {
				// Example: two callers wait on page 3 and one cancels, leaving Waiters at 1 and
				// the render still running. When the last caller leaves, the flight is removed, so
				// a failed render is retried on the next call and a finished one is read from
				// disk.
				if (--flight.Waiters == 0) {
					if (entry.Flights.GetValueOrDefault(page) == flight)
						entry.Flights.Remove(page);
					if (!flight.Task.IsCompleted) flight.Stop.Cancel();
					// Reading Exception marks a failure as observed, and the token source is
					// disposed only after the task has finished with it.
					flight.Task.ContinueWith(completed => {
						_ = flight.Task.Exception;
						flight.Stop.Dispose();
					}, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
				}
			}
		}
	}

	public FileStream Open(SelectionListClaim claim, string path) {
		lock (this.gate) {
			if (!this.entries.TryGetValue(claim.Token, out var entry))
				throw new InvalidOperationException("The viewer claim has ended.");
			RequireOpen(entry);
			// The full path's parent folder must be this claim's own folder, so a relative path or
			// a file of another claim is refused.
			if (Path.GetDirectoryName(Path.GetFullPath(path)) != entry.Directory)
				throw new InvalidOperationException("Invalid viewer cache path.");
			// FileShare.Delete lets a sweep or Close delete the file while it is still being
			// streamed.
			return new(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 65536, FileOptions.SequentialScan | FileOptions.Asynchronous);
		}
	}

	public void Close(SelectionListClaim claim) {
		if (claim is null) return;
		lock (this.gate) {
			if (!this.entries.TryGetValue(claim.Token, out var entry))
				this.entries.Add(claim.Token, entry = new Entry(claim, string.Empty));
			entry.Closed = true;
			entry.Stop.Cancel();
			if (entry.Directory.Length > 0) Cleanup(entry.Directory);
		}
	}

	public void CloseDeleted(Guid inventoryId, IReadOnlyCollection<long> documentIds) {
		var ids = documentIds.ToHashSet();
		lock (this.gate) foreach (var entry in this.entries.Values.Where(x => x.Claim.InventoryId == inventoryId && ids.Contains(x.Claim.DocumentId)).ToArray()) this.Close(entry.Claim);
	}

	/// <summary>
	/// Entries stay in the map as closed, so their tokens stay refused until Sweep removes them
	/// after expiry.
	/// </summary>
	public void Clear() {
		lock (this.gate)
			foreach (var entry in this.entries.Values) {
				entry.Stop.Cancel();
				Cleanup(entry.Directory);
				entry.Closed = true;
			}
	}

	public void Sweep(DateTime? utcNow = null) {
		var now = utcNow ?? DateTime.UtcNow;
		lock (this.gate) {
			foreach (var pair in this.entries.ToArray()) {
				var entry = pair.Value;
				// Closed and expired entries are both closed and emptied. The map entry is dropped
				// only once it has expired, has no flight and has no folder left, so a closed
				// token stays refused until then.
				if (!entry.Closed && entry.Claim.ExpiresAt > now) continue;
				entry.Closed = true;
				entry.Stop.Cancel();
				if (entry.Directory.Length > 0) Cleanup(entry.Directory);
				if (entry.Claim.ExpiresAt <= now && entry.Flights.Count == 0 && !Directory.Exists(entry.Directory)) {
					this.entries.Remove(pair.Key);
					entry.Dispose();
				}
			}
			// The disk scan covers every cache folder under the root, including this cache's own,
			// and a failure in one instance folder does not stop the others.
			try {
				if (!Directory.Exists(this.root)) return;
				foreach (var folder in Directory.EnumerateDirectories(this.root, "slv-v1-*"))
					try { SweepInstance(folder, now); }
					catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) {
						this.logger.LogWarning(error, "Could not inspect a viewer instance; cleanup of other instances continues.");
					}
			} catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) {
				this.logger.LogWarning(error, "Viewer cache sweep failed; cleanup will retry next minute.");
			}
		}
	}
	void SweepInstance(string folder, DateTime now) {
		// Only folders named with the prefix followed by a 32-digit GUID are looked at, and links
		// are never followed.
		if (IsLink(folder) || !Guid.TryParseExact(Path.GetFileName(folder)[7..], "N", out _)) return;
		var owner = Path.Combine(folder, "owner.json");
		// Folders without this cache's owner file are not touched.
		if (!File.Exists(owner) || JsonSerializer.Deserialize<string>(File.ReadAllText(owner)) != MarkerKind) return;
		foreach (var directory in Directory.EnumerateDirectories(folder)) {
			try {
				// Folders of open, unexpired entries in this cache are kept even if their marker
				// is stale.
				if (IsLink(directory) || this.entries.Values.Any(e => e.Directory == directory && !e.Closed && e.Claim.ExpiresAt > now)) continue;
				var marker = Path.Combine(directory, "lease.json");
				if (!File.Exists(marker)) {
					// A folder without a marker is removed only after six minutes without writes,
					// since GetAsync creates the folder just before writing the marker.
					if (Directory.GetLastWriteTimeUtc(directory).AddMinutes(6) <= now)
						Cleanup(directory);
					continue;
				}
				var parsed = JsonSerializer.Deserialize<LeaseMarker>(File.ReadAllText(marker));
				if (parsed?.Kind == MarkerKind && parsed.ExpiresAt <= now) Cleanup(directory);
			} catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) {
				this.logger.LogWarning(error, "Could not inspect a viewer claim; cleanup of other claims continues.");
			}
		}
		// Another cache's folder is removed once only its owner file is left; this cache's own
		// folder is kept.
		if (folder != Path.Combine(this.root, this.instance) && !Directory.EnumerateDirectories(folder).Any() && Directory.EnumerateFiles(folder).Count() == 1) {
			File.Delete(owner);
			Directory.Delete(folder);
		}
	}
	static bool IsLink(string path) => (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;

	void TryDeleteFile(string path) {
		try { File.Delete(path); }
		catch (Exception error) when (error is IOException or UnauthorizedAccessException) {
			this.logger.LogWarning(error, "Could not delete temporary viewer image; cleanup will retry.");
		}
	}

	// Removes a claim's folder with its images and lease marker; a link is never followed, and a folder that cannot be
	// removed now is left for the next sweep.
	void Cleanup(string directory) {
		try {
			if (Directory.Exists(directory) && !IsLink(directory)) Directory.Delete(directory, true);
		} catch (Exception error) when (error is IOException or UnauthorizedAccessException) {
			this.logger.LogWarning(error, "Could not remove a viewer claim folder; cleanup will retry.");
		}
	}

	public void Dispose() {
		lock (this.gate) {
			if (this.disposed) return;
			this.disposed = true;
			this.Clear();
			foreach (var entry in this.entries.Values)
				entry.Dispose();
			this.entries.Clear();
		}
	}

	/// <summary>
	/// One claim's state: the folder, a token that cancels all its renders, and the in-flight
	/// render for each page number.
	/// </summary>
	sealed class Entry(SelectionListClaim claim, string directory) : IDisposable {
		public SelectionListClaim Claim = claim;
		public string Directory = directory;
		public bool Closed;
		public CancellationTokenSource Stop = new();
		public Dictionary<int, Flight> Flights = [];
		public void Dispose() { this.Stop.Cancel(); this.Stop.Dispose(); }
	}
	/// <summary>
	/// Task is set right after construction, under the lock, before any other caller can see the
	/// flight.
	/// </summary>
	sealed class Flight(CancellationToken parent) {
		public CancellationTokenSource Stop = CancellationTokenSource.CreateLinkedTokenSource(parent);
		public Task<string> Task = null!;
		public int Waiters;
	}
	sealed record LeaseMarker(string Kind, DateTime ExpiresAt);
}

/// <summary>
/// Sweeps once at startup and then every minute until the host stops.
/// </summary>
public sealed class SelectionListPageCacheSweeper(SelectionListPageCache cache) : BackgroundService {
	protected override async Task ExecuteAsync(CancellationToken stoppingToken) {
		cache.Sweep();
		using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1));
		while (await timer.WaitForNextTickAsync(stoppingToken)) cache.Sweep();
	}
}
