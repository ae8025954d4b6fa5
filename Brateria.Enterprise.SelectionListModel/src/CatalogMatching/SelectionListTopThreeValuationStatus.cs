/*
 * Result states of valuing the top three candidates, with Agreed as the last.
 */
namespace Brateria.Enterprise.SelectionListModel.CatalogMatching;

public enum SelectionListTopThreeValuationStatus
{
    InsufficientCandidates,

    Unmatched,

    NotConfigured,

    InsufficientEvidence,

    Ambiguous,

    Agreed
}
