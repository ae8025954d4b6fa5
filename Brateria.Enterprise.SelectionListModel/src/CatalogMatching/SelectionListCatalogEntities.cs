using System.Collections.Generic;

namespace Brateria.Enterprise.SelectionListModel.CatalogMatching;

/// <summary>
/// A selection list the catalog was compiled from.
/// </summary>
public sealed class SelectionListSource
{
    public string SourceId { get; set; } = "";
    public string? Title { get; set; }
    public string? Version { get; set; }
}

/// <summary>
/// An organisation a process can apply to.
/// </summary>
public sealed class SelectionListActor
{
    public string ActorId { get; set; } = "";
    public string? Name { get; set; }
}

/// <summary>
/// How document text and signal values are normalised before matching.
/// </summary>
public sealed class SelectionListNormalization
{
    public bool Lowercase { get; set; } = true;
    public bool RemoveDiacritics { get; set; } = true;
    /// <summary>
    /// Punctuation becomes a space, so "bezwaar-schrift" matches "bezwaar schrift".
    /// </summary>
    public bool RemovePunctuation { get; set; } = true;
}

/// <summary>
/// Weights of the catalog matcher. A channel missing from ChannelWeights weighs 1.
/// </summary>
public sealed class SelectionListScoring
{
    public Dictionary<string, double> ChannelWeights { get; set; } = new()
    {
        ["filename"] = 1.0,
        ["path"] = 0.5,
        ["metadata"] = 0.5,
        ["page1"] = 1.5,
        ["page2"] = 1.0,
        ["page3"] = 1.0,
        ["remaining"] = 0.75,
    };
    /// <summary>
    /// A positive weight that scores the bonus of a signal only this process has.
    /// </summary>
    public double UniqueSignalBonus { get; set; } = 0.5;
    /// <summary>
    /// The raw score at which the normalised score reaches 0.5: score = raw / (raw + half point).
    /// </summary>
    public double ScoreHalfPoint { get; set; } = 5.0;
}

public sealed class SelectionListOfficial
{
    public string Title { get; set; } = "";
    public string? Description { get; set; }
    public List<string> Examples { get; set; } = [];
}

/// <summary>
/// One matching signal: a word or phrase (Kind "term"), or a regular expression (Kind "regex"),
/// sought in the normalised channels. An optional context must (or must not) match in the same
/// channel for the signal to count.
/// </summary>
public sealed class SelectionListSignal
{
    public string Id { get; set; } = "";
    public string? Group { get; set; }
    public string Kind { get; set; } = "term";
    public string Value { get; set; } = "";
    public double Weight { get; set; } = 1.0;
    /// <summary>Channels the signal is sought in; empty means every channel.</summary>
    public List<string> Channels { get; set; } = [];
    public string? RequiredContext { get; set; }
    public string? ExcludedContext { get; set; }
}

public sealed class SelectionListEnrichment
{
    public List<SelectionListSignal> PositiveSignals { get; set; } = [];
    public List<SelectionListSignal> NegativeSignals { get; set; } = [];
    /// <summary>Signal groups of which at least one positive signal must match.</summary>
    public List<string> RequiredSignalGroups { get; set; } = [];
}

public sealed class SelectionListApplicability
{
    public List<string> IncludedActorIds { get; set; } = [];
    public List<string> ExcludedActorIds { get; set; } = [];
    public string? EffectiveFrom { get; set; }
    public string? EffectiveTo { get; set; }
}

/// <summary>
/// A work process (subprocess) under a main process.
/// </summary>
public sealed class SelectionListSubprocess
{
    public string SubprocessKey { get; set; } = "";
    public string? SourceRecordId { get; set; }
    public string Name { get; set; } = "";
    public List<string> ValuationRuleIds { get; set; } = [];
    public List<SelectionListSignal> PositiveSignals { get; set; } = [];
    public List<SelectionListSignal> NegativeSignals { get; set; } = [];
}

public sealed class SelectionListTrigger
{
    public string? Code { get; set; }
    public string? Description { get; set; }
}

public sealed class SelectionListRuleConditions
{
    public List<string> AllSignalGroups { get; set; } = [];
    public List<string> AnySignalGroups { get; set; } = [];
    public List<string> NoneSignalGroups { get; set; } = [];
}

/// <summary>
/// A valuation (retention) rule: Action "Preserve" or "Destroy", with a period such as "P7Y"
/// and the trigger that starts it.
/// </summary>
public sealed class SelectionListValuationRule
{
    public string RuleId { get; set; } = "";
    public string? Name { get; set; }
    public bool Enabled { get; set; } = true;
    public int Priority { get; set; }
    public string? Action { get; set; }
    public string? Period { get; set; }
    public string? Raw { get; set; }
    public SelectionListTrigger? Trigger { get; set; }
    public SelectionListRuleConditions Conditions { get; set; } = new();
}

/// <summary>
/// A main process of a selection list.
/// </summary>
public sealed class SelectionListProcess
{
    public string ProcessKey { get; set; } = "";
    public string? Code { get; set; }
    public string SelectionListId { get; set; } = "";
    public string? SelectionListTitle { get; set; }
    public string? ParentProcessKey { get; set; }
    public List<string> Path { get; set; } = [];
    public SelectionListOfficial Official { get; set; } = new();
    public SelectionListEnrichment Enrichment { get; set; } = new();
    public SelectionListApplicability Applicability { get; set; } = new();
    public List<string> ActorIds { get; set; } = [];
    public List<SelectionListSubprocess> Subprocesses { get; set; } = [];
    public List<SelectionListValuationRule> ValuationRules { get; set; } = [];
}

public sealed class SelectionListChange
{
    public string? Version { get; set; }
    public string? Date { get; set; }
    public string? Description { get; set; }
}

/// <summary>
/// Observation-only probes reported in test runs; they never change a decision.
/// </summary>
public sealed class SelectionListDiagnosticProbeSettings
{
    public string? ProbeSetId { get; set; }
    /// <summary>"allDocuments" or a scope limited to the shortlist.</summary>
    public string? Scope { get; set; }
}
