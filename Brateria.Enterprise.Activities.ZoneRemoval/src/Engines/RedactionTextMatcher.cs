/*
 * Matches a removal zone's requested words against the text fragments of a page and reports where
 * that text sits, how well it matched, or why no reliable match exists. Match searches a band
 * around the zone, MatchAnywhere searches the whole page with stricter limits, and MatchFixedZone
 * only collects whatever text lies in a slightly grown zone, without scoring. Match and
 * MatchAnywhere rank runs of adjacent fragments built by BuildCandidates, scoring each with 80%
 * text similarity and 20% spatial fit. TryFindResidualCandidate looks again around an earlier
 * match for text still resembling the requested or matched text. The class holds no instance
 * state; only the two static regexes are shared.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Brateria.Enterprise.Activities.ZoneRemoval.Engines;

internal sealed class RedactionTextMatcher
{
    /// <summary>
    /// Lowest best score Match accepts; on the 0–1 scale from ScoreCandidate.
    /// </summary>
    private const double MinimumAcceptedScore = 0.68d;
    /// <summary>
    /// The best score must beat the runner-up by at least this much, so near ties count as
    /// unreliable.
    /// </summary>
    private const double MinimumScoreMargin = 0.04d;
    /// <summary>
    /// Page-wide counterpart of MinimumAcceptedScore, stricter because MatchAnywhere has no nearby
    /// region to narrow the choice.
    /// </summary>
    private const double MinimumPageWideAcceptedScore = 0.82d;
    /// <summary>
    /// Page-wide counterpart of MinimumScoreMargin.
    /// </summary>
    private const double MinimumPageWideScoreMargin = 0.08d;
    /// <summary>
    /// Levenshtein similarity at or above which IsResidualMatch accepts a candidate.
    /// </summary>
    private const double ResidualSimilarityThreshold = 0.86d;
    /// <summary>
    /// Shorter-to-longer length ratio a substring pair must reach in IsResidualMatch.
    /// </summary>
    private const double PartialResidualContainmentThreshold = 0.6d;

    /// <summary>
    /// Scores every candidate run in the search region and accepts the best only if it clears both
    /// the score floor and the margin over the second best; otherwise returns NoReliableMatch.
    /// </summary>
    internal Common.RedactionTextMatch Match(
        Common.RemovalZone zone,
        IReadOnlyList<Common.RedactionTextLine> pageLines,
        bool imageOnlyHint)
    {
        ArgumentNullException.ThrowIfNull(zone);
        ArgumentNullException.ThrowIfNull(pageLines);

        Common.NormalizedRect zoneBounds = CreateZoneBounds(zone);
        // Words are joined with single spaces, so a zone with no words yields an empty request.
        string requestedText = string.Join(" ", zone.Line.Words.Select(word => word.Text));
        // Used only for the emptiness test below; scoring normalizes the raw text itself.
        string normalizedRequested = NormalizeText(requestedText, punctuationLight: false);
        Common.NormalizedRect searchRegion = ExpandSearchRegion(zoneBounds);
        // These fragments only decide the image-only case; candidates are rebuilt per line by
        // BuildCandidates.
        List<Common.RedactionTextFragment> relevantFragments = pageLines
            .SelectMany(line => line.Fragments)
            .Where(fragment => fragment.NormalizedBounds.Intersects(searchRegion))
            .ToList();

        // An empty request, or a caller hint combined with no text near the zone, is reported as
        // ImageOnly with score 1 and the zone itself as matched bounds. Without the hint, an empty
        // neighbourhood falls through, yields no candidates and ends as NoReliableMatch.
        if (string.IsNullOrWhiteSpace(normalizedRequested)
            || (!relevantFragments.Any() && imageOnlyHint))
        {
            return new Common.RedactionTextMatch
            {
                PageIndex = zone.Line.PageIndex,
                RemovalZone = zone,
                RequestedText = requestedText,
                Status = Common.RedactionMatchStatus.ImageOnly,
                ZoneBounds = zoneBounds,
                SearchRegion = searchRegion,
                MatchedBounds = zoneBounds,
                RedactionPageBounds = null,
                Score = 1.0d
            };
        }

        IReadOnlyList<Common.RedactionTextCandidate> candidates = BuildCandidates(
            pageLines,
            searchRegion,
            zone.Line.Words.Count > 0 ? zone.Line.Words.Count : CountWords(requestedText));

        // Ties in score go to the candidate whose vertical center is closest to the zone's.
        List<(Common.RedactionTextCandidate Candidate, double Score)> scored = candidates
            .Select(candidate => (Candidate: candidate, Score: ScoreCandidate(zoneBounds, requestedText, candidate)))
            .OrderByDescending(item => item.Score)
            .ThenBy(item => Math.Abs(item.Candidate.NormalizedBounds.CenterY - zoneBounds.CenterY))
            .ToList();

        if (scored.Count == 0)
        {
            return CreateNoReliableMatch(zone, requestedText, zoneBounds, searchRegion);
        }

        (Common.RedactionTextCandidate bestCandidate, double bestScore) = scored[0];
        (Common.RedactionTextCandidate? _, double secondScore) = scored.Count > 1
            ? scored[1]
            : default;

        // With a single candidate, secondScore is 0, so the margin is the best score itself.
        // Example: best 0.80 and second 0.78 give a margin of 0.02, below 0.04, so the match is
        // rejected.
        if (bestScore < MinimumAcceptedScore || bestScore - secondScore < MinimumScoreMargin)
        {
            return CreateNoReliableMatch(zone, requestedText, zoneBounds, searchRegion);
        }

        // Only this path sets RedactionPageBounds from a candidate, carrying the page-space
        // rectangle merged by BuildCandidates.
        return new Common.RedactionTextMatch
        {
            PageIndex = zone.Line.PageIndex,
            RemovalZone = zone,
            RequestedText = requestedText,
            MatchedText = bestCandidate.Text,
            Status = Common.RedactionMatchStatus.Matched,
            ZoneBounds = zoneBounds,
            SearchRegion = searchRegion,
            MatchedBounds = bestCandidate.NormalizedBounds,
            RedactionPageBounds = bestCandidate.PageBounds,
            Score = bestScore
        };
    }

    /// <summary>
    /// Returns the first candidate near an earlier match whose text passes IsResidualMatch against
    /// the requested or matched text, with that target in matchedAgainst; both outs stay null and
    /// empty when it returns false.
    /// </summary>
    internal bool TryFindResidualCandidate(
        Common.RedactionTextMatch match,
        IReadOnlyList<Common.RedactionTextLine> pageLines,
        out Common.RedactionTextCandidate? residualCandidate,
        out string matchedAgainst)
    {
        ArgumentNullException.ThrowIfNull(match);
        ArgumentNullException.ThrowIfNull(pageLines);

        residualCandidate = null;
        matchedAgainst = string.Empty;

        // Blank targets are dropped and case-insensitive duplicates collapse to one, so an
        // identical requested and matched text is tested once.
        List<string> targetTexts = new[] { match.RequestedText, match.MatchedText }
            .Where(text => !string.IsNullOrWhiteSpace(text))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (targetTexts.Count == 0)
        {
            return false;
        }

        // The region covers both the original search area and the matched bounds (or the zone when
        // none), then grows by the zone's size with a floor of 0.02 on each axis.
        Common.NormalizedRect reverificationRegion = Common.NormalizedRect.Union(
                match.SearchRegion,
                match.MatchedBounds ?? match.ZoneBounds)
            .Expand(
                Math.Max(match.ZoneBounds.Width, 0.02d),
                Math.Max(match.ZoneBounds.Height, 0.02d));

        // Runs are sized for the longest target, and at least one word, so a multi-word target can
        // still be assembled.
        int targetWordCount = Math.Max(
            1,
            targetTexts.Max(CountWords));

        IReadOnlyList<Common.RedactionTextCandidate> candidates = BuildCandidates(
            pageLines,
            reverificationRegion,
            targetWordCount);

        // Candidates are the outer loop, so the earliest candidate in BuildCandidates order wins
        // even if it only matches the second target.
        foreach (Common.RedactionTextCandidate candidate in candidates)
        {
            foreach (string targetText in targetTexts)
            {
                if (IsResidualMatch(targetText, candidate.Text))
                {
                    residualCandidate = candidate;
                    matchedAgainst = targetText;
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Same ranking as Match over the whole unit page, accepting only a best score of at least 0.82
    /// that leads the second by at least 0.08.
    /// </summary>
    internal Common.RedactionTextMatch MatchAnywhere(
        Common.RemovalZone zone,
        IReadOnlyList<Common.RedactionTextLine> pageLines)
    {
        ArgumentNullException.ThrowIfNull(zone);
        ArgumentNullException.ThrowIfNull(pageLines);

        string requestedText = string.Join(" ", zone.Line.Words.Select(word => word.Text));
        Common.NormalizedRect zoneBounds = CreateZoneBounds(zone);
        // Unlike Match, an empty request here gives NoReliableMatch, not ImageOnly, and the zone
        // doubles as search region.
        if (string.IsNullOrWhiteSpace(requestedText))
        {
            return CreateNoReliableMatch(zone, requestedText, zoneBounds, zoneBounds);
        }

        IReadOnlyList<Common.RedactionTextCandidate> candidates = BuildCandidates(
            pageLines,
            Common.NormalizedRect.FromLtrb(0d, 0d, 1d, 1d),
            zone.Line.Words.Count > 0 ? zone.Line.Words.Count : CountWords(requestedText));

        List<(Common.RedactionTextCandidate Candidate, double Score)> scored = candidates
            .Select(candidate => (Candidate: candidate, Score: ScoreCandidate(zoneBounds, requestedText, candidate)))
            .OrderByDescending(item => item.Score)
            .ThenBy(item => Math.Abs(item.Candidate.NormalizedBounds.CenterY - zoneBounds.CenterY))
            .ToList();

        if (scored.Count == 0)
        {
            return CreateNoReliableMatch(zone, requestedText, zoneBounds, zoneBounds);
        }

        (Common.RedactionTextCandidate bestCandidate, double bestScore) = scored[0];
        (Common.RedactionTextCandidate? _, double secondScore) = scored.Count > 1
            ? scored[1]
            : default;

        // Example: best 0.90 and second 0.85 differ by 0.05, under 0.08, so even a high score is
        // rejected as ambiguous.
        if (bestScore < MinimumPageWideAcceptedScore || bestScore - secondScore < MinimumPageWideScoreMargin)
        {
            return CreateNoReliableMatch(zone, requestedText, zoneBounds, zoneBounds);
        }

        return new Common.RedactionTextMatch
        {
            PageIndex = zone.Line.PageIndex,
            RemovalZone = zone,
            RequestedText = requestedText,
            MatchedText = bestCandidate.Text,
            Status = Common.RedactionMatchStatus.Matched,
            ZoneBounds = zoneBounds,
            SearchRegion = Common.NormalizedRect.FromLtrb(0d, 0d, 1d, 1d),
            MatchedBounds = bestCandidate.NormalizedBounds,
            RedactionPageBounds = bestCandidate.PageBounds,
            Score = bestScore
        };
    }

    /// <summary>
    /// Reports whatever text lies in a slightly grown zone as FixedZone, without comparing it to
    /// the requested words.
    /// </summary>
    internal Common.RedactionTextMatch MatchFixedZone(
        Common.RemovalZone zone,
        IReadOnlyList<Common.RedactionTextLine> pageLines)
    {
        ArgumentNullException.ThrowIfNull(zone);
        ArgumentNullException.ThrowIfNull(pageLines);

        string requestedText = string.Join(" ", zone.Line.Words.Select(word => word.Text));
        Common.NormalizedRect zoneBounds = CreateZoneBounds(zone);
        // Growth is 15% of width and 35% of height, each at least 0.015. Example: a 0.2 by 0.02
        // zone grows by 0.03 and 0.015, since 0.007 falls under the floor.
        Common.NormalizedRect searchRegion = zoneBounds.Expand(
            Math.Max(zoneBounds.Width * 0.15d, 0.015d),
            Math.Max(zoneBounds.Height * 0.35d, 0.015d));

        List<Common.RedactionTextFragment> fragments = pageLines
            .SelectMany(line => line.Fragments)
            .Where(fragment => IsFragmentRelevantToFixedZone(fragment, searchRegion))
            .OrderBy(fragment => fragment.NormalizedBounds.Top)
            .ThenBy(fragment => fragment.NormalizedBounds.Left)
            .ToList();

        // With nothing found, the result still has FixedZone status but score 0.5, empty matched
        // text and no matched bounds.
        if (fragments.Count == 0)
        {
            return new Common.RedactionTextMatch
            {
                PageIndex = zone.Line.PageIndex,
                RemovalZone = zone,
                RequestedText = requestedText,
                Status = Common.RedactionMatchStatus.FixedZone,
                ZoneBounds = zoneBounds,
                SearchRegion = searchRegion,
                MatchedText = string.Empty,
                Score = 0.5d
            };
        }

        string actualText = BuildFixedZoneText(fragments);
        // Aggregate has no seed, which the nonzero count above allows; the result spans every
        // collected fragment.
        Common.NormalizedRect matchedBounds = fragments
            .Select(fragment => fragment.NormalizedBounds)
            .Aggregate((current, next) => Common.NormalizedRect.Union(current, next));

        // Found text always scores 0.9 here, whatever it says.
        return new Common.RedactionTextMatch
        {
            PageIndex = zone.Line.PageIndex,
            RemovalZone = zone,
            RequestedText = requestedText,
            MatchedText = actualText,
            Status = Common.RedactionMatchStatus.FixedZone,
            ZoneBounds = zoneBounds,
            SearchRegion = searchRegion,
            MatchedBounds = matchedBounds,
            Score = 0.9d
        };
    }

    /// <summary>
    /// For each line, fragments touching the region are sorted left to right, and every contiguous
    /// run of one up to maxFragmentSpan fragments becomes a candidate with joined text and merged
    /// bounds, so a line of n fragments gives at most n times the span.
    /// </summary>
    internal IReadOnlyList<Common.RedactionTextCandidate> BuildCandidates(
        IReadOnlyList<Common.RedactionTextLine> pageLines,
        Common.NormalizedRect searchRegion,
        int targetWordCount)
    {
        List<Common.RedactionTextCandidate> candidates = [];
        // Runs may be two fragments longer than the target word count, capped at 12 and at least
        // 1. Example: 3 target words allow runs of up to 5 fragments.
        int maxFragmentSpan = Math.Max(1, Math.Min(targetWordCount + 2, 12));

        foreach (Common.RedactionTextLine line in pageLines)
        {
            List<Common.RedactionTextFragment> relevantFragments = line.Fragments
                .Where(fragment => fragment.NormalizedBounds.Intersects(searchRegion))
                .OrderBy(fragment => fragment.NormalizedBounds.Left)
                .ToList();

            if (relevantFragments.Count == 0)
            {
                continue;
            }

            for (int startIndex = 0; startIndex < relevantFragments.Count; startIndex++)
            {
                Common.NormalizedRect? mergedBounds = null;
                Common.PageRect? mergedPageBounds = null;
                StringBuilder sb = new();

                for (int endIndex = startIndex; endIndex < relevantFragments.Count && endIndex < startIndex + maxFragmentSpan; endIndex++)
                {
                    Common.RedactionTextFragment fragment = relevantFragments[endIndex];
                    if (sb.Length > 0)
                    {
                        sb.Append(' ');
                    }

                    sb.Append(fragment.Text);
                    mergedBounds = Common.NormalizedRect.Union(mergedBounds, fragment.NormalizedBounds);
                    mergedPageBounds = Common.PageRect.Union(mergedPageBounds, fragment.PageBounds);

                    // A run outside the region is skipped with continue, not break, so longer runs
                    // from the same start are still tried.
                    if (mergedBounds is null || !searchRegion.Intersects(mergedBounds))
                    {
                        continue;
                    }

                    candidates.Add(new Common.RedactionTextCandidate
                    {
                        Text = sb.ToString(),
                        NormalizedBounds = mergedBounds,
                        PageBounds = mergedPageBounds,
                        Score = ScoreTextSimilarity(sb.ToString(), sb.ToString())
                    });
                }
            }
        }

        return candidates;
    }

    /// <summary>
    /// Maps curly quotes and en and em dashes to ASCII, lowercases invariantly, optionally turns
    /// every character other than letters, decimal digits and whitespace into a space, then
    /// collapses whitespace runs and trims. Example: "Smith, J." becomes "smith, j." plainly, or
    /// "smith j" when punctuationLight.
    /// </summary>
    internal static string NormalizeText(string? value, bool punctuationLight)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        string normalized = value
            .Replace('‘', '\'')
            .Replace('’', '\'')
            .Replace('“', '"')
            .Replace('”', '"')
            .Replace('–', '-')
            .Replace('—', '-')
            .ToLowerInvariant();

        if (punctuationLight)
        {
            normalized = _nonLetterOrDigitRegex.Replace(normalized, " ");
        }

        return _whitespaceRegex.Replace(normalized, " ").Trim();
    }

    /// <summary>
    /// Score 0 with no matched text or bounds.
    /// </summary>
    private static Common.RedactionTextMatch CreateNoReliableMatch(
        Common.RemovalZone zone,
        string requestedText,
        Common.NormalizedRect zoneBounds,
        Common.NormalizedRect searchRegion)
    {
        return new Common.RedactionTextMatch
        {
            PageIndex = zone.Line.PageIndex,
            RemovalZone = zone,
            RequestedText = requestedText,
            Status = Common.RedactionMatchStatus.NoReliableMatch,
            ZoneBounds = zoneBounds,
            SearchRegion = searchRegion,
            Score = 0d
        };
    }

    private static Common.NormalizedRect CreateZoneBounds(Common.RemovalZone zone)
    {
        return Common.NormalizedRect.FromLtrb(zone.Line.Left, zone.Line.Top, zone.Line.Right, zone.Line.Bottom);
    }

    /// <summary>
    /// Horizontal growth is the largest of half the width, twice the height and 0.05; vertical
    /// growth is 2.5 times the height, at least 0.05. Example: a 0.3 by 0.02 zone grows by 0.15
    /// across and 0.05 down.
    /// </summary>
    private static Common.NormalizedRect ExpandSearchRegion(Common.NormalizedRect zoneBounds)
    {
        double expandX = Math.Max(Math.Max(zoneBounds.Width * 0.5d, zoneBounds.Height * 2d), 0.05d);
        double expandY = Math.Max(zoneBounds.Height * 2.5d, 0.05d);
        return zoneBounds.Expand(expandX, expandY);
    }

    /// <summary>
    /// Example: text 0.9 and spatial 0.5 give 0.72 plus 0.10, so 0.82.
    /// </summary>
    private static double ScoreCandidate(Common.NormalizedRect zoneBounds, string requestedText, Common.RedactionTextCandidate candidate)
    {
        double textScore = ScoreTextSimilarity(requestedText, candidate.Text);
        double spatialScore = ScoreSpatialFit(zoneBounds, candidate.NormalizedBounds);

        return (textScore * 0.8d) + (spatialScore * 0.2d);
    }

    /// <summary>
    /// Tiers: 0 if either side normalizes empty, 1 for equal normalized text, 0.98 when only
    /// punctuation differs, otherwise the larger of edit-distance similarity and containment score.
    /// </summary>
    private static double ScoreTextSimilarity(string expected, string actual)
    {
        string normalizedExpected = NormalizeText(expected, false);
        string normalizedActual = NormalizeText(actual, false);

        if (string.IsNullOrWhiteSpace(normalizedExpected) || string.IsNullOrWhiteSpace(normalizedActual))
        {
            return 0d;
        }

        if (string.Equals(normalizedExpected, normalizedActual, StringComparison.Ordinal))
        {
            return 1d;
        }

        string punctuationLightExpected = NormalizeText(expected, true);
        string punctuationLightActual = NormalizeText(actual, true);
        if (string.Equals(punctuationLightExpected, punctuationLightActual, StringComparison.Ordinal))
        {
            return 0.98d;
        }

        double similarity = CalculateSimilarity(punctuationLightExpected, punctuationLightActual);
        double containmentScore = CalculateContainmentScore(punctuationLightExpected, punctuationLightActual);
        return Math.Max(similarity, containmentScore);
    }

    /// <summary>
    /// Takes the better of overlap, measured against the smaller area, and center closeness.
    /// Example: a 0.1 by 0.02 zone gives limits of 0.15 and 0.03; centers off by 0.03 and 0.015
    /// give a penalty of (0.2 + 0.5) / 2 = 0.35, so distance scores 0.65.
    /// </summary>
    private static double ScoreSpatialFit(Common.NormalizedRect zoneBounds, Common.NormalizedRect candidateBounds)
    {
        // Areas are floored at 0.000001, so degenerate rectangles cannot divide by zero.
        double smallestArea = Math.Min(Math.Max(zoneBounds.Area(), 0.000001d), Math.Max(candidateBounds.Area(), 0.000001d));
        double intersectionScore = smallestArea > 0d ? zoneBounds.IntersectionArea(candidateBounds) / smallestArea : 0d;
        double centerDx = Math.Abs(zoneBounds.CenterX - candidateBounds.CenterX);
        double centerDy = Math.Abs(zoneBounds.CenterY - candidateBounds.CenterY);
        double maxDx = Math.Max(zoneBounds.Width * 1.5d, 0.03d);
        double maxDy = Math.Max(zoneBounds.Height * 1.5d, 0.03d);
        double distancePenaltyScore = Math.Min(1d, ((centerDx / maxDx) + (centerDy / maxDy)) / 2d);
        double distanceScore = 1d - distancePenaltyScore;

        return Math.Max(intersectionScore, distanceScore);
    }

    /// <summary>
    /// One minus the edit distance over the longer length. Example: "smith" and "smyth" differ by
    /// one edit out of five, giving 0.8.
    /// </summary>
    private static double CalculateSimilarity(string expected, string actual)
    {
        if (string.IsNullOrEmpty(expected) || string.IsNullOrEmpty(actual))
        {
            return 0d;
        }

        int distance = LevenshteinDistance(expected, actual);
        return 1d - ((double)distance / Math.Max(expected.Length, actual.Length));
    }

    /// <summary>
    /// Either string containing the other scores from 0.85 up toward 0.98 by length ratio. Example:
    /// "john smith" inside "mr john smith" gives 0.85 + 0.13 × 10 / 13 = 0.95.
    /// </summary>
    private static double CalculateContainmentScore(string expected, string actual)
    {
        if (string.IsNullOrEmpty(expected) || string.IsNullOrEmpty(actual))
        {
            return 0d;
        }

        if (expected.Contains(actual, StringComparison.Ordinal)
            || actual.Contains(expected, StringComparison.Ordinal))
        {
            int shorterLength = Math.Min(expected.Length, actual.Length);
            int longerLength = Math.Max(expected.Length, actual.Length);
            return 0.85d + (0.13d * shorterLength / Math.Max(1, longerLength));
        }

        return 0d;
    }

    /// <summary>
    /// Looser than scoring: accepts equal text, equal text without punctuation, similarity of at
    /// least 0.86, substring containment of at least 0.6 by length, or a candidate whose words all
    /// occur in the target.
    /// </summary>
    private static bool IsResidualMatch(string targetText, string candidateText)
    {
        string normalizedTarget = NormalizeText(targetText, false);
        string normalizedCandidate = NormalizeText(candidateText, false);
        if (string.IsNullOrWhiteSpace(normalizedTarget)
            || string.IsNullOrWhiteSpace(normalizedCandidate))
        {
            return false;
        }

        if (string.Equals(normalizedTarget, normalizedCandidate, StringComparison.Ordinal))
        {
            return true;
        }

        string punctuationLightTarget = NormalizeText(targetText, true);
        string punctuationLightCandidate = NormalizeText(candidateText, true);
        if (string.Equals(punctuationLightTarget, punctuationLightCandidate, StringComparison.Ordinal))
        {
            return true;
        }

        if (CalculateSimilarity(punctuationLightTarget, punctuationLightCandidate) >= ResidualSimilarityThreshold)
        {
            return true;
        }

        // Example: "john smith" contains "smith", but 5 / 10 is under 0.6, so the check moves on
        // to whole words.
        if (punctuationLightTarget.Contains(punctuationLightCandidate, StringComparison.Ordinal)
            || punctuationLightCandidate.Contains(punctuationLightTarget, StringComparison.Ordinal))
        {
            int shorterLength = Math.Min(punctuationLightTarget.Length, punctuationLightCandidate.Length);
            int longerLength = Math.Max(punctuationLightTarget.Length, punctuationLightCandidate.Length);
            double containmentScore = shorterLength / (double)Math.Max(1, longerLength);
            if (containmentScore >= PartialResidualContainmentThreshold)
            {
                return true;
            }
        }

        // Whole-word fallback: every candidate word must appear in the target, with at least two
        // words or four letters in all. "smith" in "john smith" passes on length 5; a lone "jo"
        // does not.
        string[] targetTokens = punctuationLightTarget.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        string[] candidateTokens = punctuationLightCandidate.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (candidateTokens.Length > 0
            && candidateTokens.All(token => targetTokens.Contains(token, StringComparer.Ordinal)))
        {
            int coveredLength = candidateTokens.Sum(token => token.Length);
            if (candidateTokens.Length >= 2 || coveredLength >= 4)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Splits on spaces only, so tabs or line breaks inside a word are not counted as gaps.
    /// </summary>
    private static int CountWords(string text)
    {
        return text.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Length;
    }

    /// <summary>
    /// A fragment counts if it overlaps the region or its center lies inside it, edges included.
    /// </summary>
    private static bool IsFragmentRelevantToFixedZone(Common.RedactionTextFragment fragment, Common.NormalizedRect searchRegion)
    {
        if (fragment.NormalizedBounds.Intersects(searchRegion))
        {
            return true;
        }

        double centerX = fragment.NormalizedBounds.CenterX;
        double centerY = fragment.NormalizedBounds.CenterY;

        return centerX >= searchRegion.Left
            && centerX <= searchRegion.Right
            && centerY >= searchRegion.Top
            && centerY <= searchRegion.Bottom;
    }

    /// <summary>
    /// Groups fragments into lines by comparing each top with the first fragment of the newest
    /// line, within the taller of the two heights and at least 0.015. Example: tops 0.100 and 0.108
    /// with height 0.01 differ by 0.008, so they share a line. Each line reads left to right and
    /// lines join with spaces.
    /// </summary>
    private static string BuildFixedZoneText(IReadOnlyList<Common.RedactionTextFragment> fragments)
    {
        List<Common.RedactionTextFragment> ordered = fragments
            .OrderBy(fragment => fragment.NormalizedBounds.Top)
            .ThenBy(fragment => fragment.NormalizedBounds.Left)
            .ToList();

        if (ordered.Count == 0)
        {
            return string.Empty;
        }

        List<List<Common.RedactionTextFragment>> lines = [];
        foreach (Common.RedactionTextFragment fragment in ordered)
        {
            var currentLine = lines.LastOrDefault();
            if (currentLine is null)
            {
                lines.Add([fragment]);
                continue;
            }

            // Only the newest line is compared, so a fragment never rejoins an earlier line once a
            // new one starts.
            double referenceTop = currentLine[0].NormalizedBounds.Top;
            double verticalTolerance = Math.Max(currentLine[0].NormalizedBounds.Height, fragment.NormalizedBounds.Height);
            if (Math.Abs(fragment.NormalizedBounds.Top - referenceTop) <= Math.Max(verticalTolerance, 0.015d))
            {
                currentLine.Add(fragment);
            }
            else
            {
                lines.Add([fragment]);
            }
        }

        return string.Join(
            " ",
            lines
                .Select(line => string.Join(" ", line
                    .OrderBy(fragment => fragment.NormalizedBounds.Left)
                    .Select(fragment => fragment.Text)))
                .Where(text => !string.IsNullOrWhiteSpace(text)));
    }

    /// <summary>
    /// Classic edit distance with a full (m+1) by (n+1) table, counting single-character inserts,
    /// deletes and substitutions; memory grows with the product of the two lengths.
    /// </summary>
    private static int LevenshteinDistance(string source, string target)
    {
        int[,] matrix = new int[source.Length + 1, target.Length + 1];

        for (int i = 0; i <= source.Length; i++)
        {
            matrix[i, 0] = i;
        }

        for (int j = 0; j <= target.Length; j++)
        {
            matrix[0, j] = j;
        }

        for (int i = 1; i <= source.Length; i++)
        {
            for (int j = 1; j <= target.Length; j++)
            {
                int cost = source[i - 1] == target[j - 1] ? 0 : 1;
                matrix[i, j] = Math.Min(
                    Math.Min(matrix[i - 1, j] + 1, matrix[i, j - 1] + 1),
                    matrix[i - 1, j - 1] + cost);
            }
        }

        return matrix[source.Length, target.Length];
    }

    /// <summary>
    /// Matches runs of whitespace, collapsed to single spaces by NormalizeText.
    /// </summary>
    private static readonly Regex _whitespaceRegex = new(@"\s+", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches any character that is not a letter, decimal digit or whitespace, used by the
    /// punctuation-light normalization.
    /// </summary>
    private static readonly Regex _nonLetterOrDigitRegex = new(@"[^\p{L}\p{Nd}\s]", RegexOptions.Compiled | RegexOptions.CultureInvariant);
}
