using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Brateria.Enterprise.SelectionListModel.CatalogMatching;

/// <summary>
/// The work processes whose signals matched under one parent, with the status that follows from
/// their count.
/// </summary>
public sealed record SelectionListSubprocessResolution(
    SelectionListSubprocessStatus Status,
    IReadOnlyList<SelectionListSubprocess> Subprocesses,
    IReadOnlyList<SelectionListEvidence> Evidence);

/// <summary>
/// Resolves the work process (subprocess) of a candidate from its own positive and negative
/// signals, only under that candidate's process.
/// </summary>
public sealed class SelectionListSubprocessResolver
{
    private readonly Func<string, string> normalize;
    private readonly Dictionary<string, Regex> regexes = new(StringComparer.Ordinal);

    /// <param name="normalize">The catalog normalisation; evidence texts are already normalised with it.</param>
    public SelectionListSubprocessResolver(Func<string, string> normalize) => this.normalize = normalize;

    /// <param name="evidence">Normalised text by channel.</param>
    /// <param name="configuredParent">False when recognition is not configured for this parent.</param>
    public SelectionListSubprocessResolution Resolve(SelectionListCandidate candidate, IReadOnlyDictionary<string, string> evidence, bool configuredParent)
    {
        if (!configuredParent) return new(SelectionListSubprocessStatus.Disabled, [], []);
        var subprocesses = candidate.Process.Subprocesses;
        if (subprocesses.Count == 0) return new(SelectionListSubprocessStatus.NotConfigured, [], []);
        var hits = new List<SelectionListSubprocess>();
        var found = new List<SelectionListEvidence>();
        foreach (var subprocess in subprocesses)
        {
            var positive = Hits(subprocess.PositiveSignals, evidence, false);
            // A negative hit vetoes the work process, however many positive signals matched.
            if (positive.Count == 0 || Hits(subprocess.NegativeSignals, evidence, true) is { Count: > 0 } negative)
                continue;
            hits.Add(subprocess);
            found.AddRange(positive);
        }
        var status = hits.Count switch
        {
            0 => SelectionListSubprocessStatus.InsufficientEvidence,
            1 => SelectionListSubprocessStatus.Resolved,
            _ => SelectionListSubprocessStatus.Ambiguous,
        };
        return new(status, hits, found);
    }

    private List<SelectionListEvidence> Hits(List<SelectionListSignal> signals, IReadOnlyDictionary<string, string> evidence, bool negative)
    {
        var result = new List<SelectionListEvidence>();
        foreach (var signal in signals)
        {
            var channel = evidence.FirstOrDefault(e => (signal.Channels.Count == 0 || signal.Channels.Contains(e.Key, StringComparer.OrdinalIgnoreCase)) &&
                SelectionListMatcher.Matches(signal, e.Value, normalize, regexes)).Key;
            if (channel is not null)
                result.Add(new SelectionListEvidence { SignalId = signal.Id, Channel = channel, Group = signal.Group, Negative = negative, Contribution = negative ? -signal.Weight : signal.Weight });
        }
        return result;
    }
}
