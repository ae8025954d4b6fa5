/*
 * Holds a selection-list catalog as it is read from JSON: catalog metadata, sources, actors,
 * normalization and scoring settings, processes and a change log. Lists start empty, SchemaVersion
 * defaults to "1.0" and Language to "nl-NL" when the JSON leaves them out.
 */
using System.Text.Json.Serialization;

namespace Brateria.Enterprise.SelectionListModel.CatalogMatching;

public sealed class SelectionListCatalog
{
    /// <summary>
    /// Binds the JSON "$schema" member, which cannot be a C# property name.
    /// </summary>
    [JsonPropertyName("$schema")]
    public string? Schema { get; set; }
    public string? CatalogId { get; set; }
    public string? CatalogVersion { get; set; }
    public string? Customer { get; set; }
    public SelectionListDiagnosticProbeSettings? DiagnosticProbes { get; set; }
    public string SchemaVersion { get; set; } = "1.0";
    public string Language { get; set; } = "nl-NL";
    public List<string> ActiveActorIds { get; set; } = [];
    public List<SelectionListSource> Sources { get; set; } = [];
    public List<SelectionListActor> Actors { get; set; } = [];
    public SelectionListNormalization Normalization { get; set; } = new();
    public SelectionListScoring Scoring { get; set; } = new();
    public List<SelectionListProcess> Processes { get; set; } = [];
    public List<SelectionListChange> ChangeLog { get; set; } = [];
}
