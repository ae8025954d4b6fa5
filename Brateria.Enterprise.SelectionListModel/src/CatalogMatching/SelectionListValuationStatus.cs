/*
 * Result states of a selection-list valuation, such as resolved or ambiguous.
 */
namespace Brateria.Enterprise.SelectionListModel.CatalogMatching;

public enum SelectionListValuationStatus
{
    Resolved,

    Ambiguous,

    InsufficientEvidence,

    NotConfigured
}
