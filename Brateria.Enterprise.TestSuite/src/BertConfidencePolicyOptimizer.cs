namespace Brateria.Enterprise.TestSuite;

/// <summary>
///     The confidence candidate, fixed before any optimizer scenario produces metrics.
/// </summary>
/// <param name="Kind">Policy family.</param>
/// <param name="TargetPrecision">Required lower CI bound for the selective-acceptance rate.</param>
/// <param name="MinimumAcceptances">Minimum valid outputs before an overlay may accept.</param>
/// <param name="ErrorGuardMargin">Good-minus-bad softmax margin required by the guard.</param>
/// <param name="MinimumErrorsBeforeGuard">Valid wrong outputs required before the guard may block.</param>
/// <param name="OverrideSoftmaxThreshold">False keeps the policy as an overlay; true lets policy override the threshold gate.</param>
public sealed record BertConfidencePolicyParameters(
    BertConfidencePolicyKind Kind,
    double TargetPrecision = 0.95,
    int MinimumAcceptances = 3,
    double ErrorGuardMargin = 0,
    int MinimumErrorsBeforeGuard = 1,
    bool OverrideSoftmaxThreshold = false)
{
    /// <summary>
    /// The name encodes only the settings that its policy family uses, so it can be equal for
    /// candidates whose records differ. Model calibration ignores every setting. The error guard
    /// ignores TargetPrecision, MinimumAcceptances and OverrideSoftmaxThreshold. Numbers use
    /// "0.###", which keeps up to three decimals and drops trailing zeros, so 0.1234 and 0.1231
    /// both print as 0.123. The decimal separator follows the current culture. For example, an
    /// error guard with margin 0.25 and two errors is named "error-guard-m0.25-n2". Any other kind
    /// uses its lower-cased enum name followed by precision, acceptances and mode, as in
    /// "-p0.95-n3-overlay".
    /// </summary>
    public string Name =>
        Kind == BertConfidencePolicyKind.ModelCalibration
            ? "model-calibration"
            : Kind == BertConfidencePolicyKind.ErrorGuard
                ? $"error-guard-m{ErrorGuardMargin:0.###}-n{MinimumErrorsBeforeGuard}"
                : $"{Kind.ToString().ToLowerInvariant()}-p{TargetPrecision:0.###}-n{MinimumAcceptances}{(OverrideSoftmaxThreshold ? "-override" : "-overlay")}";
}

/// <summary>Outcome of running one incremental prefix with the candidate's confidence policy.</summary>
/// <param name="Count">Number of records in the measured arm.</param>
/// <param name="Correct">Records whose confidence output matched truth.</param>
/// <param name="Accuracy">Measured-correct fraction.</param>
/// <param name="Confident">Number of confidence outputs that appear true.</param>
/// <param name="Coverage">Share of records appearing true.</param>
/// <param name="ConfidentCorrect">True outputs that were semantically correct.</param>
/// <param name="SelectiveAccuracy">Correctness among true-looking outputs.</param>
/// <param name="ConfidentErrors">True outputs that were semantically wrong.</param>
/// <param name="ReviewActions">Records which remain counterfactual human-review work.</param>
/// <param name="OperationalCost">Human review plus preventable-preview penalties.</param>
public sealed record BertConfidencePolicyMetrics(
    int Count,
    int Correct,
    double Accuracy,
    int Confident,
    double Coverage,
    int ConfidentCorrect,
    double SelectiveAccuracy,
    int ConfidentErrors,
    int ReviewActions,
    long OperationalCost);

/// <summary>Metrics for one exported fixed-complexity stream scenario.</summary>
/// <param name="Scenario">Stored scenario id.</param>
/// <param name="Seed">Stored stream seed.</param>
/// <param name="Incoming">Incoming-stream prefix metrics.</param>
/// <param name="FinalTest">Held-out final-test prefix metrics.</param>
/// <param name="LegacyProbe">Saved legacy dataset prefix metrics.</param>
public sealed record BertConfidencePolicyStreamMetrics(
    string Scenario,
    int Seed,
    BertConfidencePolicyMetrics Incoming,
    BertConfidencePolicyMetrics FinalTest,
    BertConfidencePolicyMetrics LegacyProbe);

/// <summary>Candidate plus every locked measured metric needed to choose its policy.</summary>
/// <param name="Parameters">Candidate definition.</param>
/// <param name="Incoming">Aggregated incoming prefix metrics.</param>
/// <param name="FinalTest">Aggregated held-out final-test metrics.</param>
/// <param name="LegacyProbe">Aggregated saved legacy dataset metrics.</param>
/// <param name="WorstIncomingCoverage">Lowest confidence acceptance among exported scenarios.</param>
/// <param name="Streams">Per-scenario incoming, final-test and legacy metrics.</param>
public sealed record BertConfidencePolicyCandidate(
    BertConfidencePolicyParameters Parameters,
    BertConfidencePolicyMetrics Incoming,
    BertConfidencePolicyMetrics FinalTest,
    BertConfidencePolicyMetrics LegacyProbe,
    double WorstIncomingCoverage,
    IReadOnlyList<BertConfidencePolicyStreamMetrics> Streams);
