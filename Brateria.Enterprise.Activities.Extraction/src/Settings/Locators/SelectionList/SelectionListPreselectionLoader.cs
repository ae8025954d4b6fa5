using System.Text.Json;
using Brateria.Enterprise.SelectionListModel;
using Brateria.Enterprise.SelectionListModel.CatalogMatching;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators.SelectionList;

/// <summary>
/// A preselection file as read: rules that narrow a document to some selection lists of one
/// catalog, and optionally the calibration of the scores per process.
/// </summary>
public sealed class SelectionListPreselectionCatalog
{
    public string? PreselectionId { get; set; }
    public string? PreselectionVersion { get; set; }
    /// <summary>The SHA-256 of the catalog the rules were made for; blank for any catalog.</summary>
    public string? CatalogSha256 { get; set; }
    public List<SelectionListPreselectionRule> Rules { get; set; } = [];
    public SelectionListPreselectionCalibration? Calibration { get; set; }
}

/// <summary>A rule: the selection lists it allows and whether it may filter hard.</summary>
public sealed class SelectionListPreselectionRule
{
    public string RuleId { get; set; } = "";
    public string? Group { get; set; }
    public bool AllowHardFilter { get; set; }
    public List<string> SelectionListIds { get; set; } = [];
}

/// <summary>The calibration model of the process scores, with a profile per process.</summary>
public sealed class SelectionListPreselectionCalibration
{
    public string? ModelId { get; set; }
    public string? ModelVersion { get; set; }
    public List<JsonElement> Profiles { get; set; } = [];
}

/// <summary>
/// A validated preselection with the path and SHA-256 of the exact bytes it was read from.
/// </summary>
public sealed record SelectionListPreselectionSnapshot(string Path, SelectionListPreselectionCatalog Catalog, string Sha256);

public static class SelectionListPreselectionLoader
{
    /// <summary>
    /// Reads a preselection file for a catalog: it must name that catalog's hash (when it names
    /// one), and each rule must have an id and allow only selection lists of the catalog.
    /// </summary>
    public static SelectionListPreselectionSnapshot Load(string path, SelectionListCatalog catalog, string catalogSha256)
    {
        var fullPath = Path.GetFullPath(path);
        var bytes = File.ReadAllBytes(fullPath);
        var preselection = JsonSerializer.Deserialize<SelectionListPreselectionCatalog>(bytes, ModelJson.Options)
            ?? throw new InvalidDataException("The preselection is empty: " + fullPath);
        var errors = new List<string>();
        if (!string.IsNullOrWhiteSpace(preselection.CatalogSha256) && !string.Equals(preselection.CatalogSha256, catalogSha256, StringComparison.OrdinalIgnoreCase))
            errors.Add("It was made for another catalog (SHA-256 " + preselection.CatalogSha256 + ").");
        var selectionLists = catalog.Processes.Select(p => p.SelectionListId).ToHashSet(StringComparer.Ordinal);
        foreach (var rule in preselection.Rules)
        {
            if (string.IsNullOrWhiteSpace(rule.RuleId)) errors.Add("A rule has no ruleId.");
            errors.AddRange(rule.SelectionListIds.Where(id => !selectionLists.Contains(id)).Select(id => $"Rule '{rule.RuleId}' names selection list '{id}', which the catalog does not have."));
        }
        if (errors.Count > 0) throw new InvalidDataException("Invalid preselection: " + string.Join("; ", errors));
        return new SelectionListPreselectionSnapshot(fullPath, preselection, ModelJson.Hash(bytes));
    }
}
