/*
 * A mutable record of a confirmed selection-list outcome: original and effective valuation
 * actions, the deviation reason, process steps, a request hash, ordinal (case-sensitive) keyed
 * field values and condition flags, and the chosen markings, with schema version 1 by default.
 */
namespace Brateria.Enterprise.Activities.Validation.Settings;

public sealed class SelectionListConfirmedMdto
{
    public string? DeviationReason { get; set; }
    public string? OriginalValuationAction { get; set; }
    public string? EffectiveValuationAction { get; set; }
    public bool DestructionSuspended { get; set; }
    public string? AnonymizationProcessStep { get; set; }
    public string? PublicationProcessStep { get; set; }
    public string? RequestSha256 { get; set; }
    public int SchemaVersion { get; set; } = 1;
    public Dictionary<string, string[]> Fields { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<string, bool> Conditions { get; set; } = new(StringComparer.Ordinal);
    public SelectionListMarkings Markings { get; set; } = new();
}
