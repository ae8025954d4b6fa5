/*
 * Replays recorded benchmark prediction streams through a fresh adaptive lexical model for every
 * pairing of stream and candidate setting, and scores each candidate. It first checks the value
 * grids and builds the candidates from them, then groups records into streams by variant, scenario
 * and seed. Within a stream, each incoming cycle is predicted in full, then confidence
 * observations and training feedback are applied. After the last incoming cycle, the highest probe
 * cycle is scored. Documents come from OCR sidecars listed in an audit file and are cached by path
 * across all runs. When parity is verified, the baseline candidate's outputs are compared with the
 * recorded ones, and the call throws if mismatches exceed a small tolerance.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Activities.Extraction.Settings.Bert;
using Brateria.Enterprise.ContentMatching;

namespace Brateria.Enterprise.TestSuite;

/// <summary>
/// Replays one deterministic adaptive lexical learner over the immutable incoming and final streams.
/// Candidate learner/page-encoding settings are observed strictly in recorded document order.
/// </summary>
public static class AdaptiveLexicalAggressivenessEvaluator
{
    /// <summary>
    /// A classifier top label replaces the lexical prediction when its confidence reaches 0.60
    /// while lexical reliability is still immature, or 0.85 once it is mature.
    /// </summary>
    private const double ClassifierColdStartThreshold = 0.60;
    private const double ClassifierMatureLexicalThreshold = 0.85;
    /// <summary>
    /// A configured decision counts as confident only at or above this classifier confidence, and
    /// only when the classifier and lexical labels agree.
    /// </summary>
    private const double ClassifierAgreementThreshold = 0.98;
    /// <summary>
    /// Lexical reliability is mature only with at least this many observations and a precision
    /// lower bound at or above 0.60, computed with the z-score below.
    /// </summary>
    private const int LexicalMaturityMinimumObservations = 10;
    private const double LexicalMaturityMinimumPrecisionLowerBound = 0.60;
    private const double LexicalMaturityPrecisionZScore = 1.2815515655446004; // 90% confidence
    /// <summary>
    /// These four values and an unweighted model make up the baseline candidate. Each supplied grid
    /// must contain its baseline value so that the baseline can be compared with the recorded run.
    /// </summary>
    private const double BaselineAggressiveness = 0.5;
    private const int BaselineReplayEpochs = 5;
    private const double BaselineCharacterNgramWeight = 0.15;
    private const double BaselineLayoutScale = 1.0;

    /// <summary>
    /// Throws on missing files, empty page selection, a non-positive step, out-of-range grid
    /// values, a grid without its baseline value, no streams, too few catalog labels, or parity
    /// mismatches above tolerance. Otherwise it returns one aggregated result per candidate.
    /// </summary>
    public static AdaptiveLexicalAggressivenessResult Evaluate(
        IReadOnlyList<BenchmarkPredictionRecord> predictions,
        IReadOnlyList<double> aggressivenessValues,
        string catalogPath,
        string ocrAuditPath,
        string searchablePages = "1-5",
        int pageStep = 1,
        bool includeClassWeighted = false,
        IReadOnlyList<int>? replayEpochValues = null,
        IReadOnlyList<double>? characterWeightValues = null,
        IReadOnlyList<double>? layoutScaleValues = null,
        bool verifyBaselineParity = true)
    {
        ArgumentNullException.ThrowIfNull(predictions);
        ArgumentNullException.ThrowIfNull(aggressivenessValues);
        if (!File.Exists(catalogPath))
        {
            throw new FileNotFoundException("Catalog not found.", catalogPath);
        }

        if (!File.Exists(ocrAuditPath))
        {
            throw new FileNotFoundException("OCR audit not found.", ocrAuditPath);
        }

        if (string.IsNullOrWhiteSpace(searchablePages))
        {
            throw new ArgumentException("Searchable pages cannot be empty.", nameof(searchablePages));
        }

        if (pageStep < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(pageStep));
        }

        // Values are de-duplicated and sorted, and each must lie in (0, 10]. For example, [1, 0.5,
        // 0.5] becomes [0.5, 1].
        var values = aggressivenessValues.Distinct().Order().ToArray();
        if (values.Length == 0 || values.Any(value =>
            !double.IsFinite(value) || value <= 0 || value > 10))
        {
            throw new ArgumentException(
                "Aggressiveness values must be finite, greater than zero and at most 10.",
                nameof(aggressivenessValues));
        }
        // Equality is tested with a 1e-12 tolerance, the same one used by IsBaseline and by result
        // matching further down.
        if (!values.Any(value => Math.Abs(value - BaselineAggressiveness) < 0.000000000001))
        {
            throw new ArgumentException(
                "Include C=0.5 so exact baseline parity can be verified.",
                nameof(aggressivenessValues));
        }

        // A null grid means only the baseline of 5 epochs. Each epoch count must be from 1 to 20
        // inclusive.
        var epochs = (replayEpochValues ?? [BaselineReplayEpochs]).Distinct().Order().ToArray();
        if (epochs.Length == 0 || epochs.Any(value => value is < 1 or > 20))
        {
            throw new ArgumentException(
                "Replay epochs must be between 1 and 20.",
                nameof(replayEpochValues));
        }
        if (!epochs.Contains(BaselineReplayEpochs))
        {
            throw new ArgumentException(
                "Include 5 replay epochs so exact baseline parity can be verified.",
                nameof(replayEpochValues));
        }

        // Zero is allowed here, unlike aggressiveness, so the character n-gram contribution can be
        // switched off entirely.
        var characterWeights = (characterWeightValues ?? [BaselineCharacterNgramWeight]).Distinct().Order().ToArray();
        if (characterWeights.Length == 0 || characterWeights.Any(value =>
            !double.IsFinite(value) || value < 0 || value > 4))
        {
            throw new ArgumentException(
                "Character n-gram weights must be finite and between 0 and 4.",
                nameof(characterWeightValues));
        }
        if (!characterWeights.Any(value =>
            Math.Abs(value - BaselineCharacterNgramWeight) < 0.000000000001))
        {
            throw new ArgumentException(
                "Include character n-gram weight 0.15 so exact baseline parity can be verified.",
                nameof(characterWeightValues));
        }

        var layoutScales = (layoutScaleValues ?? [BaselineLayoutScale]).Distinct().Order().ToArray();
        if (layoutScales.Length == 0 || layoutScales.Any(value =>
            !double.IsFinite(value) || value < 0 || value > 4))
        {
            throw new ArgumentException(
                "Layout scales must be finite and between 0 and 4.",
                nameof(layoutScaleValues));
        }
        if (!layoutScales.Any(value => Math.Abs(value - BaselineLayoutScale) < 0.000000000001))
        {
            throw new ArgumentException(
                "Include layout scale 1 so exact baseline parity can be verified.",
                nameof(layoutScaleValues));
        }

        // Candidates are the Cartesian product of the four grids, all unweighted. For example, 2
        // aggressiveness values and one value in each other grid give 2 candidates. The optional
        // class-weighted candidate reuses the baseline values but is excluded by IsBaseline. The
        // sort fixes the replay order.
        var candidates = values.SelectMany(value => epochs.SelectMany(epoch => characterWeights.SelectMany(characterWeight => layoutScales.Select(layoutScale => new CandidateConfiguration(
            value,
            epoch,
            characterWeight,
            layoutScale,
            ClassWeighted: false)))))
            .Concat(includeClassWeighted
                ? [new CandidateConfiguration(
                    BaselineAggressiveness,
                    BaselineReplayEpochs,
                    BaselineCharacterNgramWeight,
                    BaselineLayoutScale,
                    ClassWeighted: true)]
                : [])
            .Distinct()
            .OrderBy(item => item.Aggressiveness)
            .ThenBy(item => item.ReplayEpochs)
            .ThenBy(item => item.CharacterNgramWeight)
            .ThenBy(item => item.LayoutScale)
            .ThenBy(item => item.ClassWeighted)
            .ToArray();
        // Each stream is keyed by variant, scenario and seed. Streams are sorted ordinally so
        // replay and output order do not depend on input order.
        var streams = predictions.GroupBy(item => (item.Variant, item.Scenario, item.Seed))
            .OrderBy(group => group.Key.Variant, StringComparer.Ordinal)
            .ThenBy(group => group.Key.Scenario, StringComparer.Ordinal)
            .ThenBy(group => group.Key.Seed)
            .ToArray();
        if (streams.Length == 0)
        {
            throw new InvalidDataException("No prediction streams were found.");
        }

        // Labels keep catalog order and are limited to labels that occur as expected labels.
        // MacroF1 averages over exactly this list.
        var expectedLabels = predictions.Select(item => item.ExpectedLabel).Distinct(StringComparer.Ordinal)
            .ToHashSet(StringComparer.Ordinal);
        var labels = LocalCatalog.ReadDefinitions(catalogPath).Select(item => item.Id)
            .Where(expectedLabels.Contains).ToArray();
        if (labels.Length < 2)
        {
            throw new InvalidDataException("At least two golden labels are required.");
        }
        // Because labels is filtered from the catalog, any expected label missing from it is
        // absent from the catalog.
        if (expectedLabels.FirstOrDefault(label => !labels.Contains(label, StringComparer.Ordinal)) is { } missingLabel)
        {
            throw new InvalidDataException($"Golden label '{missingLabel}' is not present in the configured catalog.");
        }

        var audit = LoadOcrAudit(ocrAuditPath);
        // The cache is keyed by normalized path, ignoring case, and is shared by all streams and
        // candidates, so each sidecar is decoded and hashed once.
        var documentCache = new Dictionary<string, CachedDocument>(StringComparer.OrdinalIgnoreCase);

        // Resolves a record path through the audit and loads it on first use. A path not in the
        // audit throws instead of being skipped.
        CachedDocument LoadCachedDocument(string relativePath)
        {
            var key = NormalizePath(relativePath);
            if (documentCache.TryGetValue(key, out var cached))
            {
                return cached;
            }

            if (!audit.TryGetValue(key, out var auditDocument))
            {
                throw new InvalidDataException($"OCR audit does not contain '{relativePath}'.");
            }

            // The content id is checked only when parity is verified, so page settings that differ
            // from the recorded ones are accepted only in the experiment mode.
            cached = LoadDocument(auditDocument, relativePath, searchablePages, pageStep, verifyBaselineParity);
            documentCache[key] = cached;
            return cached;
        }

        // Pairs the cached text and layout with the record's expected label for training feedback.
        AdaptiveLexicalTrainingDocument LoadTrainingDocument(BenchmarkPredictionRecord item)
        {
            var document = LoadCachedDocument(item.RelativePath);
            return new AdaptiveLexicalTrainingDocument(document.ContentId, item.RelativePath, item.ExpectedLabel,
                document.Text, document.Layout);
        }

        var streamResults = new List<AdaptiveLexicalAggressivenessStreamResult>();
        // These per-candidate accumulators use the configuration record struct as key, so lookups
        // rely on its value equality.
        var evaluated = candidates.ToDictionary(
            configuration => configuration,
            _ => new List<(string Expected, string Predicted, bool Final)>());
        var configuredEvaluated = candidates.ToDictionary(
            configuration => configuration,
            _ => new List<ConfiguredEvaluation>());
        var decisions = candidates.ToDictionary(
            configuration => configuration,
            _ => new List<AdaptiveLexicalAggressivenessDecision>());
        // Parity counters rise only for the baseline candidate while verification is on, so they
        // stay zero otherwise.
        var parityComparisons = 0;
        var parityLabelMismatches = 0;
        var configuredParityComparisons = 0;
        var parityMismatches = 0;
        var configuredLabelMismatches = 0;
        var parityConfidenceMismatches = 0;
        var parityMaturityMismatches = 0;
        var parityReliabilityMismatches = 0;
        // A new model is built for every stream and candidate, so no learned state carries from
        // one stream or candidate to the next.
        foreach (var stream in streams)
        {
            foreach (var configuration in candidates)
            {
                var candidateAggressiveness = configuration.Aggressiveness;
                // The first feature option is fixed at 0.75. The character weight and layout scale
                // are narrowed to float for the feature options.
                var model = new AdaptiveLexicalModel(labels, catalogPath,
                    aggressiveness: candidateAggressiveness, trainingEpochs: configuration.ReplayEpochs,
                    classWeighted: configuration.ClassWeighted,
                    featureOptions: new LexicalFeatureOptions(
                        0.75f, (float)configuration.CharacterNgramWeight, (float)configuration.LayoutScale));
                var incomingCorrect = 0;
                var incomingCount = 0;
                var streamConfiguredEvaluations = new List<ConfiguredEvaluation>();
                var trainingSeconds = 0.0;
                var maximumTrainingSeconds = 0.0;
                var inferenceSeconds = 0.0;

                // Incoming records are replayed in ascending cycle order, and GroupBy keeps
                // recorded order within a cycle. Every document in a cycle is predicted before
                // that cycle's labels are fed back.
                foreach (var cycleGroup in stream.Where(item => item.Set.Equals("incoming", StringComparison.OrdinalIgnoreCase))
                             .GroupBy(item => item.Cycle).OrderBy(item => item.Key))
                {
                    var cycleItems = cycleGroup.ToArray();
                    foreach (var item in cycleItems)
                    {
                        var document = LoadCachedDocument(item.RelativePath);
                        // Timing starts after the cached load, so document decoding is not counted
                        // as inference time.
                        var stopwatch = Stopwatch.StartNew();
                        // The id combines the stream key, cycle and normalized path, so the same
                        // document in another stream or cycle gets a different id.
                        var prediction = model.Predict(
                            $"incoming:{stream.Key.Variant}:{stream.Key.Scenario}:{stream.Key.Seed}:{item.Cycle}:{NormalizePath(item.RelativePath)}",
                            item.RelativePath, document.Text, document.Layout);
                        var predictedLabel = prediction.Prediction.PredictedLabel;
                        stopwatch.Stop();
                        inferenceSeconds += stopwatch.Elapsed.TotalSeconds;
                        if (predictedLabel.Equals(item.ExpectedLabel, StringComparison.Ordinal))
                        {
                            incomingCorrect++;
                        }

                        incomingCount++;
                        // These raw lexical predictions, flagged as not final, feed MacroF1. The
                        // configured list below holds the policy-selected labels.
                        evaluated[configuration].Add((item.ExpectedLabel, predictedLabel, false));
                        // For content-match records that used a classifier, the selected label can
                        // be the classifier's instead of the lexical prediction.
                        var lexicalEvaluation = EvaluateConfigured(item, model, prediction, final: false);
                        streamConfiguredEvaluations.Add(lexicalEvaluation);
                        configuredEvaluated[configuration].Add(lexicalEvaluation);
                        decisions[configuration].Add(new AdaptiveLexicalAggressivenessDecision(
                            candidateAggressiveness, stream.Key.Variant, stream.Key.Scenario, stream.Key.Seed,
                            item.Cycle, "incoming", item.RelativePath, item.ExpectedLabel, predictedLabel,
                            prediction.ConfidenceDecision.IsConfident, lexicalEvaluation.Predicted,
                            lexicalEvaluation.IsConfident, configuration.ClassWeighted, configuration.ReplayEpochs,
                            configuration.CharacterNgramWeight, configuration.LayoutScale));
                        // For the baseline, the raw lexical label is compared with the recorded
                        // lexical suggestion, and the configured label and confidence with the
                        // recorded decision. Maturity and observation-count mismatches are only
                        // tallied for the error message.
                        if (verifyBaselineParity && IsBaseline(configuration))
                        {
                            parityComparisons++;
                            if (!predictedLabel.Equals(item.LexicalSuggestedLabel, StringComparison.Ordinal))
                            {
                                parityLabelMismatches++;
                            }

                            configuredParityComparisons++;
                            var labelDiffers = !lexicalEvaluation.Predicted.Equals(item.SuggestedLabel, StringComparison.Ordinal);
                            var confidenceDiffers = lexicalEvaluation.IsConfident != item.IsConfident;
                            if (labelDiffers) configuredLabelMismatches++;
                            if (confidenceDiffers) parityConfidenceMismatches++;
                            if (lexicalEvaluation.LexicalMature != item.Components.LexicalMature)
                            {
                                parityMaturityMismatches++;
                            }

                            if (lexicalEvaluation.ReliabilityObservations != item.Components.LexicalMaturityObservations)
                            {
                                parityReliabilityMismatches++;
                            }

                            if (labelDiffers || confidenceDiffers)
                            {
                                parityMismatches++;
                            }
                        }
                    }

                    // This cycle's evaluations were appended last, so TakeLast over the cycle size
                    // selects exactly them.
                    var cycleEvaluations = streamConfiguredEvaluations.TakeLast(cycleItems.Length).ToArray();
                    // For the baseline under parity, the recorded lexical suggestions and
                    // confidences are observed, and only those whose label is known. This keeps
                    // reliability state aligned with the recorded run. Other candidates observe
                    // their own replayed lexical predictions. Correctness is always judged against
                    // the expected label.
                    model.ObservePredictions(verifyBaselineParity && IsBaseline(configuration)
                        ? cycleItems.Where(item => labels.Contains(
                            item.LexicalSuggestedLabel, StringComparer.Ordinal))
                            .Select(item => new ConfidenceObservation(item.LexicalSuggestedLabel,
                                item.LexicalConfidence,
                                item.LexicalSuggestedLabel.Equals(item.ExpectedLabel, StringComparison.Ordinal)))
                        : cycleEvaluations.Select(item => new ConfidenceObservation(
                            item.LexicalPredicted, item.LexicalConfidence,
                            item.LexicalPredicted.Equals(item.Expected, StringComparison.Ordinal))));
                    // Training follows observation for the same cycle. Its cost is read from the
                    // duration that ApplyFeedback returns.
                    var trainingDocuments = cycleItems.Select(item => LoadTrainingDocument(item)).ToArray();
                    var cycleTrainingSeconds = model.ApplyFeedback(trainingDocuments)
                        .TotalSeconds;
                    trainingSeconds += cycleTrainingSeconds;
                    // The slowest single cycle is kept alongside the total.
                    maximumTrainingSeconds = Math.Max(maximumTrainingSeconds, cycleTrainingSeconds);
                }

                // Only the highest probe cycle is scored. With no probe records, finalCycle
                // defaults to 0 and usually matches nothing, which gives zero final counts and
                // accuracy 0.
                var finalCycle = stream.Where(item => item.Set.Equals("probe", StringComparison.OrdinalIgnoreCase))
                    .Select(item => item.Cycle).DefaultIfEmpty(0).Max();
                var finalProbe = stream.Where(item => item.Set.Equals("probe", StringComparison.OrdinalIgnoreCase)
                    && item.Cycle == finalCycle).ToArray();
                var finalCorrect = 0;
                var streamFinalEvaluations = new List<ConfiguredEvaluation>();
                // Probes are predicted after all incoming cycles. No observation or feedback call
                // follows them.
                foreach (var item in finalProbe)
                {
                    var document = LoadCachedDocument(item.RelativePath);
                    var stopwatch = Stopwatch.StartNew();
                    // Probe ids leave out the cycle, because only one probe cycle is scored per
                    // stream.
                    var prediction = model.Predict(
                        $"probe:{stream.Key.Variant}:{stream.Key.Scenario}:{stream.Key.Seed}:{NormalizePath(item.RelativePath)}",
                        item.RelativePath, document.Text, document.Layout);
                    var predictedLabel = prediction.Prediction.PredictedLabel;
                    stopwatch.Stop();
                    inferenceSeconds += stopwatch.Elapsed.TotalSeconds;
                    if (predictedLabel.Equals(item.ExpectedLabel, StringComparison.Ordinal))
                    {
                        finalCorrect++;
                    }

                    evaluated[configuration].Add((item.ExpectedLabel, predictedLabel, true));
                    var lexicalEvaluation = EvaluateConfigured(item, model, prediction, final: true);
                    streamFinalEvaluations.Add(lexicalEvaluation);
                    configuredEvaluated[configuration].Add(lexicalEvaluation);
                    decisions[configuration].Add(new AdaptiveLexicalAggressivenessDecision(
                        candidateAggressiveness, stream.Key.Variant, stream.Key.Scenario, stream.Key.Seed,
                        item.Cycle, "final", item.RelativePath, item.ExpectedLabel, predictedLabel,
                        prediction.ConfidenceDecision.IsConfident, lexicalEvaluation.Predicted,
                        lexicalEvaluation.IsConfident, configuration.ClassWeighted, configuration.ReplayEpochs,
                        configuration.CharacterNgramWeight, configuration.LayoutScale));
                    if (verifyBaselineParity && IsBaseline(configuration))
                    {
                        parityComparisons++;
                        if (!predictedLabel.Equals(item.LexicalSuggestedLabel, StringComparison.Ordinal))
                        {
                            parityLabelMismatches++;
                        }

                        configuredParityComparisons++;
                        var labelDiffers = !lexicalEvaluation.Predicted.Equals(item.SuggestedLabel, StringComparison.Ordinal);
                        var confidenceDiffers = lexicalEvaluation.IsConfident != item.IsConfident;
                        if (labelDiffers) configuredLabelMismatches++;
                        if (confidenceDiffers) parityConfidenceMismatches++;
                        if (lexicalEvaluation.LexicalMature != item.Components.LexicalMature)
                        {
                            parityMaturityMismatches++;
                        }

                        if (lexicalEvaluation.ReliabilityObservations != item.Components.LexicalMaturityObservations)
                        {
                            parityReliabilityMismatches++;
                        }

                        if (labelDiffers || confidenceDiffers)
                        {
                            parityMismatches++;
                        }
                    }
                }

                // One stream result is recorded for each stream and candidate pair, so every
                // candidate has exactly streams.Length results.
                streamResults.Add(new AdaptiveLexicalAggressivenessStreamResult(
                    candidateAggressiveness, stream.Key.Variant, stream.Key.Scenario, stream.Key.Seed,
                    incomingCorrect, incomingCount, Accuracy(incomingCorrect, incomingCount),
                    finalCorrect, finalProbe.Length, Accuracy(finalCorrect, finalProbe.Length),
                    SummarizeConfigured(streamConfiguredEvaluations),
                    SummarizeConfigured(streamFinalEvaluations),
                    trainingSeconds, maximumTrainingSeconds, inferenceSeconds,
                    configuration.ClassWeighted, configuration.ReplayEpochs,
                    configuration.CharacterNgramWeight, configuration.LayoutScale));
            }
        }

        if (verifyBaselineParity)
        {
            // The tolerance is max(2, ceil(0.5% of comparisons)). For example, 1000 comparisons
            // allow 5 mismatches, and 100 comparisons give ceil(0.5) = 1, raised to 2.
            var maximumParityRecords = Math.Max(2, (int)Math.Ceiling(parityComparisons * 0.005));
            if (parityLabelMismatches > maximumParityRecords)
            {
                throw new InvalidDataException(
                    $"C=0.5 replay differs from {parityLabelMismatches}/{parityComparisons} recorded lexical predictions; " +
                    $"the maximum is {maximumParityRecords}. Check OCR selection and code/model versions.");
            }

            var maximumConfiguredMismatches = Math.Max(2, (int)Math.Ceiling(configuredParityComparisons * 0.005));
            // Only records whose configured label or confidence differs count against this limit.
            // The separate tallies are reported for diagnosis.
            if (parityMismatches > maximumConfiguredMismatches)
            {
                throw new InvalidDataException(
                    $"C=0.5 configured-policy replay differs from {parityMismatches}/{configuredParityComparisons} recorded label/confidence decisions; " +
                    $"label={configuredLabelMismatches}, confidence={parityConfidenceMismatches}, " +
                    $"maturity={parityMaturityMismatches}, reliability-observations={parityReliabilityMismatches}; " +
                    $"the maximum is {maximumConfiguredMismatches}. Check the Content Match policy constants.");
            }
        }

        var candidateResults = candidates.Select(configuration =>
        {
            var value = configuration.Aggressiveness;
            // Stream results are matched back to the candidate field by field, with the same 1e-12
            // tolerance used for doubles.
            var results = streamResults.Where(item => Math.Abs(item.Aggressiveness - value) < 0.000000000001
                && item.ClassWeighted == configuration.ClassWeighted
                && item.ReplayEpochs == configuration.ReplayEpochs
                && Math.Abs(item.CharacterNgramWeight - configuration.CharacterNgramWeight) < 0.000000000001
                && Math.Abs(item.LayoutScale - configuration.LayoutScale) < 0.000000000001).ToArray();
            var candidateEvaluations = evaluated[configuration];
            var incomingEvaluations = candidateEvaluations.Where(item => !item.Final).ToArray();
            var finalEvaluations = candidateEvaluations.Where(item => item.Final).ToArray();
            // Accuracies come from counts pooled across streams. The worst-stream figures below
            // use Min, which has data because at least one stream exists.
            var incomingCorrect = results.Sum(item => item.IncomingCorrect);
            var incomingCount = results.Sum(item => item.IncomingCount);
            var finalCorrect = results.Sum(item => item.FinalCorrect);
            var finalCount = results.Sum(item => item.FinalCount);
            var configuredEvaluations = configuredEvaluated[configuration];
            var incomingConfigured = SummarizeConfigured(configuredEvaluations.Where(item => !item.Final));
            var finalConfigured = SummarizeConfigured(configuredEvaluations.Where(item => item.Final));
            return new AdaptiveLexicalAggressivenessCandidateResult(
                value,
                incomingCorrect,
                incomingCount,
                Accuracy(incomingCorrect, incomingCount),
                MacroF1(incomingEvaluations, labels),
                finalCorrect,
                finalCount,
                Accuracy(finalCorrect, finalCount),
                MacroF1(finalEvaluations, labels),
                results.Min(item => item.FinalAccuracy),
                incomingConfigured,
                finalConfigured,
                results.Min(item => item.ConfiguredFinal.Accuracy),
                results.Sum(item => item.TrainingSeconds),
                results.Max(item => item.MaximumTrainingSeconds),
                results.Sum(item => item.InferenceSeconds),
                results,
                decisions[configuration],
                configuration.ClassWeighted,
                configuration.ReplayEpochs,
                configuration.CharacterNgramWeight,
                configuration.LayoutScale);
        }).ToArray();
        // Parity rates are reported as 0 when there were no comparisons, as happens when
        // verification is off.
        return new AdaptiveLexicalAggressivenessResult(
            verifyBaselineParity
                ? "Exact chronological adaptive-lexical replay on immutable incoming and final streams"
                : "Exact chronological adaptive-lexical page-selection experiment on immutable incoming and final streams",
            streams.Length,
            parityLabelMismatches,
            parityComparisons,
            parityComparisons == 0 ? 0 : (parityComparisons - parityLabelMismatches) / (double)parityComparisons,
            parityMismatches,
            configuredParityComparisons == 0 ? 0
                : (configuredParityComparisons - parityMismatches) / (double)configuredParityComparisons,
            candidateResults);
    }

    /// <summary>
    /// All five fields must match the baseline, so the class-weighted candidate, despite sharing
    /// baseline values, is never treated as baseline.
    /// </summary>
    private static bool IsBaseline(CandidateConfiguration configuration) =>
        !configuration.ClassWeighted
        && configuration.ReplayEpochs == BaselineReplayEpochs
        && Math.Abs(configuration.CharacterNgramWeight -
            BaselineCharacterNgramWeight) < 0.000000000001
        && Math.Abs(configuration.LayoutScale -
            BaselineLayoutScale) < 0.000000000001
        && Math.Abs(configuration.Aggressiveness -
            BaselineAggressiveness) < 0.000000000001;

    /// <summary>
    /// Rebuilds the configured content-match decision from the recorded classifier components and
    /// the replayed lexical prediction. The returned record keeps both the selected label and the
    /// raw lexical label.
    /// </summary>
    private static ConfiguredEvaluation EvaluateConfigured(
        BenchmarkPredictionRecord item,
        AdaptiveLexicalModel model,
        AdaptiveLexicalPrediction lexical,
        bool final)
    {
        var predicted = lexical.Prediction.PredictedLabel;
        var confidence = lexical.Prediction.Confidence;
        // Records from other variants, or without a classifier label, fall back to the lexical
        // label and confidence decision, with maturity false and zero observations.
        if (!item.Variant.Equals("ConfiguredContentMatch", StringComparison.OrdinalIgnoreCase)
            || !item.Components.ClassifierUsed
            || string.IsNullOrWhiteSpace(item.Components.ClassifierTopLabel))
        {
            return new ConfiguredEvaluation(item.ExpectedLabel, predicted,
                lexical.ConfidenceDecision.IsConfident, final,
                predicted, confidence, false, 0);
        }

        // Example: 12 observations with a lower bound of 0.70 are mature, so the threshold is
        // 0.85. A classifier confidence of 0.90 then selects the classifier label, while 0.80
        // keeps the lexical one.
        var maturity = model.GetLexicalReliability(predicted, LexicalMaturityPrecisionZScore);
        var lexicalMature = maturity.Observations >= LexicalMaturityMinimumObservations
            && maturity.PrecisionLowerBound >= LexicalMaturityMinimumPrecisionLowerBound;
        var agreementThreshold = lexicalMature
            ? ClassifierMatureLexicalThreshold
            : ClassifierColdStartThreshold;
        var classifierConfident = item.Components.ClassifierConfidence >= agreementThreshold;
        var selectedLabel = classifierConfident
            ? item.Components.ClassifierTopLabel
            : predicted;
        // Confidence needs the classifier's own confident flag, at least 0.98 confidence, and
        // agreement with the lexical label. So a selected classifier label can still be marked not
        // confident.
        var configuredConfident = item.Components.ClassifierIsConfident
            && item.Components.ClassifierConfidence >= ClassifierAgreementThreshold
            && item.Components.ClassifierTopLabel.Equals(predicted, StringComparison.Ordinal);
        return new ConfiguredEvaluation(item.ExpectedLabel, selectedLabel,
            configuredConfident, final, predicted, confidence,
            lexicalMature, maturity.Observations);
    }

    /// <summary>
    /// Returns correct count, accuracy, wrong answers marked confident, and items that are either
    /// not confident or wrong. An empty source gives zero counts and accuracy 0.
    /// </summary>
    private static AdaptiveLexicalConfiguredMetrics SummarizeConfigured(
        IEnumerable<ConfiguredEvaluation> source)
    {
        var items = source.ToArray();
        var correct = items.Count(item =>
            item.Predicted.Equals(item.Expected, StringComparison.Ordinal));
        return new AdaptiveLexicalConfiguredMetrics(correct, items.Length, Accuracy(correct, items.Length),
            items.Count(item => item.IsConfident
                && !item.Predicted.Equals(item.Expected, StringComparison.Ordinal)),
            items.Count(item => !item.IsConfident
                || !item.Predicted.Equals(item.Expected, StringComparison.Ordinal)));
    }

    /// <summary>
    /// Predicted holds the policy-selected label, and LexicalPredicted holds the raw lexical label
    /// that drives confidence observations.
    /// </summary>
    private sealed record ConfiguredEvaluation(
        string Expected,
        string Predicted,
        bool IsConfident,
        bool Final,
        string LexicalPredicted,
        double LexicalConfidence,
        bool LexicalMature,
        int ReliabilityObservations);

    /// <summary>
    /// A record struct gives value equality, which both Distinct and the accumulator dictionaries
    /// depend on.
    /// </summary>
    private readonly record struct CandidateConfiguration(
        double Aggressiveness,
        int ReplayEpochs,
        double CharacterNgramWeight,
        double LayoutScale,
        bool ClassWeighted);

    /// <summary>
    /// Returns 0 for an empty set instead of dividing by zero.
    /// </summary>
    private static double Accuracy(int correct, int count) => count == 0 ? 0 : correct / (double)count;

    /// <summary>
    /// Each label's F1 is 2TP / (2TP + FP + FN), averaged over all catalog labels. For example,
    /// TP=3, FP=1, FN=2 gives 6/9 ≈ 0.667. A label never expected or predicted scores 0 and still
    /// lowers the average.
    /// </summary>
    private static double MacroF1(IReadOnlyList<(string Expected, string Predicted, bool Final)> rows,
        IReadOnlyList<string> labels)
    {
        if (rows.Count == 0)
        {
            return 0;
        }

        return labels.Average(label =>
        {
            var truePositive = rows.Count(item => item.Expected == label && item.Predicted == label);
            var falsePositive = rows.Count(item => item.Expected != label && item.Predicted == label);
            var falseNegative = rows.Count(item => item.Expected == label && item.Predicted != label);
            var denominator = 2 * truePositive + falsePositive + falseNegative;
            return denominator == 0 ? 0 : 2d * truePositive / denominator;
        });
    }

    /// <summary>
    /// Reads the audit with web defaults and case-insensitive property names. A null result throws,
    /// and two entries that normalize to the same path make ToDictionary throw.
    /// </summary>
    private static Dictionary<string, OcrAuditDocument> LoadOcrAudit(string path)
    {
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web) { PropertyNameCaseInsensitive = true };
        var audit = JsonSerializer.Deserialize<OcrAuditFile>(File.ReadAllText(path), options)
            ?? throw new InvalidDataException("OCR audit is empty.");
        return audit.Documents.ToDictionary(document => NormalizePath(document.RelativePath), document => document,
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Loads text and layout for one audited document. The first OCR result with any non-blank
    /// word, line or page text is used.
    /// </summary>
    private static CachedDocument LoadDocument(OcrAuditDocument audit, string relativePath, string searchablePages,
        int pageStep, bool verifyContentId)
    {
        if (!File.Exists(audit.OcrSidecarPath))
        {
            throw new FileNotFoundException($"OCR sidecar for '{relativePath}' was not found.", audit.OcrSidecarPath);
        }

        var results = Crypto.DeserializeOcrResults(audit.OcrSidecarPath);
        var ocr = results.FirstOrDefault(result => result.Pages.Any(page =>
            page.Words.Any(word => !string.IsNullOrWhiteSpace(word.Text))
            || page.Lines.Any(line => !string.IsNullOrWhiteSpace(line.Text))
            || !string.IsNullOrWhiteSpace(page.PlainText)))
            ?? throw new InvalidDataException($"OCR sidecar for '{relativePath}' contains no text result.");
        // Page selection and step are applied here, with page separators added. A null result
        // becomes empty text.
        var text = (new TextOptimizer { AddPageSeparator = true }
            .OptimizeText(ocr, searchablePages, pageStep) ?? string.Empty);
        // The content id is the lowercase hex SHA-256 of the UTF-8 bytes of the normalized text,
        // so it changes whenever a different page selection changes the text.
        var contentId = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            Encoding.UTF8.GetBytes(LexicalFeatureExtractor.NormalizeForContentHash(text)))).ToLowerInvariant();
        if (verifyContentId && !contentId.Equals(audit.ContentId, StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                $"OCR text selection for '{relativePath}' does not reproduce its content id. Check --pages and --step.");
        }

        // Layout takes the words of every page in the chosen result, not only the selected pages.
        // A null word text becomes empty.
        var layout = new LayoutDocument(
            ocr.Pages.Count,
            ocr.Pages.SelectMany(page => page.Words.Select(word => new LayoutWord(
                word.Text ?? string.Empty, page.PageIndex, word.Left, word.Top,
                word.Width, word.Height, word.Confidence))).ToArray());
        return new CachedDocument(contentId, text, layout);
    }

    /// <summary>
    /// Turns forward slashes into backslashes and strips leading ones. For example, "/a/b.pdf"
    /// becomes "a\b.pdf". Audit keys and cache keys both go through this, ignoring case.
    /// </summary>
    private static string NormalizePath(string path) => path.Replace('/', '\\').TrimStart('\\');

    private sealed record OcrAuditFile(IReadOnlyList<OcrAuditDocument> Documents);
    private sealed record OcrAuditDocument(string RelativePath, string ContentId, string OcrSidecarPath);
    private sealed record CachedDocument(string ContentId, string Text, LayoutDocument Layout);
}
