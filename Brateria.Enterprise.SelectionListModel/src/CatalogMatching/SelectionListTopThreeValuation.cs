/*
 * Records the outcome of a top-three valuation as a status, a rule and rule ids, all init-only.
 */
using System.Collections.Generic;

namespace Brateria.Enterprise.SelectionListModel.CatalogMatching;

public sealed class SelectionListTopThreeValuation
{
    public SelectionListTopThreeValuationStatus Status { get; init; }

    public SelectionListValuationRule Rule { get; init; }

    public IReadOnlyList<string> RuleIds { get; init; } = [];
}
