namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators.SelectionList;

public enum SelectionListDecisionStatus
{
    /// <summary>
    /// AutoMatch is zero, so a default status reads as AutoMatch.
    /// </summary>
    AutoMatch,

    Review,

    Unmatched
}
