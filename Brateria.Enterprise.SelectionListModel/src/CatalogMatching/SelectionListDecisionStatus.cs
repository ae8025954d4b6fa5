/*
 * Outcome of a selection-list decision: an automatic match, a review, or unmatched.
 */
namespace Brateria.Enterprise.SelectionListModel.CatalogMatching;

public enum SelectionListDecisionStatus
{
    AutoMatch,

    Review,

    Unmatched
}
