/*
 * Bundles the outcome of a policy search into one immutable value. For the base classification
 * family it keeps a count, the chosen candidate, three fixed baselines and a ranked short list.
 * For the online per-type, distribution-aware and meta-classifier families it keeps a count, a
 * chosen candidate and a short list each. Nothing is computed here: callers build the value
 * through the constructor and read it back by property or by positional deconstruction.
 */
using System.Collections.Generic;

namespace Brateria.Enterprise.TestSuite;

/// <summary>
/// As a record it compares by value over all sixteen properties. Each list property uses the list's
/// own Equals, which for List&lt;T&gt; and arrays is reference identity, so two results holding
/// distinct lists with equal contents are not equal.
/// </summary>
public sealed record ClassificationFusionPolicyOptimizationResult
{
/// <summary>
/// Stores each argument exactly as given, with no checks, so null candidates or null lists pass
/// through unchanged.
/// </summary>
public ClassificationFusionPolicyOptimizationResult(string SelectionBasis, int CandidateCount, ClassificationFusionPolicyCandidate Selected, ClassificationFusionPolicyCandidate LexicalBaseline, ClassificationFusionPolicyCandidate ClassifierThreshold50Baseline, ClassificationFusionPolicyCandidate ClassifierThreshold90Baseline, IReadOnlyList<ClassificationFusionPolicyCandidate> TopCandidates, int OnlinePerTypeCandidateCount, OnlinePerTypeFusionPolicyCandidate OnlinePerTypeSelected, IReadOnlyList<OnlinePerTypeFusionPolicyCandidate> TopOnlinePerTypeCandidates, int DistributionAwareCandidateCount, DistributionAwareFusionPolicyCandidate DistributionAwareSelected, IReadOnlyList<DistributionAwareFusionPolicyCandidate> TopDistributionAwareCandidates, int MetaClassifierCandidateCount, MetaClassifierFusionPolicyCandidate MetaClassifierSelected, IReadOnlyList<MetaClassifierFusionPolicyCandidate> TopMetaClassifierCandidates)
{
this.SelectionBasis = SelectionBasis;
this.CandidateCount = CandidateCount;
this.Selected = Selected;
this.LexicalBaseline = LexicalBaseline;
this.ClassifierThreshold50Baseline = ClassifierThreshold50Baseline;
this.ClassifierThreshold90Baseline = ClassifierThreshold90Baseline;
this.TopCandidates = TopCandidates;
this.OnlinePerTypeCandidateCount = OnlinePerTypeCandidateCount;
this.OnlinePerTypeSelected = OnlinePerTypeSelected;
this.TopOnlinePerTypeCandidates = TopOnlinePerTypeCandidates;
this.DistributionAwareCandidateCount = DistributionAwareCandidateCount;
this.DistributionAwareSelected = DistributionAwareSelected;
this.TopDistributionAwareCandidates = TopDistributionAwareCandidates;
this.MetaClassifierCandidateCount = MetaClassifierCandidateCount;
this.MetaClassifierSelected = MetaClassifierSelected;
this.TopMetaClassifierCandidates = TopMetaClassifierCandidates;
}

public string SelectionBasis { get; init; }

/// <summary>
/// Nothing here ties this count to TopCandidates.Count, because the two are set separately. The
/// same holds for each of the other three count and list pairs.
/// </summary>
public int CandidateCount { get; init; }

/// <summary>
/// Because the property is init-only, a with-expression can produce a copy with a different
/// Selected while the original keeps the value it was built with.
/// </summary>
public ClassificationFusionPolicyCandidate Selected { get; init; }

public ClassificationFusionPolicyCandidate LexicalBaseline { get; init; }

public ClassificationFusionPolicyCandidate ClassifierThreshold50Baseline { get; init; }

public ClassificationFusionPolicyCandidate ClassifierThreshold90Baseline { get; init; }

public IReadOnlyList<ClassificationFusionPolicyCandidate> TopCandidates { get; init; }

public int OnlinePerTypeCandidateCount { get; init; }

public OnlinePerTypeFusionPolicyCandidate OnlinePerTypeSelected { get; init; }

public IReadOnlyList<OnlinePerTypeFusionPolicyCandidate> TopOnlinePerTypeCandidates { get; init; }

public int DistributionAwareCandidateCount { get; init; }

public DistributionAwareFusionPolicyCandidate DistributionAwareSelected { get; init; }

public IReadOnlyList<DistributionAwareFusionPolicyCandidate> TopDistributionAwareCandidates { get; init; }

public int MetaClassifierCandidateCount { get; init; }

public MetaClassifierFusionPolicyCandidate MetaClassifierSelected { get; init; }

public IReadOnlyList<MetaClassifierFusionPolicyCandidate> TopMetaClassifierCandidates { get; init; }

/// <summary>
/// The out parameters follow the constructor's order, so a positional pattern such as var (basis,
/// count, selected, ...) = result must give all sixteen positions in that order. Discards can fill
/// the unwanted positions.
/// </summary>
public void Deconstruct(out string SelectionBasis, out int CandidateCount, out ClassificationFusionPolicyCandidate Selected, out ClassificationFusionPolicyCandidate LexicalBaseline, out ClassificationFusionPolicyCandidate ClassifierThreshold50Baseline, out ClassificationFusionPolicyCandidate ClassifierThreshold90Baseline, out IReadOnlyList<ClassificationFusionPolicyCandidate> TopCandidates, out int OnlinePerTypeCandidateCount, out OnlinePerTypeFusionPolicyCandidate OnlinePerTypeSelected, out IReadOnlyList<OnlinePerTypeFusionPolicyCandidate> TopOnlinePerTypeCandidates, out int DistributionAwareCandidateCount, out DistributionAwareFusionPolicyCandidate DistributionAwareSelected, out IReadOnlyList<DistributionAwareFusionPolicyCandidate> TopDistributionAwareCandidates, out int MetaClassifierCandidateCount, out MetaClassifierFusionPolicyCandidate MetaClassifierSelected, out IReadOnlyList<MetaClassifierFusionPolicyCandidate> TopMetaClassifierCandidates)
{
SelectionBasis = this.SelectionBasis;
CandidateCount = this.CandidateCount;
Selected = this.Selected;
LexicalBaseline = this.LexicalBaseline;
ClassifierThreshold50Baseline = this.ClassifierThreshold50Baseline;
ClassifierThreshold90Baseline = this.ClassifierThreshold90Baseline;
// Hands out the same list instance this result holds, not a copy, so later changes made through an
// underlying mutable list show up here as well.
TopCandidates = this.TopCandidates;
OnlinePerTypeCandidateCount = this.OnlinePerTypeCandidateCount;
OnlinePerTypeSelected = this.OnlinePerTypeSelected;
TopOnlinePerTypeCandidates = this.TopOnlinePerTypeCandidates;
DistributionAwareCandidateCount = this.DistributionAwareCandidateCount;
DistributionAwareSelected = this.DistributionAwareSelected;
TopDistributionAwareCandidates = this.TopDistributionAwareCandidates;
MetaClassifierCandidateCount = this.MetaClassifierCandidateCount;
MetaClassifierSelected = this.MetaClassifierSelected;
TopMetaClassifierCandidates = this.TopMetaClassifierCandidates;
}
}
