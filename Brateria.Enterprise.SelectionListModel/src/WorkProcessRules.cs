namespace Brateria.Enterprise.SelectionListModel;

/// <summary>
/// work-process-rules.json: passage rules that rank the work processes under one main process.
/// Read strictly: unknown members are rejected.
/// </summary>
public sealed class WorkProcessRules
{
    public int Schema { get; set; }
    public string Algorithm { get; set; } = "";
    public string Version { get; set; } = "";
    /// <summary>The score the best work process needs to resolve.</summary>
    public double MinimumScore { get; set; }
    /// <summary>The lead over the runner-up (floored at zero) a resolution needs.</summary>
    public double MinimumMargin { get; set; }
    public List<WorkProcessRule> Rules { get; set; } = [];
}

/// <summary>
/// One rule: a pattern that, found in a normalised passage of a document under ProcessKey and not
/// cancelled by an exclusion, adds Weight to each of its work processes. Within one Family only
/// the strongest hit counts; weight 3 is strong evidence.
/// </summary>
public sealed class WorkProcessRule
{
    public string Id { get; set; } = "";
    public string ProcessKey { get; set; } = "";
    public string Family { get; set; } = "";
    public string Pattern { get; set; } = "";
    public List<string> Exclusions { get; set; } = [];
    public List<string> WorkProcessKeys { get; set; } = [];
    public double Weight { get; set; }
}

/// <summary>
/// One rule hit on one page, with the weight it counted for and why.
/// </summary>
public sealed record WorkProcessRuleEvidence(
    string RuleRef,
    string WorkProcessKey,
    string FamilyRef,
    int Page,
    double Weight,
    string Status)
{
    /// <summary>The weight the hit counted for (0 when deduplicated in its family); the diagnostics' name.</summary>
    public double Contribution => Weight;
    /// <summary>Why it counted or not (COUNTED, FAMILY_DEDUPLICATED ...); the diagnostics' name.</summary>
    public string Reason => Status;
}
