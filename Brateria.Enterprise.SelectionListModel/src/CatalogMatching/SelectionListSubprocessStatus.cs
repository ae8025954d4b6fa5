/*
 * Result states of a selection-list subprocess, ranging from disabled to resolved.
 */
namespace Brateria.Enterprise.SelectionListModel.CatalogMatching;

public enum SelectionListSubprocessStatus
{
    Disabled,

    NotConfigured,

    InsufficientEvidence,

    Ambiguous,

    Resolved
}
