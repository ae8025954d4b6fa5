/*
 * Immutable records hold one evaluated prediction per document: expected and predicted labels,
 * confidence and energy scores with optional thresholds, abstention and error flags, and a ranked
 * top-N list.
 */
using System.Collections.Generic;

namespace Brateria.Enterprise.TestSuite;

/// <summary>
/// NegativeLogLikelihood and BrierScore default to null, so callers may leave them out.
/// </summary>
public sealed record BertOptimizationPrediction(
    string Recipe,
    string Scenario,
    int Seed,
    int Cycle,
    string Set,
    bool Screening,
    string DocumentId,
    string RelativePath,
    string ExpectedLabel,
    bool ExpectedLabelActive,
    string PredictedLabel,
    string SuggestedLabel,
    double Confidence,
    double DecisionScore,
    double? Threshold,
    string ThresholdKind,
    double Energy,
    double? EnergyThreshold,
    bool IsConfident,
    string AbstainReason,
    bool Correct,
    bool RequiresUserAction,
    bool ConfidentError,
    bool OpenSetFalseAccept,
    IReadOnlyList<BertRankedPrediction> TopN,
    double? NegativeLogLikelihood = null,
    double? BrierScore = null);

/// <summary>
/// One top-N entry, pairing a label with its confidence.
/// </summary>
public sealed record BertRankedPrediction(
    string Label,
    double Confidence);
