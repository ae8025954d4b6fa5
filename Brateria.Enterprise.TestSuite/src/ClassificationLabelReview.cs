using System.Security.Cryptography;
using System.Text.Json;

namespace Brateria.Enterprise.TestSuite;

/// <summary>
/// Version-controlled definition for reviewing classification labels.
/// </summary>
public sealed record ClassificationLabelReviewDefinition(
    int SchemaVersion,
    string Description,
    IReadOnlyList<ClassificationLabelReviewChange> Changes);

/// <summary>Aggregate original and reviewed accuracy for a supported evaluation stratum.</summary>
public sealed record ClassificationLabelReviewMetric(
    string Component,
    string Set,
    int Count,
    int AffectedRecords,
    int OriginalCorrect,
    int ReviewedCorrect,
    int Delta,
    double OriginalAccuracy,
    double ReviewedAccuracy);

/// <summary>Configured-decision counts for a unique changed relative path and expected-label transition.</summary>
public sealed record ClassificationLabelReviewChangeImpact(
    string RelativePath,
    string OriginalLabel,
    string ReviewedLabel,
    int Observations,
    int ConfiguredOriginalCorrect,
    int ConfiguredReviewedCorrect,
    int ConfiguredDelta);

/// <summary>Label-review sensitivity result.</summary>
public sealed record ClassificationLabelReviewSensitivity(
    string Method,
    string Limitation,
    int PredictionCount,
    int EvaluatedPredictionCount,
    int ReviewedDocumentCount,
    IReadOnlyList<ClassificationLabelReviewMetric> Metrics,
    IReadOnlyList<ClassificationLabelReviewChangeImpact> Changes);
