namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators.SelectionList;

public enum SelectionListValuationStatus
{
    /// <summary>
    /// Resolved is zero, so an unset status reads as Resolved.
    /// </summary>
    Resolved,

    Ambiguous,

    InsufficientEvidence,

    NotConfigured
}
