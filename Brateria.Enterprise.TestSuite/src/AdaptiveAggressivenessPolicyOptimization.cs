/*
 * Declares immutable records that hold the result of comparing a baseline and a challenger
 * aggressiveness value, including per-policy results and a leave-one-stream-out cross-validation
 * summary.
 */
using System.Collections.Generic;
using System.Text.Json;
using Newtonsoft.Json;

namespace Brateria.Enterprise.TestSuite;

/// <summary>
/// ChallengerClassWeighted is the last parameter and is optional, so positional construction that
/// omits it yields false; record equality compares the Policies list by reference, not by contents.
/// </summary>
public sealed record AdaptiveAggressivenessPolicyOptimizationResult(
    double BaselineAggressiveness,
    double ChallengerAggressiveness,
    int JoinedDecisions,
    int ConfiguredDisagreements,
    int OracleIncomingGain,
    int OracleFinalGain,
    string IncomingSelectedPolicy,
    string RobustCandidate,
    AdaptiveAggressivenessCrossValidationResult LeaveOneStreamOut,
    IReadOnlyList<AdaptiveAggressivenessPolicyResult> Policies,
    bool ChallengerClassWeighted = false);

/// <summary>
/// Record equality compares Folds by reference, and WorstStreamFinalAccuracy is passed in by the
/// caller rather than computed from the folds.
/// </summary>
public sealed record AdaptiveAggressivenessCrossValidationResult(
    AdaptiveAggressivenessPolicyMetrics Incoming,
    AdaptiveAggressivenessPolicyMetrics Final,
    double WorstStreamFinalAccuracy,
    IReadOnlyList<AdaptiveAggressivenessCrossValidationFold> Folds);
