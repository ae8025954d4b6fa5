using System.Diagnostics;
using System.Linq;

namespace Brateria.Enterprise.ContentMatching;

/// <summary>
/// Centralizes adaptive lexical snapshot discovery and writer coordination.
/// </summary>
/// <remarks>
/// Separate host instances may temporarily run with different builds.  The writer
/// lease prevents concurrent snapshot mutation, while the bounded uncompressed and
/// compressed primary candidates preserve the older uncompressed schema during an
/// upgrade.  Existing backups remain fallbacks for operators recovering
/// explicitly verified state.
/// </remarks>
public static class AdaptiveLexicalModelStorage
{
    public const string UncompressedSnapshotName = "adaptive-lexical-model.json";
    public const string CompressedSnapshotName = "adaptive-lexical-model.json.gz";
    /// <summary>
    /// The leading dot keeps the lock file out of default listings on Unix-like systems. Every
    /// build must use this same name, or two hosts would lock different files.
    /// </summary>
    public const string WriterLockName = ".adaptive-lexical-writer.lock";

    /// <summary>
    /// Returns whether a load can attempt any primary or explicit backup snapshot.
    /// </summary>
    public static bool HasSnapshot(string folder)
        => GetLoadCandidates(folder).Count > 0;

    /// <summary>
    /// Returns metadata for the newest primary snapshot, or <see cref="AdaptiveLexicalSnapshotStamp.None"/>.
    /// </summary>
    /// <remarks>
    /// The method reports filesystem freshness and never decompresses, parses, or
    /// validates the payload.  Only the fixed snapshot names are checked, which keeps
    /// the cost bounded to the configured model folder.  When both primary formats
    /// are present, the newest write is reported; an equal timestamp favors the
    /// uncompressed format without declaring the content equivalent or valid.
    /// </remarks>
    public static AdaptiveLexicalSnapshotStamp GetLatestPrimaryStamp(string folder)
    {
        // Ordinal order puts "adaptive-lexical-model.json" before "adaptive-lexical-model.json.gz"
        // because it is a prefix, which is how an equal timestamp falls to the uncompressed file.
        var snapshot = EnumeratePrimarySnapshots(folder)
            .Select(static path => new FileInfo(path))
            .OrderByDescending(static file => file.LastWriteTimeUtc)
            .ThenBy(static file => file.Name, StringComparer.Ordinal)
            .FirstOrDefault();

        return snapshot is null
            ? AdaptiveLexicalSnapshotStamp.None
            : new AdaptiveLexicalSnapshotStamp(snapshot.FullName, snapshot.Length, snapshot.LastWriteTimeUtc.Ticks);
    }

    /// <summary>
    /// Acquires a non-shared adaptive lexical writer lease for a model folder.
    /// </summary>
    /// <param name="folder">Parent folder that contains adaptive primary and backup snapshots.</param>
    /// <param name="timeout">Maximum wait for a concurrent holder; null waits up to 30 seconds.</param>
    /// <param name="cancellationToken">Cancels a bounded acquisition retry.</param>
    /// <returns>
    /// A disposable lease holding an exclusive operating-system file lock.  Dispose
    /// releases the lock; the stable metadata file name is intentionally not deleted so
    /// late waiting writers cannot receive a second independent inode/file lock.
    /// </returns>
    /// <remarks>
    /// This method never deletes or modifies a live snapshot.  If another host owns
    /// the lease, callers should skip their cycle and retry later instead of rewriting
    /// from potentially stale state.  Protection works across OS processes on the same
    /// local file system; it does not claim cross-machine distributed locking.
    /// TimeoutException indicates lock contention or an unavailable parent directory.
    /// UnauthorizedAccessException and IOException are preserved as the inner exception.
    /// </remarks>
    /// <exception cref="ArgumentException"><paramref name="folder"/> is blank.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="timeout"/> is not positive.</exception>
    /// <exception cref="TimeoutException">The bounded wait expired while the lease was held.</exception>
    /// <exception cref="OperationCanceledException">The caller cancelled the wait.</exception>
    public static IDisposable AcquireWriterLease(
        string folder,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(folder))
        {
            throw new ArgumentException("An adaptive lexical model folder is required.", nameof(folder));
        }

        var fullFolder = Path.GetFullPath(folder);
        // OpenOrCreate cannot create the lock file in a missing folder; this call does nothing
        // when the folder exists.
        Directory.CreateDirectory(fullFolder);
        var lockPath = Path.Combine(fullFolder, WriterLockName);
        var wait = timeout ?? TimeSpan.FromSeconds(30);
        if (wait <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(timeout), "The writer-lock timeout must be positive.");
        }

        var timer = Stopwatch.StartNew();
        Exception? lastFailure = null;
        // With the 30-second default and 50 ms pauses this makes roughly 600 attempts at most,
        // fewer when each open takes time.
        while (timer.Elapsed < wait)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // bufferSize 1 turns off FileStream buffering; the handle matters only for its lock,
            // and disposing the returned stream releases it.
            try
            {
                // FileShare.None is the cross-host writer lease.
                return new FileStream(
                    lockPath,
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.None,
                    bufferSize: 1,
                    options: FileOptions.None);
            }
            catch (IOException failure)
            {
                // A sharing violation from the current holder arrives as IOException and is
                // retried; only the most recent failure is kept for the timeout.
                lastFailure = failure;
            }
            catch (UnauthorizedAccessException failure)
            {
                lastFailure = failure;
            }

            // Waiting on the token's handle wakes early on cancellation instead of sleeping the
            // full 50 ms; an uncancellable token gives a plain pause.
            cancellationToken.WaitHandle.WaitOne(TimeSpan.FromMilliseconds(50));
        }

        throw new TimeoutException(
            $"Timed out after {wait.TotalSeconds:0.##} seconds waiting for exclusive access to " +
            $"adaptive lexical model folder '{fullFolder}'.",
            lastFailure);
    }

    /// <summary>
    /// Returns primary snapshots first, followed by fallback backups.
    /// </summary>
    internal static IReadOnlyList<string> GetLoadCandidates(string folder)
    {
        // A blank folder means no candidates, so HasSnapshot returns false where
        // AcquireWriterLease would throw.
        if (string.IsNullOrWhiteSpace(folder))
        {
            return [];
        }

        var fullFolder = Path.GetFullPath(folder);
        var primaryCandidates = EnumeratePrimarySnapshots(fullFolder)
                .Select(static path => new FileInfo(path))
                // Equal filesystem timestamps are possible; name order keeps
                // the selected candidate stable across operating systems and runs.
                .OrderByDescending(static file => file.LastWriteTimeUtc)
                .ThenBy(static file => file.Name, StringComparer.Ordinal)
                .Select(static file => file.FullName);
        // Backups use the same newest-first rule but always follow every primary, whatever their
        // timestamps.
        var explicitFallbacks = new[]
            {
                Path.Combine(fullFolder, "adaptive-lexical-model.json.bak"),
                Path.Combine(fullFolder, "adaptive-lexical-model.json.gz.bak")
            }
            .Where(File.Exists)
            .Select(static path => new FileInfo(path))
            .OrderByDescending(static file => file.LastWriteTimeUtc)
            .ThenBy(static file => file.Name, StringComparer.Ordinal)
            .Select(static file => file.FullName);
        // ToArray runs the File.Exists checks once; the list reflects the folder at this moment
        // and can go stale before a load opens a file.
        return primaryCandidates.Concat(explicitFallbacks).ToArray();
    }

    /// <summary>
    /// Identifies the same compressed/uncompressed pairing family as the storage service.
    /// </summary>
    internal static bool IsCompressed(string path) => path.EndsWith(".json.gz", StringComparison.OrdinalIgnoreCase)
        || path.EndsWith(".json.gz.bak", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Enumerates only the fixed primary snapshot names for a model folder.
    /// </summary>
    private static IEnumerable<string> EnumeratePrimarySnapshots(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder))
        {
            yield break;
        }

        var fullFolder = Path.GetFullPath(folder);
        var uncompressed = Path.Combine(fullFolder, UncompressedSnapshotName);
        // Missing files are skipped, so this yields zero, one or two paths; callers sort them, so
        // this order does not pick a winner.
        if (File.Exists(uncompressed))
        {
            yield return uncompressed;
        }

        var compressed = Path.Combine(fullFolder, CompressedSnapshotName);
        if (File.Exists(compressed))
        {
            yield return compressed;
        }
    }
}
