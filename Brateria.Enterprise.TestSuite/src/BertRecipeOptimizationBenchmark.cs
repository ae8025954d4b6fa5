/*
 * Data shapes for a recipe-optimization benchmark run: a mutable result that gathers predictions,
 * training events, trial metrics, stream records and gate failures, plus immutable records for
 * each trial and each dataset document.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Brateria.Enterprise.ClassBuilderBert;
using Brateria.Enterprise.ContentMatching;

namespace Brateria.Enterprise.TestSuite;

public sealed class BertOptimizationBenchmarkResult
{
    public required string OutputFolder { get; init; }
    public required BertOptimizationDatasetManifest Dataset { get; init; }
    public required BenchmarkOcrAudit OcrAudit { get; init; }
    public long PrunedTrainingWeightBytes { get; set; }
    public string WinningRecipe { get; set; }
    public bool GatesPassed { get; set; }
    /// <summary>
    /// The list properties are get-only and start empty, so callers add to them instead of
    /// replacing them.
    /// </summary>
    public List<BertOptimizationPrediction> Predictions { get; } = [];
    public List<BertOptimizationTrainingEvent> TrainingEvents { get; } = [];
    public List<BertOptimizationTrialResult> Trials { get; } = [];
    public List<BertOptimizationStreamRecord> StreamManifest { get; } = [];
    public string StreamManifestHash { get; set; } = string.Empty;
    public List<string> GateFailures { get; } = [];
    /// <summary>
    /// Artifact keys compare ordinally and ignore case, so names differing only in letter case
    /// share one entry.
    /// </summary>
    public Dictionary<string, string> Artifacts { get; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed record BertOptimizationTrialResult(
    string Recipe,
    string Scenario,
    int Seed,
    int Cycles,
    bool Screening,
    bool Success,
    string FinalModelFolder,
    int ActiveLabelCount,
    double ActiveLabelAccuracy,
    double DevelopmentAccuracy,
    double DevelopmentBalancedAccuracy,
    double DevelopmentMacroF1,
    double DevelopmentTop3Accuracy,
    double Coverage,
    double SelectiveAccuracy,
    double SelectiveRisk,
    int ConfidentErrors,
    int OpenSetFalseAccepts,
    int ReviewActions,
    double TrainingSeconds,
    double InferenceSeconds,
    double InferenceP50Milliseconds,
    double InferenceP95Milliseconds,
    string Failure,
    double ExpectedCalibrationError = 0,
    double NegativeLogLikelihood = 0,
    double BrierScore = 0);

public sealed record BenchmarkDatasetDocument(
    string Path,
    string RelativePath,
    string DatasetLabel,
    string CanonicalLabel,
    string FileHash);
