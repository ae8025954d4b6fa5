/*
 * Matches up to three primary process keys against a secondary catalog through the mapping rows
 * and scores each pair by reciprocal ranks. Each primary key gets one proposal: resolved,
 * ambiguous or lacking evidence. The first proposal heads the returned decision, which also
 * carries every candidate and proposal.
 */
namespace Brateria.Enterprise.SelectionListModel;

public sealed record CrossmatchProposal(
    string ProcessKey,
    string? WorkProcessKey,
    string Status,
    string Reason,
    double? Score,
    double? Margin);

public static class CatalogCrossmatch
{
    public static CrossmatchDecision Decide(
        CrossmatchMapping mapping,
        IReadOnlyList<string> primary,
        IReadOnlyList<string> secondary,
        CrossmatchMode mode)
    {
        // Undefined values, such as casts from arbitrary integers, are rejected before any work.
        if (!Enum.IsDefined(mode))
        {
            throw new InvalidDataException("Invalid crossmatch mode.");
        }

        // Only the first three distinct keys, in input order, are ranked, and they are compared
        // ordinally.
        string[] ranks = primary.Distinct(StringComparer.Ordinal).Take(3).ToArray();
        string[] catalog = secondary.Distinct(StringComparer.Ordinal).ToArray();
        // A row counts only when both of its keys appear, and it scores 1/A + 1/B from 1-based
        // ranks: primary rank 1 with secondary rank 2 gives 1 + 0.5 = 1.5. The sort puts each
        // key's best pair first.
        CrossmatchCandidate[] candidates = mapping.Rows
            .Select(row => new { Row = row, A = Array.IndexOf(ranks, row.PrimaryProcessKey), B = Array.IndexOf(catalog, row.SecondaryProcessKey) })
            .Where(x => x.A >= 0 && x.B >= 0)
            .Select(x => new CrossmatchCandidate(x.Row.PrimaryProcessKey, x.Row.PrimaryWorkProcessKey, x.Row.SecondaryProcessKey, x.A + 1, x.B + 1, (1d / (x.A + 1)) + (1d / (x.B + 1))))
            .Distinct()
            .OrderByDescending(x => x.Score)
            .ThenBy(x => x.PrimaryRank)
            .ThenBy(x => x.SecondaryRank)
            .ThenBy(x => x.PrimaryWorkProcessKey, StringComparer.Ordinal)
            .ToArray();
        CrossmatchProposal[] forward = ranks.Select(key =>
        {
            // DistinctBy keeps the first, highest-scored entry per work process key, so a work key
            // cannot tie with itself.
            CrossmatchCandidate[] scoped = candidates.Where(c => c.PrimaryProcessKey == key)
                .DistinctBy(c => c.PrimaryWorkProcessKey).ToArray();
            if (scoped.Length == 0)
            {
                return new CrossmatchProposal(key, null, "InsufficientEvidence", "CROSSMATCH_NO_VALID_PAIR", null, null);
            }
            // Margin is the gap between the top two work keys; two work keys both scoring 1.5 give
            // 0, which is a tie.
            double? margin = scoped.Length > 1 ? scoped[0].Score - scoped[1].Score : null;
            return margin is null || margin.Value > 1e-12
                ? new CrossmatchProposal(key, scoped[0].PrimaryWorkProcessKey, "Resolved", "CROSSMATCH_UNIQUE_PAIR", scoped[0].Score, margin)
                : new CrossmatchProposal(key, null, "Ambiguous", "CROSSMATCH_TIED_PAIRS", scoped[0].Score, margin);
        }).ToArray();
        // Resolved proposals move ahead, then higher scores; the stable sort keeps primary order
        // among equals, and other modes keep primary order.
        if (mode == CrossmatchMode.JointTopThree)
        {
            forward = forward
                .OrderByDescending(p => p.Status == "Resolved")
                .ThenByDescending(p => p.Score ?? double.NegativeInfinity)
                .ToArray();
        }
        // With no primary keys there is no proposal, so the decision falls back to insufficient
        // evidence.
        var first = forward.FirstOrDefault();
        return new CrossmatchDecision(
            forward.Select(p => p.ProcessKey).ToArray(),
            first?.WorkProcessKey,
            first?.Status ?? "InsufficientEvidence",
            first?.Reason ?? "CROSSMATCH_NO_VALID_PAIR",
            candidates,
            first?.Score,
            first?.Margin) { Proposals = forward };
    }
}
