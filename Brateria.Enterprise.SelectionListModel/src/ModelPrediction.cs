namespace Brateria.Enterprise.SelectionListModel;

/// <summary>
/// One main-process prediction. ProcessKey is set only for an automatic match; TopThree and
/// Scores always describe the ranking (Scores in ScoreLabels order).
/// </summary>
public sealed record ModelPrediction(
    string? ProcessKey,
    string[] TopThree,
    double[] Scores,
    double? Score,
    double? Margin,
    string DecisionStatus,
    string Reason,
    string ModelId,
    string VersionId)
{
    /// <summary>"svm" or "hybrid".</summary>
    public string Method { get; init; } = "svm";

    /// <summary>
    /// Labels of Scores, index for index; empty when no scores were computed.
    /// </summary>
    public string[] ScoreLabels { get; init; } = [];

    /// <summary>
    /// Set only by PredictWithDiagnostics.
    /// </summary>
    public ModelPredictionDiagnostic? Diagnostics { get; set; }
}

/// <summary>
/// The raw SVM scores, the hybrid ranking and the catalog trace behind one prediction.
/// </summary>
public sealed record ModelPredictionDiagnostic(
    string[] SvmLabels,
    double[] SvmScores,
    HybridRanking? Hybrid,
    CatalogMatchDiagnostic? Catalog,
    int NonzeroFeatures)
{
    public AdditionalSignalEvidence? AdditionalSignals { get; init; }
}

/// <summary>
/// Catalog and ranked work-process recognition under the predicted and under the golden parent.
/// A null ranked result means no ranked rules are loaded.
/// </summary>
public sealed record WorkProcessComparison(
    string ExpectedParent,
    string PredictedParent,
    string ExpectedWork,
    WorkProcessRecognition Catalog,
    WorkProcessRecognition CatalogOracle,
    WorkProcessRecognition? Ranked,
    WorkProcessRecognition? RankedOracle);
