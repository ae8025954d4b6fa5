namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators.SelectionList;

public enum SelectionListTopThreeValuationStatus
{
    /// <summary>
    /// InsufficientCandidates is zero and is therefore the default value.
    /// </summary>
    InsufficientCandidates,

    Unmatched,

    NotConfigured,

    InsufficientEvidence,

    Ambiguous,

    Agreed
}
