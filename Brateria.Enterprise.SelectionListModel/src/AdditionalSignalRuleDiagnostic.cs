/*
 * Carries diagnostics for one rule: three identifying strings that are set once at initialization,
 * plus a series of integer counters that only code in the same assembly can fill in.
 */
namespace Brateria.Enterprise.SelectionListModel;

public sealed class AdditionalSignalRuleDiagnostic
{
    /// <summary>
    /// An unset reference stays an empty string rather than null.
    /// </summary>
    public string RuleRef { get; init; } = "";
    public string CategoryRef { get; init; } = "";
    public string DetectorKind { get; init; } = "";
    /// <summary>
    /// Each counter starts at zero, and code outside this assembly can read it but never write it.
    /// </summary>
    public int SuppliedPages { get; internal set; }
    public int EligiblePages { get; internal set; }
    public int NonemptyEligiblePages { get; internal set; }
    public int PatternMatches { get; internal set; }
    public int MatchesOverMaximumSpan { get; internal set; }
    public int MaximumDistinctValuesOnPage { get; internal set; }
    public int WindowStartsEvaluated { get; internal set; }
    public int MaximumDistinctValuesInWindow { get; internal set; }
    public int InsufficientDistinctWindows { get; internal set; }
    public int FieldAnchorMatches { get; internal set; }
    public int FieldCodeMatches { get; internal set; }
    public int FieldWindowsWithoutCode { get; internal set; }
    public int ContextChecks { get; internal set; }
    public int RequiredContextRejected { get; internal set; }
    public int ExcludedContextRejected { get; internal set; }
    public int AcceptedWindows { get; internal set; }
    public int MatchedProcesses { get; internal set; }
}
