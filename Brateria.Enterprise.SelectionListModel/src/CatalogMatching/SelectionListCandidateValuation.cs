/*
 * Holds one candidate's valuation facts as init-only properties, which can be set only when the
 * object is created and not changed afterward.
 */
using System.Collections.Generic;

namespace Brateria.Enterprise.SelectionListModel.CatalogMatching;

/// <summary>
/// Owns one candidate's local valuation facts.
/// </summary>
public sealed class SelectionListCandidateValuation
{
    public int Rank { get; init; }

    public string ProcessKey { get; init; }

    public string ProcessTitle { get; init; }

    public double Score { get; init; }

    public SelectionListValuationStatus ValuationStatus { get; init; }

    public SelectionListValuationRule ValuationRule { get; init; }

    public SelectionListSubprocessStatus SubprocessStatus { get; init; }

    /// <summary>
    /// Starts as an empty list, so it reads as no ids rather than null when an initializer leaves
    /// it out.
    /// </summary>
    public IReadOnlyList<string> ValuationRuleIds { get; init; } = [];
}
