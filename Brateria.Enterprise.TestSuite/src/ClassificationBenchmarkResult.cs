using System;
using System.Collections.Generic;
using System.Linq;

namespace Brateria.Enterprise.TestSuite;

/// <summary>Contains the complete benchmark result.</summary>
public sealed class ClassificationBenchmarkResult
{
	/// <summary>Initializes a new instance of the <see cref="ClassificationBenchmarkResult" /> class.</summary>
	public ClassificationBenchmarkResult()
	{
	}

	/// <summary>Gets or initializes the output folder.</summary>
	public required string OutputFolder { get; init; }
	/// <summary>Gets or initializes the dataset audit.</summary>
	public required BenchmarkDatasetAudit DatasetAudit { get; init; }
	/// <summary>Gets or initializes the OCR audit.</summary>
	public required BenchmarkOcrAudit OcrAudit { get; init; }
	/// <summary>Gets all stream records.</summary>
	public List<BenchmarkStreamRecord> StreamManifest { get; } = [];
	/// <summary>Gets all prediction records.</summary>
	public List<BenchmarkPredictionRecord> Predictions { get; } = [];
	/// <summary>Gets all cycle results.</summary>
	public List<BenchmarkCycleResult> Cycles { get; } = [];
	/// <summary>Gets all activity timings.</summary>
	public List<BenchmarkActivityTiming> ActivityTimings { get; } = [];
	/// <summary>Gets per-type metrics.</summary>
	public List<BenchmarkTypeMetric> TypeMetrics { get; } = [];
	/// <summary>Gets generated artifacts.</summary>
	public Dictionary<string, string> Artifacts { get; } = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>Gets gate failures.</summary>
	public List<string> GateFailures { get; } = [];
	/// <summary>Gets or sets the deterministic candidate fusion-policy optimization.</summary>
	public ClassificationFusionPolicyOptimizationResult? FusionPolicyOptimization { get; set; }
	/// <summary>Gets or sets the candidate out-of-fold policy comparison.</summary>
	public ClassificationFusionPolicyCrossValidationResult? FusionPolicyCrossValidation { get; set; }
	/// <summary>Gets or sets the deterministic training-label quality audit.</summary>
	public ClassificationLabelQualityAudit? LabelQualityAudit { get; set; }
	/// <summary>Gets a value indicating whether all gates passed.</summary>
	public bool GatesPassed { get; set; }
	/// <summary>Gets the accuracy of all incoming predictions.</summary>
	public double Accuracy
	{
		// Recomputed on every read, so predictions added later are included.
		get
		{
			// The set name is matched exactly and case-sensitively, so "Incoming" would not count.
			var incoming = Predictions.Where(item => item.Set == "incoming").ToArray();
			// Returns 0.0 instead of dividing by zero when there are no incoming predictions;
			// otherwise 45 correct of 50 gives 0.9.
			return incoming.Length == 0 ? 0.0 : (double)incoming.Count(item => item.Correct) / incoming.Length;
		}
	}
	/// <summary>Gets accuracy of each probe variant's final cycle.</summary>
	public double FinalProbeAccuracy
	{
		get
		{
			// Grouping by variant, scenario and seed keeps only each run's highest cycle, so one
			// run's earlier cycles never count. Runs are pooled by prediction, not averaged: 8 of
			// 10 correct in one run and 5 of 5 in another gives 13/15 ≈ 0.867, not 0.9.
			var value = Predictions
				.Where(item => item.Set == "probe")
				.GroupBy(item => (item.Variant, item.Scenario, item.Seed))
				.SelectMany(group => group.Where(item => item.Cycle == group.Max(value => value.Cycle)))
				.ToArray();
			// No probe predictions yields 0.0, the same value as a run where every probe
			// prediction was wrong.
			return value.Length == 0 ? 0.0 : (double)value.Count(item => item.Correct) / value.Length;
		}
	}
	/// <summary>Gets corrections below threshold.</summary>
	public int CorrectionsBelowThreshold => Predictions.Count(item => item.Set == "incoming" && item.CorrectionBelowThreshold);
	/// <summary>Gets corrections above threshold.</summary>
	public int CorrectionsAboveThreshold => Predictions.Count(item => item.Set == "incoming" && item.CorrectionAboveThreshold);
	/// <summary>Gets correct below-threshold approvals.</summary>
	public int CorrectBelowThresholdApprovals => Predictions.Count(item => item.Set == "incoming" && item.Correct && !item.IsConfident);
	/// <summary>Gets review actions.</summary>
	public int ReviewActions => Predictions.Count(item => item.Set == "incoming" && item.RequiresUserAction);
}
