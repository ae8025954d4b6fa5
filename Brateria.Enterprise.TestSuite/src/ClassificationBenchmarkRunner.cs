/*
 * Runs a classification benchmark through the real workflow. It validates the definition, prepares
 * OCR text, builds one seeded document stream per sampling scenario and seed, and then replays
 * every stream cycle by cycle for each runtime variant. Each cycle classifies an incoming batch
 * with the current adaptive lexical model, stamps review feedback, teaches the model, saves it,
 * and re-scores a fixed probe set without learning. Predictions, timings, cycle summaries,
 * per-type metrics and gate failures all collect in one shared result object, which the report
 * writer reads last. One classifier vote cache is shared by all streams and variants.
 */
using System.Diagnostics;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators.ContentMatch;
using Brateria.Enterprise.ContentMatching;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.BaseConnectors;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Activities.DocReview.Settings;
using Brateria.Enterprise.Activities.DocReview;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;

namespace Brateria.Enterprise.TestSuite;

/// <summary>
/// Runs repeated seeded adaptation experiments through the real classification flow.
/// The expected type is fed back only by stamping the existing review decision.
/// </summary>
public sealed class ClassificationBenchmarkRunner
{
    /// <summary>
    /// Orchestrates the whole run in a fixed order: preflight, OCR cache, document filtering,
    /// stream building, per-stream execution, then metrics, gates and the report. The metrics and
    /// gates read the predictions and cycles that the stream loop appended, so they must run after
    /// it.
    /// </summary>
    public ClassificationBenchmarkResult Run(
        CoreSettings settings,
        TestSuiteDefinition definition,
        IProgress<ProgressMessage>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // A fresh Progress instance discards reports, so the later code can call Report without
        // null checks.
        progress ??= new Progress<ProgressMessage>();

        // Preflight supplies the documents, locator, catalog labels, settings and optional
        // reference manifest that every later step uses.
        var context = ClassificationBenchmarkPreflight.Validate(definition);
        var benchmark = definition.Benchmark;

        // Without a configured folder, the output goes to a timestamped folder under the current
        // directory, so repeated runs do not overwrite each other.
        var output = ResolveOutputFolder(definition);
        Directory.CreateDirectory(output);

        progress.Report(new ProgressMessage("Preparing OCR cache for classification benchmark", 0, ProgressTypes.Normal));
        // Documents whose cached or fresh OCR produced only whitespace are dropped just below, so
        // they never enter a stream.
        var ocrAudit = BenchmarkOcrCache.Prepare(
            context.Documents,
            context.ContentMatchLocator,
            definition.Source.OcrCachePolicy,
            progress,
            cancellationToken);
        // Filtering happens before deduplication, so a content id whose first record has empty
        // text can still be kept through another record that has text.
        var usableDocuments = ocrAudit.Documents
            .Where(document => !string.IsNullOrWhiteSpace(document.Text))
            .ToArray();
        // Without a reference manifest, records that share one materialized
        // content id are classified once. With a reference manifest every
        // labeled file stays in the set.
        var benchmarkDocuments = context.ReferenceManifest is null
            ? usableDocuments
                .GroupBy(document => document.ContentId, StringComparer.Ordinal)
                .Select(group => group.First())
                .ToArray()
            : usableDocuments;
        // Fails early rather than building empty streams, which would leave every later accuracy
        // at zero.
        if (benchmarkDocuments.Length == 0)
            throw new InvalidOperationException("No benchmark documents contain usable OCR text.");

        // The dataset and OCR audits are attached now so that the report has them even though the
        // streams fill the rest of the result later.
        var result = new ClassificationBenchmarkResult
        {
            OutputFolder = output,
            DatasetAudit = context.DatasetAudit,
            OcrAudit = ocrAudit
        };

        // Streams are built once per (scenario, seed) and reused for every variant, so all
        // variants are compared on exactly the same probe and incoming documents. The manifest
        // records the membership of each stream.
        var streams = context.ReferenceManifest is null
            ? BuildStreams(
                benchmark,
                context.CatalogLabels,
                benchmarkDocuments,
                result.StreamManifest)
            : context.ReferenceManifest.BuildStreams(
                benchmarkDocuments,
                result.StreamManifest);
        // One vote cache is shared by every stream of this run.
        var classifierVoteCache = new ContentMatchClassifierVoteCache();
        // The loop nests variant, then scenario, then seed. Every triple runs its own model from
        // scratch, and the streams dictionary must contain each (scenario, seed) pair or the
        // indexer throws.
        foreach (var variant in benchmark.RuntimeVariants)
        foreach (var scenario in benchmark.SamplingScenarios)
        foreach (var seed in benchmark.Seeds)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Lookup by the (scenario, seed) tuple; a missing pair throws KeyNotFoundException.
            var stream = streams[(scenario, seed)];
            RunStream(
                settings,
                definition,
                context,
                variant,
                scenario,
                seed,
                stream,
                result,
                classifierVoteCache,
                progress,
                cancellationToken);
        }

        CalculateTypeMetrics(context.CatalogLabels, result);
        EvaluateGates(benchmark.Acceptance, result);
        ClassificationBenchmarkReportWriter.Write(definition, context, result);
        return result;
    }

    /// <summary>
    /// Builds a seeded stream for each scenario and seed, and writes one manifest row for each
    /// probe document and each incoming document. Each incoming row is tagged with the cycle that
    /// will consume it.
    /// </summary>
    private static Dictionary<(BenchmarkSamplingScenario Scenario, int Seed), BenchmarkDocumentStream> BuildStreams(
        ClassificationBenchmarkDefinition benchmark,
        IReadOnlyList<string> labels,
        IReadOnlyList<BenchmarkOcrDocument> documents,
        ICollection<BenchmarkStreamRecord> manifest)
    {
        var results = new Dictionary<(BenchmarkSamplingScenario, int), BenchmarkDocumentStream>();
        // Counts how many incoming documents all cycles need. For example, InitialBatchSize 20,
        // SubsequentBatchSize 10 and 3 cycles give 20 + 2 × 10 = 40.
        var total = benchmark.InitialBatchSize + ((benchmark.Cycles - 1) * benchmark.SubsequentBatchSize);

        foreach (var scenario in benchmark.SamplingScenarios)
        foreach (var seed in benchmark.Seeds)
        {
            // The seed makes the draw reproducible, so the same seed and scenario select the same
            // probe and incoming documents.
            var stream = BenchmarkStreamBuilder.Build(
                documents,
                labels,
                seed,
                benchmark.ProbeSize,
                total,
                scenario);
            results[(scenario, seed)] = stream;
            // Lower-cased scenario names go into the manifest rows, while other records use the
            // enum name unchanged.
            var scenarioName = scenario.ToString().ToLowerInvariant();

            foreach (var document in stream.Probe)
                manifest.Add(ToManifest(scenarioName, seed, "probe", null, document));

            // This replays the same offsets that RunStream uses. With 20/10/3, cycle 1 takes items
            // 0–19, cycle 2 takes 20–29 and cycle 3 takes 30–39. Skip/Take returns fewer items
            // when the stream is shorter.
            var offset = 0;
            for (var cycle = 1; cycle <= benchmark.Cycles; cycle++)
            {
                var count = cycle == 1 ? benchmark.InitialBatchSize : benchmark.SubsequentBatchSize;
                foreach (var source in stream.Incoming.Skip(offset).Take(count))
                    manifest.Add(ToManifest(scenarioName, seed, "incoming", cycle, source));
                offset += count;
            }
        }

        return results;
    }

    /// <summary>
    /// Executes one variant/scenario/seed stream. The model is created or loaded, saved as
    /// "initial", then each cycle runs incoming, feedback, learning, save and probe. Finally the
    /// model is saved as "final" and registered as an artifact.
    /// </summary>
    private static void RunStream(
        CoreSettings settings,
        TestSuiteDefinition definition,
        ClassificationBenchmarkContext context,
        BenchmarkRuntimeVariant variant,
        BenchmarkSamplingScenario scenario,
        int seed,
        BenchmarkDocumentStream stream,
        ClassificationBenchmarkResult result,
        ContentMatchClassifierVoteCache classifierVoteCache,
        IProgress<ProgressMessage> progress,
        CancellationToken cancellationToken)
    {
        var benchmark = definition.Benchmark;

        // Models are stored under models/variant/scenario/seed, so each run triple has its own
        // folder.
        var seedFolder = Path.Combine(result.OutputFolder, "models", variant.ToString(), scenario.ToString(), seed.ToString());
        // Snapshot start loads a saved model, so its own labels and thresholds replace the catalog
        // labels and the calibration options built from the definition. Otherwise a new model
        // starts from the catalog labels and threshold options.
        var adaptiveLexicalModel = benchmark.ModelStart == BenchmarkModelStart.Snapshot
            ? AdaptiveLexicalModel.Load(
                benchmark.ModelSnapshotPath!,
                context.CatalogPath,
                benchmark.AdaptiveLexicalReplayEpochs,
                benchmark.AdaptiveLexicalAggressiveness)
            : new AdaptiveLexicalModel(
                context.CatalogLabels,
                context.CatalogPath,
                CreateThresholdOptions(benchmark),
                null,
                benchmark.AdaptiveLexicalReplayEpochs,
                benchmark.AdaptiveLexicalAggressiveness);
        // The "initial" save records the state before any feedback, as a baseline for the cycle
        // folders.
        Directory.CreateDirectory(seedFolder);
        adaptiveLexicalModel.Save(Path.Combine(seedFolder, "initial"));

        // Tracks the offset into Incoming and advances by the nominal batch size, matching the
        // manifest offsets in BuildStreams.
        var evaluated = 0;
        for (var cycle = 1; cycle <= benchmark.Cycles; cycle++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var count = cycle == 1 ? benchmark.InitialBatchSize : benchmark.SubsequentBatchSize;
            // ToArray materializes the batch once, so ExecuteFlowBatch, BuildPredictions and
            // ApplyFeedback all see the same documents.
            var incoming = stream.Incoming.Skip(evaluated).Take(count).ToArray();
            evaluated += count;

            progress.Report(new ProgressMessage(
                $"Benchmark {variant}/{scenario}/seed {seed}: cycle {cycle}/{benchmark.Cycles}",
                0,
                ProgressTypes.Normal));

            // Each model state is the one that must classify its batch. The
            // later "final" evaluation measures acquired memory after every
            // acceptable correction has been learned.
            var trainingExamplesBeforeCycle = adaptiveLexicalModel.TrainingDocumentCount;
            // Cache counters are cumulative across the whole run, so their values before the cycle
            // are captured to compute hits and misses for this cycle alone. For example, 120 hits
            // before and 150 after count as 30.
            var classifierCachedBeforeCycle = classifierVoteCache.Hits;
            var classifierComputedBeforeCycle = classifierVoteCache.Misses;
            var trainingStopwatch = Stopwatch.StartNew();
            // The incoming batch runs through the DocReview activity, so each document carries a
            // review state that ApplyFeedback can stamp.
            var incomingExecution = ExecuteFlowBatch(
                settings,
                definition,
                context,
                adaptiveLexicalModel,
                variant,
                incoming,
                context.DocReviewActivity.Id,
                classifierVoteCache,
                progress,
                cancellationToken);
            trainingStopwatch.Stop();
            // Predictions must exist before feedback, because the DocReview-required policy
            // decides stamping from RequiresUserAction.
            var incomingPredictions = BuildPredictions(variant, scenario, seed, cycle, "incoming", incoming, incomingExecution, benchmark.TopN);
            result.Predictions.AddRange(incomingPredictions);
            result.ActivityTimings.AddRange(incomingExecution.ActivityTimings.Select(timing =>
                new BenchmarkActivityTiming(variant.ToString(), scenario.ToString(), seed, cycle, "incoming", timing)));

            // Stamps review decisions into the workflow documents and returns the stamped
            // documents as training examples. This happens before the model learns, so this batch
            // was judged by the earlier state.
            var feedback = ApplyFeedback(context, benchmark.FeedbackPolicy, incoming, incomingExecution, incomingPredictions);
            // Feeds lexical confidence observations for calibration. Labels outside the catalog
            // are skipped, and each observation records whether the lexical suggestion matched
            // ExpectedLabel.
            adaptiveLexicalModel.ObservePredictions(incomingPredictions
                .Where(item => context.CatalogLabels.Contains(item.LexicalSuggestedLabel, StringComparer.Ordinal))
                .Select(item => new ConfidenceObservation(item.LexicalSuggestedLabel, item.LexicalConfidence,
                    string.Equals(item.LexicalSuggestedLabel, item.ExpectedLabel, StringComparison.Ordinal))));

            // In fusion mode the classifier acts as a peer score, so its
            // fused confidence is calibrated as well.
            if (variant == BenchmarkRuntimeVariant.ConfiguredContentMatch &&
                context.ContentMatchLocator.ClassifierFusionMode == ClassifierFusionMode.CalibratedLinear)
            {
                adaptiveLexicalModel.ObserveFusionPredictions(incomingPredictions
                    .Where(item => context.CatalogLabels.Contains(item.SuggestedLabel, StringComparer.Ordinal))
                    .Select(item => new ConfidenceObservation(item.SuggestedLabel, item.Confidence,
                        string.Equals(item.SuggestedLabel, item.ExpectedLabel, StringComparison.Ordinal))));
            }

            // The batch must now become part of every subsequently judged
            // confidence distribution, including its user acceptance or
            // correction. Replaying it again later would instead count it a
            // second time as a brand-new observation.
            var modelStopwatch = Stopwatch.StartNew();
            // Learning and saving share one stopwatch, so the recorded model time includes writing
            // the cycle folder.
            adaptiveLexicalModel.ApplyFeedback(feedback);
            // The two-digit format gives cycle-01, cycle-02 and so on, so folders sort in cycle
            // order.
            var cycleFolder = Path.Combine(seedFolder, $"cycle-{cycle:00}");
            adaptiveLexicalModel.Save(cycleFolder);
            modelStopwatch.Stop();

            // A second, non-learning evaluation with this state quantifies the
            // accuracy gained for future files and exposes catastrophic
            // forgetting on the immutable probe set.
            var probeExecution = ExecuteFlowBatch(
                settings,
                definition,
                context,
                adaptiveLexicalModel,
                variant,
                stream.Probe,
                context.ClassificationActivity.Id,
                classifierVoteCache,
                progress,
                cancellationToken);
            var probePredictions = BuildPredictions(variant, scenario, seed, cycle, "probe", stream.Probe, probeExecution, benchmark.TopN);
            result.Predictions.AddRange(probePredictions);
            result.ActivityTimings.AddRange(probeExecution.ActivityTimings.Select(timing =>
                new BenchmarkActivityTiming(variant.ToString(), scenario.ToString(), seed, cycle, "probe", timing)));

            // Checked after the probe run but only against incoming predictions. It throws, ending
            // the whole run, when a configured backend never ran.
            ValidateRequiredComponents(context.ContentMatchLocator, variant, incomingPredictions, cycle);

            // Accuracy is correct divided by batch size, with a zero guard. For example, 17
            // correct of 20 gives 0.85.
            var correct = incomingPredictions.Count(item => item.Correct);
            var probeCorrect = probePredictions.Count(item => item.Correct);
            var lexicalSeconds = incomingExecution.ActivityTimings
                .Where(item => item.ActivityType == ActivityTypes.Classification.ToString())
                .Sum(item => item.ElapsedMilliseconds) / 1000d;
            var classifierSeconds = incomingExecution.ActivityTimings
                .Where(item => item.ActivityType == ActivityTypes.Classification.ToString())
                .Sum(item => item.ElapsedMilliseconds) / 1000d;
            // One summary row per cycle. Its cache figures are this cycle's deltas, and its folder
            // points to the model saved after this cycle's feedback.
            result.Cycles.Add(new BenchmarkCycleResult(
                variant.ToString(), scenario.ToString(), seed, cycle, trainingExamplesBeforeCycle, feedback.Count,
                correct, incomingPredictions.Count - correct,
                incomingPredictions.Count(item => item.CorrectionBelowThreshold),
                incomingPredictions.Count(item => item.CorrectionAboveThreshold),
                incomingPredictions.Count(item => item.Correct && !item.IsConfident),
                incomingPredictions.Count(item => item.RequiresUserAction),
                incomingPredictions.Count == 0 ? 0 : (double)correct / incomingPredictions.Count,
                modelStopwatch.Elapsed.TotalSeconds,
                trainingStopwatch.Elapsed.TotalSeconds,
                lexicalSeconds,
                classifierSeconds,
                probePredictions.Count == 0 ? 0 : (double)probeCorrect / probePredictions.Count,
                probeCorrect,
                probePredictions.Count,
                classifierVoteCache.Hits - classifierCachedBeforeCycle,
                classifierVoteCache.Misses - classifierComputedBeforeCycle,
                cycleFolder));
        }

        // The final model equals the last cycle's state, saved again under a stable name and
        // registered in Artifacts under model-variant-scenario-seed.
        var final = Path.Combine(seedFolder, "final");
        adaptiveLexicalModel.Save(final);
        result.Artifacts[$"model-{variant}-{scenario}-{seed}"] = final;
    }

    /// <summary>
    /// Runs a workflow over the given documents up to one activity. The Content Match results it
    /// observes are collected through an execution scope bound to the supplied model.
    /// </summary>
    private static BatchExecutionResult ExecuteFlowBatch(
        CoreSettings settings,
        TestSuiteDefinition definition,
        ClassificationBenchmarkContext context,
        AdaptiveLexicalModel model,
        BenchmarkRuntimeVariant variant,
        IReadOnlyList<BenchmarkOcrDocument> documents,
        Guid stopAfterActivityId,
        ContentMatchClassifierVoteCache classifierVoteCache,
        IProgress<ProgressMessage> progress,
        CancellationToken cancellationToken)
    {
        // An empty batch returns empty collections without starting the workflow, so the probe or
        // incoming steps can still proceed when a stream is short.
        if (documents.Count == 0)
            return new BatchExecutionResult(
                Array.Empty<TestSuiteDocumentResult>(),
                Array.Empty<ContentMatchLocatorResult>(),
                Array.Empty<WorkflowTestActivityTiming>());

        // The flow runs up to the given activity; connector side effects
        // remain disabled.
        var flowDefinition = new TestSuiteDefinition
        {
            Mode = TestSuiteMode.Flow,
            WorkflowId = definition.WorkflowId,
            WorkflowName = definition.WorkflowName,
            WorkingFolder = definition.WorkingFolder,
            Flow = new TestSuiteFlowDefinition
            {
                StartActivityId = definition.Flow.StartActivityId,
                StopAfterActivityId = stopAfterActivityId,
                ClassificationActivityId = definition.Flow.ClassificationActivityId,
                DocReviewActivityId = definition.Flow.DocReviewActivityId,
                ExcludedActivityIds = definition.Flow.ExcludedActivityIds.ToList(),
                ExcludedActivityNames = definition.Flow.ExcludedActivityNames.ToList(),
                RunSideEffectActivities = false
            },
            Source = new TestSuiteSourceDefinition
            {
                RootFolder = definition.Source.RootFolder,
                DocumentFiles = documents.Select(item => item.Source.Path).ToList(),
                FileExtensions = definition.Source.FileExtensions.ToList(),
                OcrCachePolicy = OcrCachePolicy.Reuse,
                SaveOcrSidecars = false
            }
        };

        // The scope's callback may append while the runner works, so both the appends and the
        // later snapshot take the same lock.
        var observedResults = new List<ContentMatchLocatorResult>();
        var observedResultsLock = new object();
        // The scope binds the model, the lexical-only flag derived from the variant, the callback
        // and the shared vote cache. The using declaration disposes it when the method returns,
        // after the snapshot is taken.
        using var execution = new ContentMatchExecutionScope(
            model,
            variant == BenchmarkRuntimeVariant.LexicalOnly,
            results =>
            {
                lock (observedResultsLock)
                    observedResults.AddRange(results);
            },
            classifierVoteCache);

        // A nested TestSuiteRunner performs the actual flow run with the cloned definition. OCR is
        // reused from the cache and no sidecars are saved.
        var testResult = new TestSuiteRunner().Run(settings, flowDefinition, progress, cancellationToken);

        // The snapshot is copied under the lock, so the returned array is detached from the list
        // the callback fills.
        ContentMatchLocatorResult[] snapshotResults;
        lock (observedResultsLock)
            snapshotResults = observedResults.ToArray();

        return new BatchExecutionResult(
            testResult.Documents,
            snapshotResults,
            testResult.ActivityTimings);
    }

    /// <summary>
    /// Turns flow results into one prediction record per document. Each result is mapped back to
    /// its stream source by full path, and the Content Match candidates produced for that exact
    /// document object are attached.
    /// </summary>
    private static List<BenchmarkPredictionRecord> BuildPredictions(
        BenchmarkRuntimeVariant variant,
        BenchmarkSamplingScenario scenario,
        int seed,
        int cycle,
        string set,
        IReadOnlyList<BenchmarkOcrDocument> sources,
        BatchExecutionResult execution,
        int topN)
    {
        // Keys are full paths compared case-insensitively. Two sources resolving to the same path
        // make ToDictionary throw.
        var sourceDictionary = sources.ToDictionary(item => Path.GetFullPath(item.Source.Path), StringComparer.OrdinalIgnoreCase);
        var results = new List<BenchmarkPredictionRecord>(sources.Count);

        foreach (var flowResult in execution.Documents)
        {
            var document = flowResult.Document ?? throw new InvalidOperationException($"Flow result for '{flowResult.FileName}' contains no workflow document.");
            var sourcePath = document.Media.FirstOrDefault()?.FileNameUnmodified;
            if (string.IsNullOrWhiteSpace(sourcePath) || !sourceDictionary.TryGetValue(Path.GetFullPath(sourcePath), out var source))
                throw new InvalidOperationException($"Cannot map flow result '{flowResult.FileName}' back to the benchmark stream.");

            // Candidates are matched by object identity, not by name, and keep their observed
            // order. At most topN are kept, and the first one is treated as the top result.
            var candidates = execution.LocatorResults
                .Where(item => ReferenceEquals(item.Document, document))
                .Take(topN)
                .ToArray();
            var top = candidates.FirstOrDefault();
            var selectedType = ResolveSelectedType(document);
            // Without a Content Match candidate, both labels fall back to the type selected in the
            // workflow document.
            var expectedType = top?.Type ?? selectedType;
            var predictedType = expectedType;
            // Uses the top score, or else the document's percent confidence divided by 100, then
            // clamps to [0,1]. For example, ClassificationConf 87 gives 0.87.
            var confidence = Math.Clamp(top?.ConfidenceScore ?? document.ClassificationConf / 100d, 0, 1);
            var decision = top is null
                ? new ConfidenceDecision(expectedType, confidence, null, false, "unavailable", 0, 0, null, null)
                : new ConfidenceDecision(
                    expectedType,
                    confidence,
                    top.ConfidenceThreshold,
                    top.IsConfident,
                    top.ConfidenceThresholdSource,
                    top.ConfidenceCalibrationObservations);

            // Correctness is an ordinal comparison with the canonical label from the source, so
            // case differences count as errors.
            var correct = string.Equals(predictedType, source.Source.CanonicalLabel, StringComparison.Ordinal);
            // A document needs user action when it is wrong or not confident. Of the two error
            // flags passed below, "below threshold" is wrong and not confident, and "above
            // threshold" is wrong but confident.
            var requiresUserAction = !correct || !decision.IsConfident;
            // When there is no candidate, a fixed placeholder marks every component as unused and
            // escalation as needed, with an explanatory reason.
            var components = top is null
                ? new BenchmarkComponentUsage("none", false, false, "none", false, false, "none", false, "none", true,
                    "Content Match returned no candidates.", string.Empty, 0, false, false, false, false, null,
                    "unavailable", 0, null, null, false)
                : new BenchmarkComponentUsage(
                    top.LexicalBackendUsed,
                    top.AdaptiveLexicalUsed,
                    top.EmbeddingUsed,
                    top.EmbeddingBackendUsed,
                    top.ClassifierUsed,
                    top.RerankUsed,
                    top.RerankBackendUsed,
                    top.LlmUsed,
                    top.LlmBackendUsed,
                    top.NeedsEscalation,
                    BuildFallbackReason(top),
                    top.ClassifierTopLabel,
                    top.ClassifierConfidence,
                    top.ClassifierIsConfident,
                    top.ClassifierAbstained,
                    top.ClassifierAgreement,
                    top.ClassifierSelected,
                    top.ClassifierSelectionThreshold,
                    top.ClassifierSelectionThresholdSource,
                    top.LexicalMaturityObservations,
                    top.LexicalMaturityPrecision,
                    top.LexicalMaturityPrecisionLowerBound,
                    top.LexicalMature);
            // Sums the classification activity time for the whole batch and divides it by the
            // document count. Math.Max keeps the divisor at least 1.
            var averageDocumentSeconds = execution.ActivityTimings
                .Where(timing => timing.ActivityType == ActivityTypes.Classification.ToString())
                .Sum(timing => timing.ElapsedMilliseconds) / Math.Max(1, execution.Documents.Count);

            results.Add(new BenchmarkPredictionRecord(
                variant.ToString(), scenario.ToString(), seed, cycle, set, source.Source.RelativePath,
                source.Source.CanonicalLabel, predictedType, expectedType, selectedType,
                top?.LexicalTopLabel ?? string.Empty,
                Math.Clamp(top?.LexicalConfidence ?? 0, 0, 1),
                top?.LexicalIsConfident ?? false,
                confidence, decision.Threshold,
                decision.ThresholdSource, decision.IsConfident, correct, requiresUserAction,
                !correct && !decision.IsConfident,
                !correct && decision.IsConfident,
                averageDocumentSeconds,
                components,
                candidates.Select(candidate => new BenchmarkRankedCandidate(
                    candidate.Type,
                    candidate.Confidence / 100d,
                    candidate.LexicalScore,
                    candidate.EmbeddingScore,
                    candidate.ClassifierScore,
                    candidate.RerankScore,
                    candidate.FusedScore)).ToArray()));
        }

        return results;
    }

    /// <summary>
    /// Stamps the review classification for each qualifying document and returns matching training
    /// examples built from the source text, layout and canonical label.
    /// </summary>
    private static List<AdaptiveLexicalTrainingDocument> ApplyFeedback(
        ClassificationBenchmarkContext context,
        BenchmarkFeedbackPolicy feedbackPolicy,
        IReadOnlyList<BenchmarkOcrDocument> sources,
        BatchExecutionResult execution,
        IReadOnlyList<BenchmarkPredictionRecord> predictions)
    {
        // Keyed by RelativePath, case-insensitive. Duplicate relative paths in one batch make
        // ToDictionary throw.
        var predictionByPath = predictions.ToDictionary(item => item.RelativePath, StringComparer.OrdinalIgnoreCase);
        var training = new List<AdaptiveLexicalTrainingDocument>();

        foreach (var flowResult in execution.Documents)
        {
            var document = flowResult.Document!;
            // Assumes that every flow document has a document and at least one media entry.
            // First() throws if no source matches its full path.
            var sourcePath = Path.GetFullPath(document.Media[0].FileNameUnmodified);
            var source = sources.First(item => Path.GetFullPath(item.Source.Path).Equals(sourcePath, StringComparison.OrdinalIgnoreCase));
            // The indexer throws when a source has no prediction, so predictions must come from
            // the same batch.
            var prediction = predictionByPath[source.Source.RelativePath];

            // Under the DocReview-required policy only documents that DocReview
            // flags as invalid or that need user action are stamped.
            var documentHandledByDocReview = !document.IsDocReviewValid || prediction.RequiresUserAction;
            if (feedbackPolicy == BenchmarkFeedbackPolicy.DocReviewRequiredOnly && !documentHandledByDocReview)
                continue;

            // The label must exist in the classification settings, ignoring case, or First()
            // throws.
            var documentType = context.ClassificationSettings.DocumentTypesAll.First(type =>
                type.Name.Equals(source.Source.CanonicalLabel, StringComparison.OrdinalIgnoreCase));
            // Uses the first type group linked to the classification settings, matched either by
            // its settings id or by its own id.
            var group = context.DocReviewSettings.TypeGroups.First(group =>
                group.ClassificationSettingsId == context.ClassificationSettings.Id ||
                group.Id == context.ClassificationSettings.Id);

            // This is the stamp normally written when a reviewer explicitly
            // confirms and classifies a document.
            DocReviewClassificationService.ApplyUserClassification(document, documentType, group, true, true,
                context.DocReviewSettings);

            // Training examples are added only for stamped documents, so the count returned here
            // is the feedback count recorded for the cycle.
            training.Add(new AdaptiveLexicalTrainingDocument(
                source.ContentId,
                source.Source.Path,
                source.Source.CanonicalLabel,
                source.Text,
                source.Layout));
        }

        return training;
    }

    /// <summary>
    /// Prefers the first classified DocReview selection with a name. Otherwise it takes the first
    /// document type whose id differs from the fixed GUID, and otherwise returns "Unclassified".
    /// </summary>
    private static string ResolveSelectedType(WorkflowDocument document)
    {
        // Unclassified selections are skipped, so a reviewer's classified choice wins over the
        // workflow's type list.
        var selected = document.DocumentReviewTypeSelections.FirstOrDefault(item => !item.IsUnclassified);
        if (!string.IsNullOrWhiteSpace(selected?.DocumentTypeName))
            return selected.DocumentTypeName;

        // Returns "Unclassified" when the list is empty or holds only the excluded id.
        return document.DocumentTypes
            .FirstOrDefault(type => type.Id != Guid.Parse("11111111-1111-1111-1111-111111111111"))?.Name
            ?? "Unclassified";
    }

    /// <summary>
    /// Reconstructs, from auditable component states, why a result needed user
    /// review. Do not scrape localized log text: component state is canonical.
    /// </summary>
    private static string? BuildFallbackReason(ContentMatchLocatorResult top)
    {
        // For example, a result without a reranker that needs escalation but skipped the LLM gives
        // "reranker unavailable/off; LLM escalation unavailable/off". All components present gives
        // null.
        var reasons = new List<string>();
        if (!top.EmbeddingUsed) reasons.Add("embedding unavailable/off");
        if (!top.ClassifierUsed) reasons.Add("classifier vote unavailable/off");
        if (!top.RerankUsed) reasons.Add("reranker unavailable/off");
        if (top.NeedsEscalation && !top.LlmUsed) reasons.Add("LLM escalation unavailable/off");
        return reasons.Count == 0 ? null : string.Join("; ", reasons);
    }

    /// <summary>
    /// Proves, in report data rather than logs, that each configured backend
    /// was not silently treated as optional.
    /// </summary>
    private static void ValidateRequiredComponents(
        ContentMatchLocator locator,
        BenchmarkRuntimeVariant variant,
        IReadOnlyList<BenchmarkPredictionRecord> predictions,
        int cycle)
    {
        // Checked only for the configured variant in cycle 1, so one check per stream covers each
        // backend.
        if (variant != BenchmarkRuntimeVariant.ConfiguredContentMatch || cycle != 1)
            return;

        // Only Onnx and Ollama embedding modes are enforced. The check fails when no prediction in
        // the batch used embeddings.
        if (locator.EmbeddingBackend is EmbeddingBackendMode.Onnx or EmbeddingBackendMode.Ollama &&
            predictions.All(item => !item.Components.EmbeddingUsed))
            throw new InvalidOperationException($"Configured mandatory embedding backend '{locator.EmbeddingBackend}' did not run.");

        if (locator.RerankBackend != RerankBackendMode.None &&
            predictions.All(item => !item.Components.RerankUsed))
            throw new InvalidOperationException($"Configured mandatory reranker backend '{locator.RerankBackend}' did not run.");

        // The LLM is only required when some document escalated. It fails when none of the
        // escalated documents was handled by the LLM.
        if (locator.LlmBackend != LlmBackendMode.None &&
            predictions.Any(item => item.Components.NeedsEscalation) &&
            predictions.Where(item => item.Components.NeedsEscalation).All(item => !item.Components.LlmUsed))
            throw new InvalidOperationException($"Configured LLM backend '{locator.LlmBackend}' did not handle an escalated document.");
    }

    /// <summary>
    /// Copies the definition's threshold settings one to one. These options are only used when the
    /// model starts fresh, not from a snapshot.
    /// </summary>
    private static ThresholdCalibrationOptions CreateThresholdOptions(ClassificationBenchmarkDefinition benchmark)
    {
        return new ThresholdCalibrationOptions
        {
            TargetPrecision = benchmark.Thresholds.TargetPrecision,
            MinimumTypeObservations = benchmark.Thresholds.MinimumTypeObservations,
            MinimumGlobalObservations = benchmark.Thresholds.MinimumGlobalObservations,
            MinimumAcceptedObservations = benchmark.Thresholds.MinimumAcceptedObservations,
            CalibrationWindow = benchmark.Thresholds.CalibrationWindow,
            UseGlobalFallback = benchmark.Thresholds.UseGlobalFallback,
            DefaultThreshold = benchmark.Thresholds.DefaultThreshold,
            ManualThresholds = benchmark.Thresholds.PerTypeThresholds
        };
    }

    /// <summary>
    /// Groups predictions by variant, scenario and seed. It adds incoming metrics over all cycles
    /// together, and probe metrics only for the highest probe cycle.
    /// </summary>
    private static void CalculateTypeMetrics(IReadOnlyList<string> labels, ClassificationBenchmarkResult result)
    {
        foreach (var group in result.Predictions.GroupBy(item => (item.Variant, item.Scenario, item.Seed)))
        {
            AddTypeMetrics(labels, result, group.Key, "incoming", null,
                group.Where(item => item.Set == "incoming").ToArray());

            // Final-probe metrics use the last probe cycle of each stream.
            var finalProbeCycle = group.Where(item => item.Set == "probe").Max(item => (int?)item.Cycle);
            // The nullable Max yields null when a group has no probe rows, which skips final-probe
            // metrics instead of throwing on an empty sequence.
            if (finalProbeCycle is not null)
                AddTypeMetrics(labels, result, group.Key, "final-probe", finalProbeCycle,
                    group.Where(item => item.Set == "probe" && item.Cycle == finalProbeCycle).ToArray());
        }
    }

    /// <summary>
    /// Adds one row per catalog label, including labels with no examples, which get zeros.
    /// </summary>
    private static void AddTypeMetrics(
        IReadOnlyList<string> labels,
        ClassificationBenchmarkResult result,
        (string Variant, string Scenario, int Seed) key,
        string set,
        int? cycle,
        IReadOnlyList<BenchmarkPredictionRecord> predictions)
    {
        foreach (var label in labels)
        {
            // Counts are computed by comparing ExpectedLabel and PredictedLabel with ordinal
            // equality.
            var truePositive = predictions.Count(item => item.ExpectedLabel == label && item.PredictedLabel == label);
            var falsePositive = predictions.Count(item => item.ExpectedLabel != label && item.PredictedLabel == label);
            var falseNegative = predictions.Count(item => item.ExpectedLabel == label && item.PredictedLabel != label);
            // The zero guards return 0 instead of NaN. For example, TP 8, FP 2 and FN 4 give
            // precision 0.8 and recall 0.667.
            var precision = truePositive + falsePositive == 0 ? 0 : (double)truePositive / (truePositive + falsePositive);
            var recall = truePositive + falseNegative == 0 ? 0 : (double)truePositive / (truePositive + falseNegative);
            // Harmonic mean: with 0.8 and 0.667, F1 is 2 × 0.8 × 0.667 / 1.467 ≈ 0.727. The
            // support passed below is TP + FN, here 12.
            var f1 = precision + recall == 0 ? 0 : 2 * precision * recall / (precision + recall);
            result.TypeMetrics.Add(new BenchmarkTypeMetric(
                key.Variant, key.Scenario, key.Seed, set, cycle, label,
                truePositive + falseNegative, precision, recall, f1));
        }
    }

    /// <summary>
    /// Collects gate failures rather than throwing, so every breach is reported. GatesPassed is
    /// true only when the list stays empty.
    /// </summary>
    private static void EvaluateGates(BenchmarkAcceptanceDefinition acceptance, ClassificationBenchmarkResult result)
    {
        // Adds one failure per cycle whose recorded training time exceeds the limit.
        foreach (var cycle in result.Cycles.Where(item => item.TrainingSeconds > acceptance.MaximumTrainingSeconds))
            result.GateFailures.Add($"Training exceeded {acceptance.MaximumTrainingSeconds:0.###}s in {cycle.Variant}/{cycle.Scenario}/seed {cycle.Seed}/cycle {cycle.Cycle}: {cycle.TrainingSeconds:0.###}s.");

        // Selects each stream's last-cycle probe rows. Here they only decide which source of
        // accuracy is used below.
        var finalPredictions = result.Predictions
            .Where(item => item.Set == "probe")
            .GroupBy(item => (item.Variant, item.Scenario, item.Seed))
            .SelectMany(group => group.Where(item => item.Cycle == group.Max(value => value.Cycle)))
            .ToArray();
        // With no probe rows, this averages the incoming accuracy of all cycles numbered with the
        // highest cycle, with 0 for none. Otherwise it uses the result's final probe accuracy.
        var finalAccuracy = finalPredictions.Length == 0
            ? result.Cycles.Where(item => item.Cycle == result.Cycles.Max(value => value.Cycle)).Select(item => item.Accuracy).DefaultIfEmpty(0).Average()
            : result.FinalProbeAccuracy;
        if (acceptance.MinimumAccuracy.HasValue && finalAccuracy < acceptance.MinimumAccuracy.Value)
            result.GateFailures.Add($"Final probe accuracy {finalAccuracy:P2} is below {acceptance.MinimumAccuracy.Value:P2}.");

        // Corrections above threshold are wrong but confident predictions, compared against the
        // optional limit.
        var confidentErrors = result.CorrectionsAboveThreshold;
        if (acceptance.MaximumConfidentErrors.HasValue && confidentErrors > acceptance.MaximumConfidentErrors.Value)
            result.GateFailures.Add($"Confident errors {confidentErrors} exceed {acceptance.MaximumConfidentErrors.Value}.");

        // Set only after all three gates have appended their failures.
        result.GatesPassed = result.GateFailures.Count == 0;
    }

    /// <summary>
    /// An explicit folder is used as given. The default is test-suite-results/yyyyMMdd-HHmmss in
    /// UTC, so runs in the same second share a folder.
    /// </summary>
    private static string ResolveOutputFolder(TestSuiteDefinition definition)
    {
        return Path.GetFullPath(string.IsNullOrWhiteSpace(definition.OutputFolder)
            ? Path.Combine(Environment.CurrentDirectory, "test-suite-results", DateTime.UtcNow.ToString("yyyyMMdd-HHmmss"))
            : definition.OutputFolder);
    }

    /// <summary>
    /// Builds one manifest row, with the content id, relative path and canonical label taken from
    /// the document.
    /// </summary>
    private static BenchmarkStreamRecord ToManifest(
        string scenario,
        int seed,
        string set,
        int? cycle,
        BenchmarkOcrDocument document)
    {
        return new BenchmarkStreamRecord(
            scenario,
            seed,
            set,
            cycle,
            document.ContentId,
            document.Source.RelativePath,
            document.Source.CanonicalLabel);
    }

    /// <summary>
    /// Groups the flow document results, the observed Content Match results and the activity
    /// timings of one batch, so the predictions and feedback read the same execution.
    /// </summary>
    private sealed record BatchExecutionResult(
        IReadOnlyList<TestSuiteDocumentResult> Documents,
        IReadOnlyList<ContentMatchLocatorResult> LocatorResults,
        IReadOnlyList<WorkflowTestActivityTiming> ActivityTimings);
}
