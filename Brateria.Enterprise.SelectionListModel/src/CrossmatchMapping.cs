/*
 * Loads a crossmatch mapping from JSON and returns it only after checking it against the primary
 * and secondary catalogs. The byte-array overload of Parse deserializes both catalogs and then
 * hands off to the catalog overload. That overload deserializes the mapping and then runs
 * Validate. Validate first checks the header fields and then checks every row's parent and child
 * references.
 */
using System.Text.Json;
using Brateria.Enterprise.SelectionListModel.CatalogMatching;

namespace Brateria.Enterprise.SelectionListModel;

/// <summary>One unique primary-child/secondary-child pair.</summary>
public sealed record CrossmatchLink(string PrimaryProcessKey, string PrimaryWorkProcessKey, string SecondaryProcessKey, string? SecondaryWorkProcessKey = null);
/// <summary>Child-level crossmatch mapping between two catalogs.</summary>
public sealed record CrossmatchMapping(int Schema, string PrimaryCatalogId, string SecondaryCatalogId, CrossmatchLink[] Rows)
{
    /// <summary>
    /// Throws InvalidDataException if either catalog deserializes to null, for example from the
    /// JSON literal null.
    /// </summary>
    public static CrossmatchMapping Parse(string json, byte[] primary, byte[] secondary) =>
        Parse(json,
            JsonSerializer.Deserialize<SelectionListCatalog>(primary, ModelJson.Options) ?? throw new InvalidDataException("Primary catalog is empty."),
            JsonSerializer.Deserialize<SelectionListCatalog>(secondary, ModelJson.Options) ?? throw new InvalidDataException("Secondary catalog is empty."));
    public static CrossmatchMapping Parse(string json, SelectionListCatalog primary, SelectionListCatalog secondary)
    {
        var m = JsonSerializer.Deserialize<CrossmatchMapping>(json, ModelJson.Options) ?? throw new InvalidDataException("Crossmatch mapping is empty.");
        m.Validate(primary, secondary);
        return m;
    }
    public void Validate(SelectionListCatalog primary, SelectionListCatalog secondary)
    {
        // The schema must be exactly 1. Catalog ids are compared ordinally and case-sensitively.
        if (Schema != 1 || Rows == null || Rows.Length == 0 || PrimaryCatalogId != primary.CatalogId || SecondaryCatalogId != secondary.CatalogId) throw new InvalidDataException("Crossmatch mapping schema or catalog identities do not match the selected models.");
        // ToDictionary throws if a catalog contains a repeated ProcessKey.
        var pp = primary.Processes.ToDictionary(p => p.ProcessKey, StringComparer.Ordinal);
        var ss = secondary.Processes.ToDictionary(p => p.ProcessKey, StringComparer.Ordinal);
        // Records compare by value, so rows are duplicates only when all four fields match. A row
        // with a null SecondaryWorkProcessKey is distinct from one that sets it.
        var seen = new HashSet<CrossmatchLink>();
        for (var i = 0; i < Rows.Length; i++)
        {
            var r = Rows[i];
            // A null SecondaryWorkProcessKey links to the secondary parent alone, but the primary
            // child must always exist. Failures report a 1-based row, so Rows[0] appears as row 1.
            if (r == null || string.IsNullOrEmpty(r.PrimaryProcessKey) || string.IsNullOrEmpty(r.SecondaryProcessKey) || !seen.Add(r) ||
                !pp.TryGetValue(r.PrimaryProcessKey, out var p) || !p.Subprocesses.Any(w => w.SubprocessKey == r.PrimaryWorkProcessKey) ||
                !ss.TryGetValue(r.SecondaryProcessKey, out var q) || (r.SecondaryWorkProcessKey != null && !q.Subprocesses.Any(w => w.SubprocessKey == r.SecondaryWorkProcessKey))) throw new InvalidDataException($"Crossmatch mapping row {i + 1} is duplicated or contains an invalid parent/child reference.");
        }
    }
}
/// <summary>A ranked child-level candidate carrying its parent process context.</summary>
public sealed record CrossmatchCandidate(string PrimaryProcessKey, string PrimaryWorkProcessKey, string SecondaryProcessKey, int PrimaryRank, int SecondaryRank, double Score);
/// <summary>A child-level crossmatch decision with its ranked candidates and proposals.</summary>
public sealed record CrossmatchDecision(string[] MainTopThree, string WorkProcessKey, string Status, string Reason, CrossmatchCandidate[] Candidates, double? Score, double? Margin) { public CrossmatchProposal[] Proposals { get; init; } = Array.Empty<CrossmatchProposal>(); }
