using System.Linq;
using System.Numerics;

namespace Brateria.Enterprise.ClassBuilderBert;

/// <summary>
/// Selects a bounded, diverse subset of historical examples for later update blocks.
/// </summary>
public static class BertReplaySelector
{
    /// <summary>
    /// Caches each fingerprint so the delegate runs once per candidate, not on every distance
    /// comparison.
    /// </summary>
    private sealed record Candidate<T>(T Item, ulong Fingerprint);

    /// <summary>
    /// Deterministically selects up to <paramref name="maximumCount"/> historical items.
    /// </summary>
    /// <remarks>
    /// Anchor fingerprints, when supplied, seed the diversity measure. SimHash distance avoids near-duplicate replay;
    /// ordinal identifier ordering makes ties reproducible without random state.
    /// </remarks>
    public static IReadOnlyList<T> SelectHistorical<T>(
        IEnumerable<T> candidates,
        IReadOnlyCollection<T> anchors,
        int maximumCount,
        BertReplaySelectionStrategy strategy,
        Func<T, string> id,
        Func<T, ulong> fingerprint)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(maximumCount, 1);

        // Ordinal id order makes the result independent of input order and culture, and every
        // later tie falls back to it.
        var ordered = candidates.OrderBy(id, StringComparer.Ordinal).ToList();
        if (ordered.Count <= maximumCount)
        {
            // When nothing has to be dropped, all candidates come back in id order whatever the
            // strategy.
            return ordered;
        }

        if (strategy == BertReplaySelectionStrategy.StableContentId)
        {
            return [.. ordered.Take(maximumCount)];
        }

        if (strategy != BertReplaySelectionStrategy.SimHashDiversity)
        {
            throw new ArgumentOutOfRangeException(nameof(strategy), strategy, null);
        }

        var pool = ordered.Select(item => new Candidate<T>(item, fingerprint(item))).ToList();
        var selected = new List<Candidate<T>>(maximumCount);
        // Anchors only steer the distances. They are never returned and do not count toward
        // maximumCount.
        var selectedFingerprints = anchors.Select(fingerprint).Distinct().ToList();

        if (selectedFingerprints.Count == 0)
        {
            // Without an anchor, first choose the item closest to the SimHash centroid and then
            // continue with max-min farthest point traversal (lowest identifier on ties).
            var centroid = ComputeCentroid(pool.Select(item => item.Fingerprint));
            var seed = pool
                .OrderBy(item => BitOperations.PopCount(item.Fingerprint ^ centroid))
                .ThenBy(item => id(item.Item), StringComparer.Ordinal)
                .First();
            selected.Add(seed);
            selectedFingerprints.Add(seed.Fingerprint);
            _ = pool.Remove(seed);
        }

        while (selected.Count < maximumCount && pool.Count > 0)
        {
            // Max-min step: take the candidate whose nearest chosen or anchor fingerprint is
            // farthest in Hamming distance. Exact duplicates of a chosen fingerprint score 0 and
            // come last. Each pass scans pool times selected.
            var next = pool
                .OrderByDescending(item => selectedFingerprints.Min(selectedFingerprint =>
                    BitOperations.PopCount(item.Fingerprint ^ selectedFingerprint)))
                .ThenBy(item => id(item.Item), StringComparer.Ordinal)
                .First();

            selected.Add(next);
            selectedFingerprints.Add(next.Fingerprint);
            _ = pool.Remove(next);
        }

        return [.. selected.Select(item => item.Item)];
    }

    /// <summary>
    /// Bitwise majority vote, where a tie sets the bit: if bit 7 is set in 2 of 4 fingerprints, 2*2
    /// &gt;= 4, so bit 7 is 1. Only called with a non-empty pool.
    /// </summary>
    private static ulong ComputeCentroid(IEnumerable<ulong> fingerprints)
    {
        var counts = new int[64];
        var total = 0;
        foreach (var fingerprint in fingerprints)
        {
            total++;
            for (var bit = 0; bit < 64; bit++)
            {
                if ((fingerprint >> bit & 1UL) != 0) counts[bit]++;
            }
        }

        ulong centroid = 0;
        for (var bit = 0; bit < 64; bit++)
        {
            if (counts[bit] * 2 >= total) centroid |= 1UL << bit;
        }

        return centroid;
    }
}
