/*
 * Turns a document into normalised text channels and scores each catalog process by which of its
 * positive and negative enrichment signals match in them. Match builds the channels, skips
 * processes ruled out by the active actors or an optional hard filter, and scores the rest through
 * Score and Best. It drops processes without positive evidence or with a raw score of zero or
 * less, ranks the remainder and records a diagnostic stage for each process it visits. The
 * constructor counts how many processes carry each positive signal so Score can add the
 * unique-signal bonus. Compiled regular expressions live in one dictionary used under a lock, and
 * that dictionary can be the one the loader's Validate filled.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Brateria.Enterprise.SelectionListModel.CatalogMatching;

/// <summary>
/// The text of one document by channel: "filename", "path", "metadata", "page1" to "page3" and
/// "remaining". Pages keeps the physical pages by number.
/// </summary>
public sealed class SelectionListDocument
{
    public string FileName { get; init; } = "";
    public string OriginalPath { get; init; } = "";
    public string Metadata { get; init; } = "";
    public Dictionary<string, string> Channels { get; init; } = new();
    public Dictionary<int, string> Pages { get; init; } = new();
}

/// <summary>
/// One signal hit; negative hits lower the score.
/// </summary>
public sealed record SelectionListEvidence
{
    public string SignalId { get; init; } = "";
    public string Channel { get; init; } = "";
    public string? Group { get; init; }
    public bool Negative { get; init; }
    public double Contribution { get; init; }
}

/// <summary>
/// A ranked process with its rule evidence. Score is normalised to 0..1; RawScore and
/// RuleRawScore are the summed signal contributions.
/// </summary>
public sealed class SelectionListCandidate
{
    public SelectionListProcess Process { get; set; } = new();
    public double Score { get; set; }
    public double RawScore { get; set; }
    public double? PreselectionScore { get; set; }
    public double? CalibrationScore { get; set; }
    public double RuleScore { get; set; }
    public double RuleRawScore { get; set; }
    public int DistinctPositiveSignals { get; set; }
    public int UniquePositiveSignals { get; set; }
    public int RuleDistinctPositiveSignals { get; set; }
    public int RuleUniquePositiveSignals { get; set; }
    public int ContentPositiveSignals { get; set; }
    public HashSet<string> MatchedGroups { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<SelectionListEvidence> Evidence { get; set; } = [];
}

/// <summary>
/// How far one process came: "Ranked" (with Rank), "BelowShortlist", "NoPositiveEvidence",
/// "NonPositiveScore", "NotApplicable" or "Filtered".
/// </summary>
public sealed class SelectionListProcessDiagnostic
{
    public string ProcessKey { get; init; } = "";
    public string Stage { get; init; } = "";
    public int? Rank { get; init; }
    public double? Score { get; init; }
    public double? RuleRawScore { get; init; }
    public int? RuleDistinctPositiveSignals { get; init; }
    public int? RuleUniquePositiveSignals { get; init; }
    public int? ContentPositiveSignals { get; init; }
    public bool? RequiredSignalGroupsPresent { get; init; }
    public List<SelectionListEvidence> Evidence { get; init; } = [];
}

public sealed class SelectionListMatchResult
{
    public List<SelectionListCandidate> Candidates { get; init; } = [];
    /// <summary>Best minus second normalised score; the best score alone for one candidate.</summary>
    public double ScoreMargin { get; init; }
    public List<SelectionListProcessDiagnostic> ProcessDiagnostics { get; init; } = [];
}

/// <summary>
/// Matches a document against the enriched signals of a catalog and ranks its processes.
/// </summary>
public sealed class SelectionListMatcher
{
    /// <summary>
    /// Hits whose best channel is one of these count toward ContentPositiveSignals.
    /// </summary>
    private static readonly string[] ContentChannels = ["page1", "page2", "page3", "remaining"];
    private readonly SelectionListCatalog catalog;
    private readonly SelectionListScoring scoring;
    private readonly Dictionary<string, Regex> regexes;
    /// <summary>
    /// Maps each SignalKey to the number of processes whose positive enrichment signals carry it; a
    /// process that lists the same signal twice counts once, and subprocess signals are not
    /// counted.
    /// </summary>
    private readonly Dictionary<string, int> signalOwners;

    public SelectionListMatcher(SelectionListCatalog catalog, SelectionListScoring? scoring = null, Dictionary<string, Regex>? contextRegexes = null)
    {
        // The catalog must be assigned first, because SignalKey normalises with
        // catalog.Normalization while the owner counts are built.
        this.catalog = catalog;
        // An explicit scoring argument wins over the catalog's own scoring, and built-in defaults
        // apply when neither is set.
        this.scoring = scoring ?? catalog.Scoring ?? new SelectionListScoring();
        regexes = contextRegexes ?? new Dictionary<string, Regex>(StringComparer.Ordinal);
        // A signal is unique when no other process carries a positive signal of the same kind and
        // normalised value.
        signalOwners = catalog.Processes
            .SelectMany(p => p.Enrichment.PositiveSignals.Select(s => (Key: SignalKey(s), p.ProcessKey)).Distinct())
            .GroupBy(x => x.Key, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);
    }

    /// <summary>
    /// NFKC, optional lowercasing, diacritics removal and punctuation to spaces, then single spaces.
    /// Example: "Bezwaar-Schrift  café" gives "bezwaar schrift cafe".
    /// </summary>
    public static string NormalizeForMatch(string? text, SelectionListNormalization? normalization)
    {
        normalization ??= new SelectionListNormalization();
        // NFKC folds compatibility forms, such as full-width letters, to their plain equivalents
        // before any other step.
        var value = (text ?? "").Normalize(NormalizationForm.FormKC);
        if (normalization.Lowercase) value = value.ToLowerInvariant();
        if (normalization.RemoveDiacritics)
        {
            // Decomposing splits "é" into "e" plus a combining accent; dropping the nonspacing
            // mark and recomposing leaves "e".
            var decomposed = value.Normalize(NormalizationForm.FormD);
            var builder = new StringBuilder(decomposed.Length);
            foreach (var c in decomposed)
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) builder.Append(c);
            value = builder.ToString().Normalize(NormalizationForm.FormC);
        }
        var result = new StringBuilder(value.Length);
        // Starting as if a space was just written drops leading separators, and runs of separators
        // collapse to one space.
        var space = true;
        foreach (var c in value)
        {
            // With RemovePunctuation off, only whitespace separates words and punctuation stays
            // inside them.
            var keep = !normalization.RemovePunctuation ? !char.IsWhiteSpace(c) : char.IsLetterOrDigit(c);
            if (keep) { result.Append(c); space = false; }
            else if (!space) { result.Append(' '); space = true; }
        }
        // TrimEnd removes the one trailing space that a final separator leaves.
        return result.ToString().TrimEnd();
    }

    public SelectionListMatchResult Match(SelectionListDocument document, int maximumCandidates, IReadOnlyCollection<string>? allowedProcessKeys, bool hardFilter)
    {
        // Entries in document.Channels replace these three when they use the same name; Pages is
        // not read here.
        var channels = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["filename"] = Normalize(document.FileName),
            ["path"] = Normalize(document.OriginalPath),
            ["metadata"] = Normalize(document.Metadata),
        };
        foreach (var channel in document.Channels) channels[channel.Key] = Normalize(channel.Value);
        // With no active actors, Applicable lets every process through.
        var active = catalog.ActiveActorIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var allowed = allowedProcessKeys?.ToHashSet(StringComparer.Ordinal);
        var scored = new List<SelectionListCandidate>();
        var diagnostics = new List<SelectionListProcessDiagnostic>();
        foreach (var process in catalog.Processes)
        {
            if (!Applicable(process, active))
            {
                diagnostics.Add(new SelectionListProcessDiagnostic { ProcessKey = process.ProcessKey, Stage = "NotApplicable" });
                continue;
            }
            // The allowed keys only take effect when hardFilter is set; otherwise every applicable
            // process is scored.
            if (hardFilter && allowed is not null && !allowed.Contains(process.ProcessKey))
            {
                diagnostics.Add(new SelectionListProcessDiagnostic { ProcessKey = process.ProcessKey, Stage = "Filtered" });
                continue;
            }
            var candidate = Score(process, channels);
            // Negative signals can push the raw score to zero or below even when positive signals
            // matched.
            if (candidate.RuleDistinctPositiveSignals == 0 || candidate.RuleRawScore <= 0)
            {
                diagnostics.Add(Diagnostic(candidate, candidate.RuleDistinctPositiveSignals == 0 ? "NoPositiveEvidence" : "NonPositiveScore", null));
                continue;
            }
            scored.Add(candidate);
        }
        // Best raw score first; more distinct signals, then the ordinal key, break ties.
        var ranked = scored.OrderByDescending(c => c.RuleRawScore).ThenByDescending(c => c.RuleDistinctPositiveSignals)
            .ThenBy(c => c.Process.ProcessKey, StringComparer.Ordinal).ToList();
        // A negative maximum gives an empty shortlist; processes ranked past it are reported as
        // "BelowShortlist".
        var shortlist = ranked.Take(Math.Max(0, maximumCandidates)).ToList();
        for (var i = 0; i < ranked.Count; i++)
            diagnostics.Add(Diagnostic(ranked[i], i < shortlist.Count ? "Ranked" : "BelowShortlist", i < shortlist.Count ? i + 1 : null));
        // Example: shortlist scores 0.60 and 0.45 give a margin of 0.15; a single candidate at
        // 0.41 gives 0.41.
        var margin = shortlist.Count == 0 ? 0 : shortlist.Count == 1 ? shortlist[0].Score : shortlist[0].Score - shortlist[1].Score;
        // Diagnostics list ranked processes by rank first, then all other stages by key, because a
        // null rank sorts as int.MaxValue.
        return new SelectionListMatchResult
        {
            Candidates = shortlist,
            ScoreMargin = margin,
            ProcessDiagnostics = diagnostics.OrderBy(d => d.Rank ?? int.MaxValue).ThenBy(d => d.ProcessKey, StringComparer.Ordinal).ToList(),
        };
    }

    private string Normalize(string? text) => NormalizeForMatch(text, catalog.Normalization);

    private static bool Applicable(SelectionListProcess process, HashSet<string> active)
    {
        // An excluded actor beats an included one; a process with no actor scope applies to every
        // active actor.
        if (active.Count == 0) return true;
        if (process.Applicability.ExcludedActorIds.Any(active.Contains)) return false;
        var scoped = process.ActorIds.Concat(process.Applicability.IncludedActorIds).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return scoped.Count == 0 || scoped.Overlaps(active);
    }

    private SelectionListCandidate Score(SelectionListProcess process, Dictionary<string, string> channels)
    {
        var evidence = new List<SelectionListEvidence>();
        var groups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int distinct = 0, unique = 0, content = 0;
        double raw = 0;
        foreach (var signal in process.Enrichment.PositiveSignals)
        {
            // Each signal contributes once, through its heaviest channel, however many channels it
            // matches in.
            if (Best(signal, channels) is not { } best) continue;
            var isUnique = signalOwners.GetValueOrDefault(SignalKey(signal)) == 1;
            // Example: weight 2 found in page1 gives 2 × 1.5 = 3, plus the 0.5 bonus when unique,
            // so 3.5.
            var contribution = best.Contribution + (isUnique ? scoring.UniqueSignalBonus : 0);
            raw += contribution;
            distinct++;
            if (isUnique) unique++;
            if (ContentChannels.Contains(best.Channel)) content++;
            if (!string.IsNullOrWhiteSpace(signal.Group)) groups.Add(signal.Group);
            evidence.Add(new SelectionListEvidence { SignalId = signal.Id, Channel = best.Channel, Group = signal.Group, Contribution = contribution });
        }
        foreach (var signal in process.Enrichment.NegativeSignals)
        {
            if (Best(signal, channels) is not { } best) continue;
            // Negative signals subtract their best contribution and never get the unique bonus.
            raw -= best.Contribution;
            evidence.Add(new SelectionListEvidence { SignalId = signal.Id, Channel = best.Channel, Group = signal.Group, Negative = true, Contribution = -best.Contribution });
        }
        // With raw 3.5 and half point 5, the score is 3.5 / 8.5 ≈ 0.41; the 1e-9 floor keeps a
        // zero half point from dividing by zero.
        var score = raw <= 0 ? 0 : raw / (raw + Math.Max(1e-9, scoring.ScoreHalfPoint));
        return new SelectionListCandidate
        {
            Process = process,
            Score = score,
            RawScore = raw,
            RuleScore = score,
            RuleRawScore = raw,
            DistinctPositiveSignals = distinct,
            UniquePositiveSignals = unique,
            RuleDistinctPositiveSignals = distinct,
            RuleUniquePositiveSignals = unique,
            ContentPositiveSignals = content,
            MatchedGroups = groups,
            Evidence = evidence,
        };
    }

    private static SelectionListProcessDiagnostic Diagnostic(SelectionListCandidate candidate, string stage, int? rank) => new()
    {
        ProcessKey = candidate.Process.ProcessKey,
        Stage = stage,
        Rank = rank,
        Score = candidate.Score,
        RuleRawScore = candidate.RuleRawScore,
        RuleDistinctPositiveSignals = candidate.RuleDistinctPositiveSignals,
        RuleUniquePositiveSignals = candidate.RuleUniquePositiveSignals,
        ContentPositiveSignals = candidate.ContentPositiveSignals,
        RequiredSignalGroupsPresent = candidate.Process.Enrichment.RequiredSignalGroups.All(candidate.MatchedGroups.Contains),
        Evidence = candidate.Evidence,
    };

    /// <summary>
    /// The channel where the signal weighs most, or null when it matches nowhere.
    /// </summary>
    private (string Channel, double Contribution)? Best(SelectionListSignal signal, Dictionary<string, string> channels)
    {
        (string Channel, double Contribution)? best = null;
        foreach (var (channel, text) in channels)
        {
            // Channel names in the signal compare case-insensitively, and an empty list allows
            // every channel.
            if (signal.Channels.Count > 0 && !signal.Channels.Contains(channel, StringComparer.OrdinalIgnoreCase)) continue;
            if (!Matches(signal, text, Normalize, regexes)) continue;
            var contribution = signal.Weight * scoring.ChannelWeights.GetValueOrDefault(channel, 1.0);
            // The strict comparison keeps the first channel met when two channels weigh the same.
            if (best is null || contribution > best.Value.Contribution) best = (channel, contribution);
        }
        return best;
    }

    private string SignalKey(SelectionListSignal signal) =>
        signal.Kind + "\n" + (string.Equals(signal.Kind, "regex", StringComparison.OrdinalIgnoreCase) ? signal.Value : Normalize(signal.Value));

    /// <summary>
    /// Whether a signal matches already normalised text: a term as whole words, a regex anywhere,
    /// with its required and excluded context in the same text. Regexes are cached by pattern.
    /// </summary>
    internal static bool Matches(SelectionListSignal signal, string normalizedText, Func<string, string> normalize, Dictionary<string, Regex> regexes)
    {
        // An empty channel never matches, not even for a regex that could match empty text.
        if (normalizedText.Length == 0) return false;
        try
        {
            bool found;
            if (string.Equals(signal.Kind, "regex", StringComparison.OrdinalIgnoreCase))
                found = Compile(signal.Value, regexes).IsMatch(normalizedText);
            else
            {
                var term = normalize(signal.Value);
                // Padding both sides with spaces gives whole-word matching: "bezwaar" matches "het
                // bezwaar is" but not "bezwaarschrift".
                found = term.Length > 0 && (" " + normalizedText + " ").Contains(" " + term + " ", StringComparison.Ordinal);
            }
            if (!found) return false;
            // Context patterns run against the same channel text as the signal, so they see the
            // normalised form.
            if (!string.IsNullOrWhiteSpace(signal.RequiredContext) && !Compile(signal.RequiredContext, regexes).IsMatch(normalizedText)) return false;
            return string.IsNullOrWhiteSpace(signal.ExcludedContext) || !Compile(signal.ExcludedContext, regexes).IsMatch(normalizedText);
        }
        catch (RegexMatchTimeoutException)
        {
            // A pattern that runs too long counts as no match.
            return false;
        }
    }

    internal static Regex Compile(string pattern, Dictionary<string, Regex> regexes)
    {
        // The lock serialises lookups and inserts, because the same dictionary can serve the
        // loader and every call of this matcher.
        lock (regexes)
        {
            if (!regexes.TryGetValue(pattern, out var regex))
            {
                // NonBacktracking runs in linear time, and the 250 ms timeout bounds each match;
                // construction errors propagate and nothing is cached for them.
                regex = new Regex(pattern, RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.NonBacktracking, TimeSpan.FromMilliseconds(250));
                regexes[pattern] = regex;
            }
            return regex;
        }
    }
}
