/*
 * Immutable data records carry the outcome of a confidence-policy optimization run: overall
 * prediction count and confident-error penalty, plus one entry per recipe with selected, baseline,
 * frontier and top-ranked candidates.
 */
using Brateria.Enterprise.Common;

namespace Brateria.Enterprise.TestSuite;

public sealed record BertConfidencePolicyOptimizationResult(
    int PredictionCount,
    int ConfidentErrorPenalty,
    IReadOnlyList<BertConfidenceRecipeOptimization> Recipes);

/// <summary>
/// The three selected or baseline fields each hold one candidate, while the three lists hold
/// several; the record itself does not check how they relate.
/// </summary>
public sealed record BertConfidenceRecipeOptimization(
    string Recipe,
    int CandidateCount,
    string SelectionBasis,
    BertConfidencePolicyCandidate SafetySelected,
    BertConfidencePolicyCandidate OperationalSelected,
    BertConfidencePolicyCandidate Baseline,
    IReadOnlyList<BertConfidencePolicyCandidate> ParetoFrontier,
    IReadOnlyList<BertConfidencePolicyCandidate> TopSafetyCandidates,
    IReadOnlyList<BertConfidencePolicyCandidate> TopOperationalCandidates);
