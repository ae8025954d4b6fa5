using System;
using System.Collections.Generic;
using System.Linq;
using Brateria.Enterprise.ClassBuilderBert;

namespace Brateria.Enterprise.TestSuite
{
    public sealed record SynchronizedCalibratedAgreementCandidate(
        SynchronizedCalibratedAgreementParameters Parameters,
        SynchronizedFusionMetrics Incoming,
        SynchronizedFusionMetrics FinalProbe,
        IReadOnlyList<SynchronizedAgreementStreamResult> Streams,
        IReadOnlyList<SynchronizedFusionPhaseResult> Phases);
}

namespace Brateria.Enterprise.TestSuite
{
    public sealed record SynchronizedCalibratedAgreementOptimizationResult(
        string SelectionBasis,
        int CandidateCount,
        SynchronizedCalibratedAgreementCandidate SafetySelected,
        SynchronizedCalibratedAgreementCandidate OperationalSelected,
        IReadOnlyList<SynchronizedCalibratedAgreementCandidate> TopOperationalCandidates);
}

namespace Brateria.Enterprise.TestSuite
{
    /// <summary>
    /// Validate also reads SchemaVersion and the sections declared after it. A default-constructed
    /// suite still fails, because it selects no workflow and no source.
    /// </summary>
    [Serializable]
    public sealed class TestSuiteDefinition
    {
        /// <summary>Current version with distinct test, optional development and mandatory locked final-test pools.</summary>
        public const int CurrentSchemaVersion = 3;

        /// <summary>Evaluates the workflow unchanged or compares classifier approaches.</summary>
        public TestSuiteMode Mode { get; set; }

        /// <summary>Stable workflow identifier. Empty means use the friendly name.</summary>
        public Guid WorkflowId { get; set; }

        /// <summary>Optional name, used when no stable identifier is supplied.</summary>
        public string WorkflowName { get; set; }

        /// <summary>Settings for <see cref="TestSuiteMode.ClassificationBenchmark"/>.</summary>
        public ClassificationBenchmarkDefinition Benchmark { get; set; }

        /// <summary>Settings for <see cref="TestSuiteMode.BertOptimizationBenchmark"/>.</summary>
        public BertOptimizationBenchmarkDefinition BertOptimization { get; set; }

        /// <summary>Disposable test copies. Empty lets the API create one.</summary>
        public string WorkingFolder { get; set; }

        /// <summary>Where the admin-readable report is written.</summary>
        public string OutputFolder { get; set; }

        /// <summary>
        /// Rejects ambiguous or incomplete measurement configurations early, preventing accidental use
        /// of production data or destructive defaults.
        /// </summary>
        public void Validate()
        {
            // Only an exact match passes, so both older and newer suites are rejected. A new
            // instance passes because SchemaVersion defaults to CurrentSchemaVersion.
            if (SchemaVersion != CurrentSchemaVersion)
                throw new InvalidOperationException(
                    "Unsupported test suite schema version " + SchemaVersion + ". Expected "
                    + CurrentSchemaVersion + "; legacy suites are not migrated.");
            // These sections have initializers, but a setter or a serializer can replace them with
            // null. They are checked here before their members are read below.
            if (Flow == null || Source == null || Golden == null)
                throw new InvalidOperationException(
                    "The flow, source and golden sections are required in test suite schema " + CurrentSchemaVersion + ".");
            // Source.DocumentFiles and Source.FileExtensions have no initializer, so they stay
            // null unless set. An explicit empty list is therefore required for each.
            if (Flow.ExcludedActivityIds == null || Flow.ExcludedActivityNames == null ||
                Source.DocumentFiles == null || Source.FileExtensions == null ||
                Golden.DocumentFiles == null || Fields == null)
                throw new InvalidOperationException("Test suite collection fields cannot be null.");
            if (WorkflowId == Guid.Empty && String.IsNullOrWhiteSpace(WorkflowName))
                throw new InvalidOperationException("The test suite must select a workflow by id or name.");
            // A whitespace-only root counts as missing. Here an explicit document list can stand
            // in for it, but both benchmark modes below still require the root.
            if (String.IsNullOrWhiteSpace(Source.RootFolder) && Source.DocumentFiles.Count == 0)
                throw new InvalidOperationException("The test suite source root or an explicit document list is required.");

            // Each benchmark mode runs its own settings check before the source and flow checks.
            // Any other mode needs only the common checks above.
            if (Mode == TestSuiteMode.ClassificationBenchmark)
            {
                if (Benchmark == null)
                    throw new InvalidOperationException("ClassificationBenchmark settings are required in benchmark mode.");
                Benchmark.Validate();
                if (String.IsNullOrWhiteSpace(Source.RootFolder))
                    throw new InvalidOperationException(
                        "Classification benchmark mode requires a labelled source root.");
                if (Flow.ClassificationActivityId == Guid.Empty)
                    throw new InvalidOperationException(
                        "ClassificationActivityId is required in benchmark mode.");
                // Only the classification benchmark requires a review activity; BERT mode does
                // not.
                if (Flow.DocReviewActivityId == Guid.Empty)
                    throw new InvalidOperationException(
                        "DocReviewActivityId is required in benchmark mode.");
            }
            if (Mode == TestSuiteMode.BertOptimizationBenchmark)
            {
                if (BertOptimization == null)
                    throw new InvalidOperationException("BertOptimization settings are required in BERT benchmark mode.");
                BertOptimization.Validate();
                if (String.IsNullOrWhiteSpace(Source.RootFolder))
                    throw new InvalidOperationException("BERT optimization mode requires a labelled source root.");
                if (Flow.ClassificationActivityId == Guid.Empty)
                    throw new InvalidOperationException("ClassificationActivityId is required in BERT optimization mode.");
            }
        }

        /// <summary>Schema version of this suite.</summary>
        public int SchemaVersion { get; set; } = CurrentSchemaVersion;

        /// <summary>Flow settings.</summary>
        public TestSuiteFlowDefinition Flow { get; set; } = new TestSuiteFlowDefinition();

        /// <summary>Input selection.</summary>
        public TestSuiteSourceDefinition Source { get; set; } = new TestSuiteSourceDefinition();

        /// <summary>Golden set location and comparison rules.</summary>
        public TestSuiteGoldenDefinition Golden { get; set; } = new TestSuiteGoldenDefinition();

        /// <summary>Fields being compared.</summary>
        public List<TestSuiteFieldDefinition> Fields { get; set; } = new List<TestSuiteFieldDefinition>();
    }
}

namespace Brateria.Enterprise.TestSuite
{
    /// <summary>
    /// For all four activity ids, Guid.Empty means unset. Both exclusion lists start empty, so a
    /// default instance passes the null check in the suite's Validate.
    /// </summary>
    [Serializable]
    public sealed class TestSuiteFlowDefinition
    {
        /// <summary>
        /// Empty runs the complete workflow. The activity is not executed.
        /// </summary>
        public Guid StartActivityId { get; set; }

        /// <summary>
        /// Empty runs to the end. The activity is included in the run and execution then stops.
        /// </summary>
        public Guid StopAfterActivityId { get; set; }

        /// <summary>Classification activity used for confidence measurement.</summary>
        public Guid ClassificationActivityId { get; set; }

        /// <summary>Document-review activity that produces manual review progress.</summary>
        public Guid DocReviewActivityId { get; set; }

        /// <summary>
        /// Must be false. External side effects remain skipped even if listed.
        /// </summary>
        public bool RunSideEffectActivities { get; set; }

        /// <summary>Workflow activity identifiers.</summary>
        public List<Guid> ExcludedActivityIds { get; set; } = new List<Guid>();

        /// <summary>Case-insensitive activity names.</summary>
        public List<string> ExcludedActivityNames { get; set; } = new List<string>();
    }
}

namespace Brateria.Enterprise.TestSuite
{
    /// <summary>Input selection.</summary>
    [Serializable]
    public sealed class TestSuiteSourceDefinition
    {
        /// <summary>
        /// Administrator-selected folder containing candidate documents. The harness copies this root
        /// into the isolated work location. Leave empty when explicit document files are supplied.
        /// </summary>
        public string RootFolder { get; set; }

        /// <summary>Administrator-selected document files. Blank uses the root's extension filter.</summary>
        public List<string> DocumentFiles { get; set; }

        /// <summary>File extensions used when DocumentFiles is blank.</summary>
        public List<string> FileExtensions { get; set; }

        /// <summary>
        /// Controls reuse of OCR cache entries embedded in copied documents. External OCR producers
        /// are compatible by leaving this as UseExisting.
        /// </summary>
        public OcrCachePolicy OcrCachePolicy { get; set; }

        /// <summary>Writes visible OCR sidecars into the admin-selected source root.</summary>
        public bool SaveOcrSidecars { get; set; }
    }
}

namespace Brateria.Enterprise.TestSuite
{
    /// <summary>Golden set location and comparison rules.</summary>
    [Serializable]
    public sealed class TestSuiteGoldenDefinition
    {
        /// <summary>Admin-selected folder containing reviewed results.</summary>
        public string Folder { get; set; }

        /// <summary>Explicit approved files. Blank uses the folder's .xml files.</summary>
        public List<string> DocumentFiles { get; set; } = new List<string>();

        /// <summary>Tolerance for coordinates whose matching reported units also match.</summary>
        public double CoordinateTolerance { get; set; } = 0.001;
    }
}

namespace Brateria.Enterprise.TestSuite
{
    /// <summary>
    /// Settings for train/probe/reveal cycles. Validate checks ranges and required sections, then
    /// delegates to the threshold and acceptance sections.
    /// </summary>
    [Serializable]
    public sealed class ClassificationBenchmarkDefinition
    {
        /// <summary>Number of train/probe/reveal cycles to execute.</summary>
        public int Cycles { get; set; }

        /// <summary>Labels revealed before the first probe.</summary>
        public int InitialBatchSize { get; set; }

        /// <summary>Labels revealed after each probe while cycles remain.</summary>
        public int SubsequentBatchSize { get; set; }

        /// <summary>
        /// Held-out documents predicted before each reveal. Zero disables probing, measures training
        /// only, and turns the final cycle into preparation for historical replay.
        /// </summary>
        public int ProbeSize { get; set; }

        /// <summary>Deterministic train/problem/test shuffle seeds.</summary>
        public List<int> Seeds { get; set; }

        /// <summary>Sampling scenarios to evaluate.</summary>
        public List<BenchmarkSamplingScenario> SamplingScenarios { get; set; }

        /// <summary>Runtime variants to compare, normally baseline and candidate.</summary>
        public List<BenchmarkRuntimeVariant> RuntimeVariants { get; set; }

        /// <summary>How revealed labels are fed back into training.</summary>
        public BenchmarkFeedbackPolicy FeedbackPolicy { get; set; }

        /// <summary>Model starting state for each scenario/variant.</summary>
        public BenchmarkModelStart ModelStart { get; set; }

        /// <summary>
        /// Opaque loadable model snapshot path. Required when every cycle must start from the same
        /// previously trained model and strategy-specific feedback should not contaminate it.
        /// </summary>
        public string ModelSnapshotPath { get; set; }

        /// <summary>
        /// Project the fold from its serialized schema-2 manifest instead of re-reading source labels.
        /// Omit both manifest paths for ordinary dataset runs.
        /// </summary>
        public string ReferenceDatasetManifestPath { get; set; }

        /// <summary>Interleaved project replay JSONL consumed one arrival at a time.</summary>
        public string ReferenceStreamManifestPath { get; set; }

        /// <summary>Ranked suggestions retained for each probe.</summary>
        public int TopN { get; set; }

        /// <summary>Post-probe adaptive lexical replay epochs; five or 10.</summary>
        public int AdaptiveLexicalReplayEpochs { get; set; }

        /// <summary>Progression of the bandit toward the best projected replay order.</summary>
        public double AdaptiveLexicalAggressiveness { get; set; }

        /// <summary>Operational threshold calibration for probe accuracy.</summary>
        public ThresholdCalibrationDefinition Thresholds { get; set; }

        /// <summary>Optional quality, latency and cost metrics for each strategy.</summary>
        public BenchmarkAcceptanceDefinition Acceptance { get; set; }

        /// <summary>Fails before work if a measurement definition contradicts its outputs.</summary>
        public void Validate()
        {
            // ProbeSize may be zero, since zero disables probing, but cycles and both batch sizes
            // must be at least 1.
            if (Cycles < 1 || InitialBatchSize < 1 || SubsequentBatchSize < 1 || ProbeSize < 0)
                throw new InvalidOperationException(
                    "Cycles and batch sizes must be positive; ProbeSize cannot be negative.");
            // The null checks come before the count tests and the nested Validate calls that read
            // these sections.
            if (Seeds == null || SamplingScenarios == null || RuntimeVariants == null ||
                Thresholds == null || Acceptance == null)
                throw new InvalidOperationException(
                    "Benchmark seeds, scenarios, variants, thresholds and acceptance sections are required.");
            if (Seeds.Count == 0 || SamplingScenarios.Count == 0 || RuntimeVariants.Count == 0)
                throw new InvalidOperationException(
                    "At least one seed, sampling scenario and runtime variant is required.");
            // Duplicates are detected by comparing counts: {1, 2, 2} has 3 entries but only 2
            // distinct, so it is rejected.
            if (Seeds.Count != Seeds.Distinct().Count())
                throw new InvalidOperationException("Benchmark seeds must be unique.");
            if (TopN < 1)
                throw new InvalidOperationException("TopN must be at least 1.");
            // Only these two values are accepted; 7 is rejected.
            if (AdaptiveLexicalReplayEpochs != 5 && AdaptiveLexicalReplayEpochs != 10)
                throw new InvalidOperationException(
                    "AdaptiveLexicalReplayEpochs must be either 5 or 10.");
            // IsFinite has to come first, because NaN compares false with both bounds and would
            // otherwise pass; infinities are rejected the same way.
            if (!Double.IsFinite(AdaptiveLexicalAggressiveness) || AdaptiveLexicalAggressiveness <= 0
                || AdaptiveLexicalAggressiveness > 10)
                throw new InvalidOperationException(
                    "AdaptiveLexicalAggressiveness must be greater than zero and at most 10.");
            // Only a Snapshot start needs a path; other starts accept a blank one.
            if (ModelStart == BenchmarkModelStart.Snapshot &&
                String.IsNullOrWhiteSpace(ModelSnapshotPath))
                throw new InvalidOperationException("ModelSnapshotPath is required for a warm model start.");
            // Comparing the two blank tests means both manifest paths are set or neither is; one
            // without the other fails.
            if (String.IsNullOrWhiteSpace(ReferenceDatasetManifestPath) !=
                String.IsNullOrWhiteSpace(ReferenceStreamManifestPath))
                throw new InvalidOperationException(
                    "ReferenceDatasetManifestPath and ReferenceStreamManifestPath must be configured together.");
            // The nested sections are checked last, after this definition's own fields.
            Thresholds.Validate();
            Acceptance.Validate();
        }
    }
}

namespace Brateria.Enterprise.TestSuite
{
    /// <summary>
    /// No property here has a default. Cycles, PromotionFraction and NearDuplicateThreshold all
    /// start at 0 and fail Validate until they are set.
    /// </summary>
    [Serializable]
    public sealed class BertOptimizationBenchmarkDefinition
    {
        public int Cycles { get; set; }
        public int ScreeningCycles { get; set; }
        public int InitialBatchSize { get; set; }
        public int SubsequentBatchSize { get; set; }
        public int DevelopmentDocumentsPerType { get; set; }
        public int FinalTestDocumentsPerType { get; set; }
        public string LegacyProbeFolder { get; set; }
        public string ReferenceDatasetManifestPath { get; set; }
        public string OcrPages { get; set; }
        public string PythonHome { get; set; }
        public int MaximumTrainEventSeconds { get; set; }
        public int TopN { get; set; }
        public bool RetainIntermediateTrainingWeights { get; set; }
        public int ScreeningSeed { get; set; }
        public bool UseRecipeTrainingSeed { get; set; }
        public bool EvaluateAllRecipesOnLockedSets { get; set; }
        public double PromotionFraction { get; set; }
        public int ConfirmationFinalists { get; set; }
        public int ConfidentErrorPenalty { get; set; }
        public double NearDuplicateThreshold { get; set; }
        public bool DetectNearDuplicates { get; set; }
        public List<int> Seeds { get; set; }
        public List<BenchmarkSamplingScenario> SamplingScenarios { get; set; }
        public List<BertTrainingRecipe> Recipes { get; set; }

        /// <summary>
        /// Per-recipe checks run only after the list has passed the count and name-uniqueness
        /// tests.
        /// </summary>
        public void Validate()
        {
            // ScreeningCycles is bounded by Cycles. With Cycles = 4, from 1 to 4 screening cycles
            // are accepted and 5 is rejected.
            if (Cycles < 1 || ScreeningCycles < 1 || ScreeningCycles > Cycles ||
                InitialBatchSize < 1 || SubsequentBatchSize < 1)
                throw new InvalidOperationException(
                    "BERT optimization cycles and batch sizes must be positive.");
            if (DevelopmentDocumentsPerType < 1 || FinalTestDocumentsPerType < 1)
                throw new InvalidOperationException("Development and final-test sizes must be positive.");
            // Each of these four values must be at least 1, including ConfirmationFinalists and
            // ConfidentErrorPenalty.
            if (MaximumTrainEventSeconds < 1 || TopN < 1 ||
                ConfirmationFinalists < 1 || ConfidentErrorPenalty < 1)
                throw new InvalidOperationException("BERT timeout and TopN must be positive.");
            // Only a non-blank value is required; the page selection is not parsed here.
            if (String.IsNullOrWhiteSpace(OcrPages))
                throw new InvalidOperationException("BERT optimization requires an OCR page selection.");
            // 1 is allowed and 0 is not.
            if (PromotionFraction <= 0 || PromotionFraction > 1)
                throw new InvalidOperationException("PromotionFraction must be in (0, 1].");
            // The range is checked whether or not DetectNearDuplicates is set; 0.79 is rejected.
            if (NearDuplicateThreshold < 0.8 || NearDuplicateThreshold > 1)
                throw new InvalidOperationException("NearDuplicateThreshold must be in [0.8, 1].");
            // A null list, an empty list and a list with duplicates all fail with the same
            // message.
            if (Seeds == null || Seeds.Count == 0 || Seeds.Count != Seeds.Distinct().Count())
                throw new InvalidOperationException("BERT optimization requires unique seeds.");
            if (SamplingScenarios == null || SamplingScenarios.Count == 0)
                throw new InvalidOperationException(
                    "BERT optimization requires at least one sampling scenario.");
            if (Recipes == null || Recipes.Count == 0)
                throw new InvalidOperationException("BERT optimization requires at least one training recipe.");
            // Names are compared ignoring case, so "Base" and "base" collide.
            if (Recipes.Select(recipe => recipe.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count()
                != Recipes.Count)
                throw new InvalidOperationException("BERT training recipe names must be unique.");
            foreach (BertTrainingRecipe recipe in Recipes)
                recipe.Validate();
        }
    }
}

namespace Brateria.Enterprise.TestSuite
{
    /// <summary>
    /// The defaults pass this section's own Validate: precision 0.95, counts 20, 30 and 10, and a
    /// window of 500, which is at least 30.
    /// </summary>
    [Serializable]
    public sealed class ThresholdCalibrationDefinition
    {
        public double TargetPrecision { get; set; } = 0.95;
        public int MinimumTypeObservations { get; set; } = 20;
        public int MinimumGlobalObservations { get; set; } = 30;
        public int MinimumAcceptedObservations { get; set; } = 10;
        public int CalibrationWindow { get; set; } = 500;
        /// <summary>
        /// Null means no default threshold; the range is checked only when a value is set.
        /// </summary>
        public double? DefaultThreshold { get; set; }
        public bool UseGlobalFallback { get; set; }
        /// <summary>
        /// The default dictionary matches type keys ignoring case. A replacement dictionary keeps
        /// whatever comparer it was built with.
        /// </summary>
        public Dictionary<string, double> PerTypeThresholds { get; set; } =
            new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The null test comes first because the range check below enumerates the dictionary's
        /// Values.
        /// </summary>
        public void Validate()
        {
            if (PerTypeThresholds == null)
                throw new InvalidOperationException("PerTypeThresholds cannot be null.");
            if (TargetPrecision <= 0 || TargetPrecision > 1)
                throw new InvalidOperationException("TargetPrecision must be in (0, 1].");
            if (MinimumTypeObservations < 1 || MinimumGlobalObservations < 1 ||
                MinimumAcceptedObservations < 1)
                throw new InvalidOperationException(
                    "Threshold calibration observation counts must be positive.");
            // The window must hold at least the larger of the two minimums. With the defaults 20
            // and 30 it must be 30 or more, and 500 passes. MinimumAcceptedObservations does not
            // take part in this bound.
            if (CalibrationWindow < Math.Max(MinimumTypeObservations, MinimumGlobalObservations))
                throw new InvalidOperationException(
                    "CalibrationWindow is smaller than the configured minimum observations.");
            // && binds tighter than ||, so a null DefaultThreshold skips its own range test, while
            // per-type values are always checked. Both bounds are inclusive, so 0 and 1 are
            // accepted.
            if (DefaultThreshold.HasValue && (DefaultThreshold.Value < 0 || DefaultThreshold.Value > 1)
                || PerTypeThresholds.Values.Any(value => value < 0 || value > 1))
                throw new InvalidOperationException("Confidence thresholds must be between 0 and 1.");
        }
    }
}

namespace Brateria.Enterprise.TestSuite
{
    /// <summary>
    /// Defaults: a 5-second training limit, and no accuracy or confident-error bounds.
    /// </summary>
    [Serializable]
    public sealed class BenchmarkAcceptanceDefinition
    {
        public double MaximumTrainingSeconds { get; set; } = 5;
        public double? MinimumAccuracy { get; set; }
        public int? MaximumConfidentErrors { get; set; }

        public void Validate()
        {
            // The IsFinite test is needed because a NaN limit is not caught by the <= 0 test
            // alone.
            if (!Double.IsFinite(MaximumTrainingSeconds) || MaximumTrainingSeconds <= 0)
                throw new InvalidOperationException("MaximumTrainingSeconds must be positive.");
            // Both bounds are inclusive.
            if (MinimumAccuracy.HasValue && (MinimumAccuracy.Value < 0 || MinimumAccuracy.Value > 1))
                throw new InvalidOperationException("MinimumAccuracy must be between 0 and 1.");
            // Zero is allowed.
            if (MaximumConfidentErrors.HasValue && MaximumConfidentErrors.Value < 0)
                throw new InvalidOperationException("MaximumConfidentErrors cannot be negative.");
        }
    }
}

namespace Brateria.Enterprise.TestSuite
{
    [Serializable]
    public sealed class TestSuiteFieldDefinition
    {
        /// <summary>Accountancy field name.</summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>Only fields the user cares about. False fields are not compared.</summary>
        public bool IsVisible { get; set; } = true;

        /// <summary>Turns red/amber/green display on or off for the field.</summary>
        public bool IsShowErrorDescription { get; set; }

        /// <summary>
        /// Constant expected by the comparison. Endpoints, such as a start run, use
        /// no golden file but must still produce this exact value.
        /// </summary>
        public string FixedValue { get; set; }

        /// <summary>
        /// Checks every reported value and its coordinates. The default compares only the first.
        /// </summary>
        public bool CompareAllAlternatives { get; set; }

        /// <summary>False removes values and boxes from the comparison.</summary>
        public bool CompareCoordinates { get; set; } = true;
    }
}
