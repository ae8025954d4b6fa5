/*
 * Carries per-async-flow matching settings (an adaptive lexical model, a lexical-only flag, an
 * optional result observer and an optional classifier vote cache) so static accessors can read
 * them without passing parameters. Constructing a scope replaces the AsyncLocal state and
 * remembers the outer one, and Dispose restores it, so nested scopes must be disposed innermost
 * first. The vote cache is a concurrent map from locator id plus full document path to a copied
 * vote list, counting hits and misses.
 */
using System.Collections.Concurrent;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators.ContentMatch;

public sealed record CachedClassifierVote(string Type, double Confidence, bool IsConfident);

public sealed class ContentMatchClassifierVoteCache
{
    /// <summary>
    /// Keys compare case-insensitively, so two paths that differ only in letter case share one
    /// entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, IReadOnlyList<CachedClassifierVote>> _entries = new(StringComparer.OrdinalIgnoreCase);
    private long _hits;
    private long _misses;

    public long Hits => Interlocked.Read(ref _hits);
    public long Misses => Interlocked.Read(ref _misses);

    /// <summary>
    /// Every call increments exactly one counter; on a miss the out value is an empty array, never
    /// null.
    /// </summary>
    public bool TryGet(Guid locatorId, string? documentPath, out IReadOnlyList<CachedClassifierVote> votes)
    {
        if (_entries.TryGetValue(CreateKey(locatorId, documentPath), out votes!))
        {
            Interlocked.Increment(ref _hits);
            return true;
        }

        Interlocked.Increment(ref _misses);
        votes = Array.Empty<CachedClassifierVote>();
        return false;
    }

    public void Store(Guid locatorId, string? documentPath, IReadOnlyList<CachedClassifierVote> votes)
        => _entries[CreateKey(locatorId, documentPath)] = votes.ToArray();

    private static string CreateKey(Guid locatorId, string? documentPath)
    {
        // A null or blank path maps to an empty path, so all pathless lookups for one locator
        // share an entry; relative paths resolve against the current directory, e.g. key "<32 hex
        // digits>|/full/path/doc.pdf".
        var normalizedPath = string.IsNullOrWhiteSpace(documentPath) ? string.Empty : Path.GetFullPath(documentPath);
        return $"{locatorId:N}|{normalizedPath}";
    }
}

public sealed class ContentMatchExecutionScope : IDisposable
{
    private readonly State? _previous;
    private bool _disposed;

    private static readonly AsyncLocal<State?> CurrentState = new();

    public ContentMatchExecutionScope(
        Brateria.Enterprise.ContentMatching.AdaptiveLexicalModel model,
        bool lexicalOnly,
        Action<IReadOnlyList<ContentMatchLocatorResult>>? resultObserver = null,
        ContentMatchClassifierVoteCache? classifierVoteCache = null)
    {
        ArgumentNullException.ThrowIfNull(model);
        // Saved so Dispose can put the enclosing scope's state back rather than clearing it.
        _previous = CurrentState.Value;
        CurrentState.Value = new State(model, lexicalOnly, resultObserver, classifierVoteCache);
    }

    public static Brateria.Enterprise.ContentMatching.AdaptiveLexicalModel? AdaptiveModel => CurrentState.Value?.Model;
    /// <summary>
    /// Outside any scope this reads false, and the other accessors read null.
    /// </summary>
    public static bool IsLexicalOnly => CurrentState.Value?.LexicalOnly ?? false;
    public static ContentMatchClassifierVoteCache? ClassifierVoteCache => CurrentState.Value?.ClassifierVoteCache;

    public static void ObserveResults(IReadOnlyList<ContentMatchLocatorResult> results)
        => CurrentState.Value?.ResultObserver?.Invoke(results);

    public void Dispose()
    {
        // A repeated Dispose is a no-op, so it cannot overwrite state set by a later scope.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        CurrentState.Value = _previous;
    }

    private sealed record State(
        Brateria.Enterprise.ContentMatching.AdaptiveLexicalModel Model,
        bool LexicalOnly,
        Action<IReadOnlyList<ContentMatchLocatorResult>>? ResultObserver,
        ContentMatchClassifierVoteCache? ClassifierVoteCache);
}
