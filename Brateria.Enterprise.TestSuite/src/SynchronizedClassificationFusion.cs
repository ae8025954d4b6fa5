/*
 * Pairs lexical content-match predictions with BERT predictions for the same scenario, seed, cycle
 * and path, then replays several fusion policies over the paired records to measure accuracy,
 * confidence coverage and review cost. Build keeps every incoming lexical row and the last probe
 * cycle of each scenario/seed stream, looks up the one BERT row for each, checks that both agree
 * on path and expected label, and rewrites the lexical record with the classifier fields. The
 * Evaluate methods turn paired records into FusionDecision values, and Metrics sums those per
 * phase, per stream and overall. The Optimize methods run a fixed grid of parameters through an
 * Evaluate method and rank the candidates on incoming metrics only. The adaptive and calibrated
 * policies walk each stream cycle by cycle, deciding a whole cycle before learning from it, and
 * score probes only after all incoming learning.
 */
using System.Linq;
using System.Text.Json;

namespace Brateria.Enterprise.TestSuite;

/// <summary>Synchronized evaluation of independent lexical and BERT prediction streams.</summary>
public static class SynchronizedClassificationFusion
{
    /// <summary>
    /// Minimum BERT confidences tried for each agreement mode. Values up to 1.0 are included, so
    /// the strictest setting still accepts a confidence of exactly 1.0.
    /// </summary>
    private static readonly double[] AgreementThresholds = [0.9, 0.925, 0.95, 0.975, 0.98, 0.99, 0.9925, 0.995, 0.9975, 0.999, 1.0];
    /// <summary>
    /// Precision targets for calibrated agreement. A threshold qualifies only when the Wilson lower
    /// bound of its observed agreement accuracy reaches the target.
    /// </summary>
    private static readonly double[] AgreementPrecisionTargets = [0.80, 0.85, 0.90, 0.925, 0.95, 0.975, 0.98, 0.99, 0.995];
    /// <summary>
    /// Minimum number of agreement observations needed before a calibrated threshold can be chosen,
    /// both overall and above the chosen threshold.
    /// </summary>
    private static readonly int[] AgreementMinimumObservations = [3, 5, 10];
    /// <summary>
    /// Minimum classifier confidences tried by the two-regime grid.
    /// </summary>
    private static readonly double[] TwoRegimeClassifierThresholds = [0.50, 0.60, 0.70, 0.80, 0.85, 0.90, 0.925, 0.95, 0.975, 0.99, 0.995];
    /// <summary>
    /// Range(2, 19) yields cycles 2 through 20 inclusive. With two classifier modes and 11
    /// thresholds, the grid has 2 × 19 × 11 = 418 classifier candidates plus one lexical-only
    /// candidate.
    /// </summary>
    private static readonly int[] TwoRegimeActivationCycles = Enumerable.Range(2, 19).ToArray();

    /// <summary>
    /// Builds the paired set that the evaluators consume. Only ConfiguredContentMatch lexical rows
    /// and BERT rows whose recipe matches ordinally are used. Any selected lexical row without
    /// exactly one BERT partner, or whose partner disagrees on golden metadata, aborts the whole
    /// build with InvalidDataException, so the result never mixes paired and unpaired rows.
    /// </summary>
    public static SynchronizedFusionBuildResult Build(
        IReadOnlyList<BenchmarkPredictionRecord> contentMatchPredictions,
        IReadOnlyList<BertOptimizationPrediction> bertPredictions,
        string bertRecipe)
    {
        ArgumentNullException.ThrowIfNull(contentMatchPredictions);
        ArgumentNullException.ThrowIfNull(bertPredictions);

        if (string.IsNullOrWhiteSpace(bertRecipe))
        {
            throw new ArgumentException("A BERT recipe is required.", nameof(bertRecipe));
        }

        // The variant is compared against the enum member's name text, so the stored variant must
        // use exactly that spelling.
        var lexical = contentMatchPredictions
            .Where(prediction => prediction.Variant == BenchmarkRuntimeVariant.ConfiguredContentMatch.ToString())
            .ToArray();

        if (lexical.Length == 0)
        {
            throw new InvalidDataException("No ConfiguredContentMatch predictions were found.");
        }

        // The recipe match is ordinal and case-sensitive, so recipe names that differ only in case
        // are treated as different recipes.
        var bert = bertPredictions
            .Where(prediction => string.Equals(prediction.Recipe, bertRecipe, StringComparison.Ordinal))
            .ToArray();

        if (bert.Length == 0)
        {
            throw new InvalidDataException($"No BERT predictions were found for recipe '{bertRecipe}'.");
        }

        // Unique throws on a repeated key, so each lexical row can resolve to at most one BERT
        // row. Incoming keys include the cycle. Final-test keys omit it, so one final-test BERT
        // row serves whichever probe cycle is selected for that path.
        var incoming = Unique(
            bert.Where(prediction => prediction.Set == "incoming"),
            prediction => IncomingKey(prediction.Scenario, prediction.Seed, prediction.Cycle, prediction.RelativePath),
            "BERT incoming");

        var final = Unique(
            bert.Where(prediction => prediction.Set == "final-test"),
            prediction => FinalKey(prediction.Scenario, prediction.Seed, prediction.RelativePath),
            "BERT final-test");

        var selected = new List<BenchmarkPredictionRecord>();

        // All incoming cycles plus a balanced final probe are enough for the decision policy and
        // keep the audit focused on behaviour without weakening the locked final check.
        foreach (var stream in lexical.GroupBy(prediction => (prediction.Scenario, prediction.Seed)))
        {
            // Every incoming row of the stream is kept, whatever its cycle.
            selected.AddRange(stream.Where(prediction => prediction.Set == "incoming"));

            // Max over nullable cycles returns null when the stream has no probe rows. That stream
            // then contributes incoming rows only.
            var finalProbeCycle = stream
                .Where(prediction => prediction.Set == "probe")
                .Select(prediction => (int?)prediction.Cycle)
                .Max();

            if (finalProbeCycle.HasValue)
            {
                // Only the highest probe cycle is kept. Earlier probe cycles are dropped, so each
                // path is probed once against the final-test BERT set.
                selected.AddRange(stream.Where(prediction =>
                    prediction.Set == "probe" && prediction.Cycle == finalProbeCycle.Value));
            }
        }

        var incomingMatches = 0;
        var finalMatches = 0;
        // Preserve exact lexical path and cycle composition; only classifier labels are synchronized.
        var synchronized = new List<BenchmarkPredictionRecord>(selected.Count);

        // A selected row that is not incoming can only be one of the final probe rows, so the else
        // branch pairs it with the final-test BERT dictionary.
        foreach (var lexicalPrediction in selected)
        {
            BertOptimizationPrediction classifierPrediction;

            if (lexicalPrediction.Set == "incoming")
            {
                var key = IncomingKey(
                    lexicalPrediction.Scenario,
                    lexicalPrediction.Seed,
                    lexicalPrediction.Cycle,
                    lexicalPrediction.RelativePath);

                if (!incoming.TryGetValue(key, out classifierPrediction!))
                {
                    throw new InvalidDataException($"Missing synchronized BERT incoming prediction for {key}.");
                }

                incomingMatches++;
            }
            else
            {
                var key = FinalKey(
                    lexicalPrediction.Scenario,
                    lexicalPrediction.Seed,
                    lexicalPrediction.RelativePath);

                if (!final.TryGetValue(key, out classifierPrediction!))
                {
                    throw new InvalidDataException($"Missing synchronized BERT final-test prediction for {key}.");
                }

                finalMatches++;
            }

            // Metadata is checked before the record is rewritten, so a mismatched pair throws
            // rather than producing a synchronized record.
            ValidateGoldenMetadata(lexicalPrediction, classifierPrediction);
            synchronized.Add(Synchronize(lexicalPrediction, classifierPrediction));
        }

        // The value passed in this position is the count of lexical probe rows across every probe
        // cycle minus the number of final probe matches. For example, a stream probed in cycles 5
        // and 10 with 20 paths each gives 40 − 20 = 20.
        var missingIncoming = lexical.Count(prediction => prediction.Set == "probe") - finalMatches;
        return new SynchronizedFusionBuildResult(
            bertRecipe,
            contentMatchPredictions.Count,
            bertPredictions.Count,
            incomingMatches,
            finalMatches,
            missingIncoming,
            synchronized);
    }

    /// <summary>
    /// Runs the adaptive reliability policy once over all streams and reports metrics for each
    /// phase. Unlike the agreement and two-regime evaluators, a phase with no decisions is left out
    /// of the result instead of being reported with zero counts.
    /// </summary>
    public static IReadOnlyList<SynchronizedFusionPhaseResult> EvaluatePhases(
        IReadOnlyList<BenchmarkPredictionRecord> predictions,
        ClassificationFusionPolicyParameters parameters,
        string strategy,
        int confidentErrorPenalty = 100)
    {
        ArgumentNullException.ThrowIfNull(predictions);
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentOutOfRangeException.ThrowIfLessThan(confidentErrorPenalty, 1);

        var decisions = ApplyAdaptivePolicy(predictions, parameters);
        var results = new List<SynchronizedFusionPhaseResult>();
        // "all-incoming" is never returned by Phase. It is matched by the Set test instead, so
        // each incoming decision counts both in its cycle phase and in "all-incoming".
        foreach (var phase in new[] { "cold", "transition", "mature", "all-incoming", "locked-final" })
        {
            var selected = decisions
                .Where(decision => Phase(decision) == phase || (phase == "all-incoming" && decision.Set == "incoming"))
                .ToArray();

            if (selected.Length != 0)
            {
                results.Add(new SynchronizedFusionPhaseResult(strategy, phase, Metrics(selected, confidentErrorPenalty)));
            }
        }

        return results;
    }

    /// <summary>
    /// Scores every agreement mode against every threshold in AgreementThresholds, then picks one
    /// best candidate for accuracy and one for operational cost. Only incoming metrics decide the
    /// ranking.
    /// </summary>
    public static SynchronizedAgreementOptimizationResult OptimizeAgreementConfidence(
        IReadOnlyList<BenchmarkPredictionRecord> predictions,
        int confidentErrorPenalty = 100)
    {
        ArgumentNullException.ThrowIfNull(predictions);
        ArgumentOutOfRangeException.ThrowIfLessThan(confidentErrorPenalty, 1);

        var candidates = new List<SynchronizedAgreementPolicyCandidate>();
        foreach (var mode in Enum.GetValues<SynchronizedAgreementConfidenceMode>())
        {
            foreach (var threshold in AgreementThresholds)
            {
                candidates.Add(EvaluateAgreementCandidate(
                    predictions,
                    new SynchronizedAgreementPolicyParameters(mode, threshold),
                    confidentErrorPenalty));
            }
        }

        // Include the purely lexical policy even if callers omit it from the threshold grid.
        var lexicalOnly = EvaluateAgreementCandidate(
            predictions,
            new SynchronizedAgreementPolicyParameters(
                SynchronizedAgreementConfidenceMode.AugmentLexicalConfidence, 1.010),
            confidentErrorPenalty);

        // The accuracy pick orders by fewest confident errors, then fewest review actions, then
        // highest coverage. The ordinal name comparison makes ties resolve the same way on every
        // run.
        var bestIncomingAccuracy = candidates
            .OrderBy(candidate => candidate.Incoming.ConfidentErrors)
            .ThenBy(candidate => candidate.Incoming.ReviewActions)
            .ThenByDescending(candidate => candidate.Incoming.Coverage)
            .ThenBy(candidate => candidate.Parameters.Name, StringComparer.Ordinal)
            .First();

        // The operational pick orders by lowest operational cost. With the default penalty of 100,
        // a candidate with 30 reviews and 2 confident errors costs 30 + 99 × 2 = 228, so one
        // confident error outweighs dozens of extra reviews.
        var bestIncomingOperational = candidates
            .OrderBy(candidate => candidate.Incoming.OperationalCost)
            .ThenBy(candidate => candidate.Incoming.ConfidentErrors)
            .ThenBy(candidate => candidate.Incoming.ReviewActions)
            .ThenBy(candidate => candidate.Parameters.Name, StringComparer.Ordinal)
            .First();

        // The lexical-only candidate is reported beside the grid but is not in the candidate list,
        // so it can never be returned as either best candidate.
        return new SynchronizedAgreementOptimizationResult(
            "Only synchronized incoming predictions select a confidence policy; locked final is report-only.",
            candidates.Count,
            lexicalOnly,
            bestIncomingAccuracy,
            bestIncomingOperational,
            candidates
                .OrderBy(candidate => candidate.Incoming.OperationalCost)
                .ThenBy(candidate => candidate.Incoming.ConfidentErrors)
                .ToArray());
    }

    /// <summary>
    /// Keeps the lexical label for every prediction and changes only whether it counts as
    /// confident. Confidence depends on whether BERT agrees on the same label with its confident
    /// flag set and a confidence at or above the threshold. A threshold up to 1.010 is accepted, so
    /// a setting above any confidence of at most 1 turns agreement off; this is how the
    /// lexical-only candidate is built.
    /// </summary>
    public static SynchronizedAgreementPolicyCandidate EvaluateAgreementCandidate(
        IReadOnlyList<BenchmarkPredictionRecord> predictions,
        SynchronizedAgreementPolicyParameters parameters,
        int confidentErrorPenalty = 100)
    {
        ArgumentNullException.ThrowIfNull(predictions);
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentOutOfRangeException.ThrowIfLessThan(confidentErrorPenalty, 1);

        if (!double.IsFinite(parameters.MinimumBertConfidence) ||
            parameters.MinimumBertConfidence < 0 ||
            parameters.MinimumBertConfidence > 1.010)
        {
            throw new ArgumentOutOfRangeException(nameof(parameters));
        }

        var decisions = predictions.Select(prediction =>
        {
            var lexicalLabel = LexicalLabel(prediction);
            // A blank classifier top label means no BERT label is available for this row. That
            // matters to the RequireAgreement mode below.
            var hasClassifier = !string.IsNullOrWhiteSpace(prediction.Components.ClassifierTopLabel);
            var classifierAgrees = hasClassifier &&
                                   prediction.Components.ClassifierTopLabel == lexicalLabel &&
                                   prediction.Components.ClassifierIsConfident &&
                                   prediction.Components.ClassifierConfidence >= parameters.MinimumBertConfidence;

            // Augment mode lets agreement add confidence to rows the lexical model left
            // unconfident. RequireAgreement mode, whenever a BERT label exists, ignores lexical
            // confidence and is confident only on agreement, so a confident lexical row that BERT
            // disagrees with becomes unconfident.
            var confident = parameters.Mode switch
            {
                SynchronizedAgreementConfidenceMode.AugmentLexicalConfidence =>
                    prediction.LexicalIsConfident || classifierAgrees,
                SynchronizedAgreementConfidenceMode.RequireAgreementWhenBertAvailable =>
                    hasClassifier ? classifierAgrees : prediction.LexicalIsConfident,
                _ => throw new ArgumentOutOfRangeException(nameof(parameters))
            };

            // ClassifierSelected is always false here because the predicted label never leaves the
            // lexical suggestion.
            return new FusionDecision(
                prediction.Scenario,
                prediction.Seed,
                prediction.Cycle,
                prediction.Set,
                prediction.ExpectedLabel,
                lexicalLabel,
                lexicalLabel == prediction.ExpectedLabel,
                confident,
                false);
        }).ToArray();

        // Probe decisions cover every probe row passed in. Build passes only the final probe cycle
        // of each stream.
        var incomingDecisions = decisions.Where(decision => decision.Set == "incoming").ToArray();
        var probeDecisions = decisions.Where(decision => decision.Set == "probe").ToArray();
        // Per-stream results count incoming decisions only.
        var incomingStreams = incomingDecisions
            .GroupBy(decision => (decision.Scenario, decision.Seed))
            .Select(stream => new SynchronizedAgreementStreamResult(
                stream.Key.Scenario,
                stream.Key.Seed,
                Metrics(stream.ToArray(), confidentErrorPenalty)))
            .ToArray();

        // All five phases are always reported. An empty phase yields zero counts and zero ratios
        // because Metrics divides through Divide.
        var phases = new[] { "cold", "transition", "mature", "all-incoming", "locked-final" }
            .Select(phase =>
            {
                var selected = decisions.Where(decision =>
                        Phase(decision) == phase || (phase == "all-incoming" && decision.Set == "incoming"))
                    .ToArray();
                return new SynchronizedFusionPhaseResult(
                    parameters.Name,
                    phase,
                    Metrics(selected, confidentErrorPenalty));
            })
            .ToArray();

        return new SynchronizedAgreementPolicyCandidate(
            parameters,
            Metrics(incomingDecisions, confidentErrorPenalty),
            Metrics(probeDecisions, confidentErrorPenalty),
            incomingStreams,
            phases);
    }

    /// <summary>
    /// Scores a lexical-only baseline and the full grid of classifier modes, activation cycles and
    /// thresholds on incoming predictions. It then runs leave-one-stream-out cross-validation under
    /// both rankings. The baseline uses an activation cycle of int.MaxValue and a threshold of
    /// 1.010, which EvaluateTwoRegimeCandidate does not range-check for LexicalOnly.
    /// </summary>
    public static SynchronizedTwoRegimeOptimizationResult OptimizeTwoRegime(
        IReadOnlyList<BenchmarkPredictionRecord> predictions,
        int confidentErrorPenalty = 100)
    {
        ArgumentNullException.ThrowIfNull(predictions);
        ArgumentOutOfRangeException.ThrowIfLessThan(confidentErrorPenalty, 1);

        var candidateParameters = new List<SynchronizedTwoRegimeParameters>
        {
            new(SynchronizedTwoRegimeMode.LexicalOnly, int.MaxValue, 1.010)
        };

        foreach (var mode in new[]
        {
            SynchronizedTwoRegimeMode.ClassifierAboveThreshold,
            SynchronizedTwoRegimeMode.ClassifierOnlyWhenLexicalUnconfident
        })
        {
            foreach (var activationCycle in TwoRegimeActivationCycles)
            {
                foreach (var threshold in TwoRegimeClassifierThresholds)
                {
                    candidateParameters.Add(new SynchronizedTwoRegimeParameters(mode, activationCycle, threshold));
                }
            }
        }

        var candidates = candidateParameters
            .Select(parameters => EvaluateTwoRegimeCandidate(predictions, parameters, confidentErrorPenalty))
            .ToArray();
        // Both full rankings are kept. Index 0 gives the best candidate, and the first 25 of each
        // list are reported.
        var accuracyCandidates = OrderTwoRegimeForAccuracy(candidates).ToArray();
        var operationalCandidates = OrderTwoRegimeForOperational(candidates).ToArray();
        // Single throws unless exactly one lexical-only candidate exists. The list above adds
        // exactly one.
        var lexicalOnly = candidates.Single(candidate => candidate.Parameters.Mode == SynchronizedTwoRegimeMode.LexicalOnly);

        return new SynchronizedTwoRegimeOptimizationResult(
            "Candidates are selected on chronological incoming predictions only; locked probes are report-only.",
            candidates.Length,
            lexicalOnly,
            accuracyCandidates[0],
            operationalCandidates[0],
            CrossValidateTwoRegime(predictions, candidateParameters, false, confidentErrorPenalty),
            CrossValidateTwoRegime(predictions, candidateParameters, true, confidentErrorPenalty),
            accuracyCandidates.Take(25).ToArray(),
            operationalCandidates.Take(25).ToArray());
    }

    /// <summary>
    /// Applies one two-regime setting to every row with no learned state, then reports incoming,
    /// probe, per-stream and per-phase metrics. Classifier modes require an activation cycle of at
    /// least 1 and a threshold between 0 and 1.
    /// </summary>
    public static SynchronizedTwoRegimeCandidate EvaluateTwoRegimeCandidate(
        IReadOnlyList<BenchmarkPredictionRecord> predictions,
        SynchronizedTwoRegimeParameters parameters,
        int confidentErrorPenalty = 100)
    {
        ArgumentNullException.ThrowIfNull(predictions);
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentOutOfRangeException.ThrowIfLessThan(confidentErrorPenalty, 1);

        if (parameters.Mode != SynchronizedTwoRegimeMode.LexicalOnly &&
            (parameters.ActivationCycle < 1 || parameters.MinimumBertConfidence is < 0 or > 1))
        {
            throw new ArgumentOutOfRangeException(nameof(parameters));
        }

        var decisions = ApplyTwoRegime(predictions, parameters);
        var incomingDecisions = decisions.Where(decision => decision.Set == "incoming").ToArray();
        var probeDecisions = decisions.Where(decision => decision.Set == "probe").ToArray();
        // Each stream record carries both its incoming and its probe metrics. Streams are sorted
        // by scenario, then by seed, so the output order does not depend on input order.
        var incomingStreams = decisions
            .GroupBy(decision => (decision.Scenario, decision.Seed))
            .Select(stream => new SynchronizedTwoRegimeStreamResult(
                stream.Key.Scenario,
                stream.Key.Seed,
                Metrics(stream.Where(decision => decision.Set == "incoming").ToArray(), confidentErrorPenalty),
                Metrics(stream.Where(decision => decision.Set == "probe").ToArray(), confidentErrorPenalty)))
            .OrderBy(stream => stream.Scenario, StringComparer.Ordinal)
            .ThenBy(stream => stream.Seed)
            .ToArray();
        var phases = new[] { "cold", "transition", "mature", "all-incoming", "locked-final" }
            .Select(phase =>
            {
                var selected = decisions.Where(decision =>
                        Phase(decision) == phase || (phase == "all-incoming" && decision.Set == "incoming"))
                    .ToArray();
                return new SynchronizedFusionPhaseResult(
                    parameters.Name,
                    phase,
                    Metrics(selected, confidentErrorPenalty));
            })
            .ToArray();

        return new SynchronizedTwoRegimeCandidate(
            parameters,
            Metrics(incomingDecisions, confidentErrorPenalty),
            Metrics(probeDecisions, confidentErrorPenalty),
            incomingStreams.Length == 0 ? 0 : incomingStreams.Min(stream => stream.Incoming.Accuracy),
            incomingStreams,
            phases);
    }

    /// <summary>
    /// Tries every calibration scope with each of the 9 precision targets and 3 minimum observation
    /// counts, which is 27 candidates per scope. Rankings match OptimizeAgreementConfidence. The 20
    /// lowest-cost candidates are kept for the report.
    /// </summary>
    public static SynchronizedCalibratedAgreementOptimizationResult OptimizeCalibratedAgreement(
        IReadOnlyList<BenchmarkPredictionRecord> predictions,
        int confidentErrorPenalty = 100)
    {
        ArgumentNullException.ThrowIfNull(predictions);
        ArgumentOutOfRangeException.ThrowIfLessThan(confidentErrorPenalty, 1);

        var candidates = new List<SynchronizedCalibratedAgreementCandidate>();
        foreach (var scope in Enum.GetValues<SynchronizedAgreementCalibrationScope>())
        {
            foreach (var precision in AgreementPrecisionTargets)
            {
                foreach (var minimum in AgreementMinimumObservations)
                {
                    candidates.Add(EvaluateCalibratedAgreementCandidate(
                        predictions,
                        new SynchronizedCalibratedAgreementParameters(scope, precision, minimum),
                        confidentErrorPenalty));
                }
            }
        }

        var accuracy = candidates
            .OrderBy(candidate => candidate.Incoming.ConfidentErrors)
            .ThenBy(candidate => candidate.Incoming.ReviewActions)
            .ThenByDescending(candidate => candidate.Incoming.Coverage)
            .ThenBy(candidate => candidate.Parameters.Name, StringComparer.Ordinal)
            .First();
        var operational = candidates
            .OrderBy(candidate => candidate.Incoming.OperationalCost)
            .ThenBy(candidate => candidate.Incoming.ConfidentErrors)
            .ThenBy(candidate => candidate.Incoming.ReviewActions)
            .ThenBy(candidate => candidate.Parameters.Name, StringComparer.Ordinal)
            .First();

        return new SynchronizedCalibratedAgreementOptimizationResult(
            "Cycle N is decided before its agreement outcomes update cycle N+1; locked final is report-only.",
            candidates.Count,
            accuracy,
            operational,
            candidates
                .OrderBy(candidate => candidate.Incoming.OperationalCost)
                .ThenBy(candidate => candidate.Incoming.ConfidentErrors)
                .Take(20)
                .ToArray());
    }

    /// <summary>
    /// Replays the calibrated agreement policy stream by stream. Each cycle is decided with
    /// thresholds learned only from earlier cycles of the same stream. Because calibration starts
    /// empty, early cycles have no threshold and every decision in them is unconfident until enough
    /// agreeing observations build up. After incoming learning, probes are decided with the final
    /// state but do not update it.
    /// </summary>
    public static SynchronizedCalibratedAgreementCandidate EvaluateCalibratedAgreementCandidate(
        IReadOnlyList<BenchmarkPredictionRecord> predictions,
        SynchronizedCalibratedAgreementParameters parameters,
        int confidentErrorPenalty = 100)
    {
        ArgumentNullException.ThrowIfNull(predictions);
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentOutOfRangeException.ThrowIfLessThan(confidentErrorPenalty, 1);
        if (parameters.TargetPrecision is <= 0 or > 1 || parameters.MinimumObservations < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(parameters));
        }

        var allDecisions = new List<FusionDecision>();
        var streamResults = new List<SynchronizedAgreementStreamResult>();

        foreach (var stream in predictions.GroupBy(prediction => (prediction.Scenario, prediction.Seed)))
        {
            // Scenario and seed streams are independent.  Reset calibration data at every
            // boundary so accuracy from one seed/scenario cannot influence another.
            var state = new AgreementCalibrationState();
            var streamDecisions = new List<FusionDecision>();
            // Cycles are processed in ascending order so the state only ever holds outcomes from
            // cycles that come before the one being decided.
            foreach (var cycleGroup in stream
                         .Where(prediction => prediction.Set == "incoming")
                         .GroupBy(prediction => prediction.Cycle)
                         .OrderBy(group => group.Key))
            {
                var cyclePredictions = cycleGroup.ToArray();
                foreach (var prediction in cyclePredictions)
                {
                    streamDecisions.Add(DecideCalibratedAgreement(prediction, state, parameters));
                }

                // Learn only after the whole cycle; different paths in the same cycle cannot
                // observe one another's outcomes.
                foreach (var prediction in cyclePredictions)
                {
                    state.Observe(prediction);
                }
            }

            allDecisions.AddRange(streamDecisions);
            // This method does not restrict probes to the last cycle. Every probe row in the input
            // is decided with the state left after all incoming cycles.
            var streamProbeDecisions = stream
                .Where(prediction => prediction.Set == "probe")
                .Select(prediction => DecideCalibratedAgreement(prediction, state, parameters))
                .ToArray();
            allDecisions.AddRange(streamProbeDecisions);
            // Stream results measure incoming decisions only. Probes appear only in the overall
            // and locked-final figures.
            streamResults.Add(new SynchronizedAgreementStreamResult(
                stream.Key.Scenario,
                stream.Key.Seed,
                Metrics(streamDecisions, confidentErrorPenalty)));
        }

        var incomingDecisions = allDecisions.Where(decision => decision.Set == "incoming").ToArray();
        var probeDecisions = allDecisions.Where(decision => decision.Set == "probe").ToArray();
        var phases = new[] { "cold", "transition", "mature", "all-incoming", "locked-final" }
            .Select(phase =>
            {
                var selected = allDecisions.Where(decision =>
                        Phase(decision) == phase || (phase == "all-incoming" && decision.Set == "incoming"))
                    .ToArray();
                return new SynchronizedFusionPhaseResult(parameters.Name, phase, Metrics(selected, confidentErrorPenalty));
            })
            .ToArray();

        return new SynchronizedCalibratedAgreementCandidate(
            parameters,
            Metrics(incomingDecisions, confidentErrorPenalty),
            Metrics(probeDecisions, confidentErrorPenalty),
            streamResults,
            phases);
    }

    /// <summary>
    /// Keeps the lexical label and makes it confident only when BERT agrees confidently at or above
    /// the calibrated threshold. Lexical confidence plays no part. When the state yields no
    /// threshold (null), the decision is unconfident.
    /// </summary>
    private static FusionDecision DecideCalibratedAgreement(
        BenchmarkPredictionRecord prediction,
        AgreementCalibrationState state,
        SynchronizedCalibratedAgreementParameters parameters)
    {
        var lexicalLabel = LexicalLabel(prediction);
        var threshold = state.ResolveThreshold(lexicalLabel, parameters);
        var classifierAgrees = threshold.HasValue &&
                               prediction.Components.ClassifierTopLabel == lexicalLabel &&
                               prediction.Components.ClassifierIsConfident &&
                               prediction.Components.ClassifierConfidence >= threshold.Value;
        var confident = classifierAgrees;
        return new FusionDecision(
            prediction.Scenario,
            prediction.Seed,
            prediction.Cycle,
            prediction.Set,
            prediction.ExpectedLabel,
            lexicalLabel,
            lexicalLabel == prediction.ExpectedLabel,
            confident,
            false);
    }

    /// <summary>
    /// One agreement event, holding BERT's confidence and whether the shared lexical label was
    /// correct.
    /// </summary>
    private sealed record AgreementObservation(double Confidence, bool Correct);

    /// <summary>
    /// Holds agreement outcomes for one stream, both pooled and per lexical label, and turns them
    /// into confidence thresholds. Observe must run only after a cycle has been decided, or a row
    /// could influence its own decision.
    /// </summary>
    private sealed class AgreementCalibrationState
    {
        /// <summary>
        /// The standard normal quantile for a one-sided 95% bound, used for every calibrated Wilson
        /// bound.
        /// </summary>
        private const double WilsonZ = 1.6448536269514722;
        private readonly List<AgreementObservation> _global = new();
        private readonly Dictionary<string, List<AgreementObservation>> _byLabel = new(StringComparer.Ordinal);

        /// <summary>
        /// Records an event only when BERT is confident and its top label matches the lexical
        /// label. Disagreements and abstentions leave the state unchanged. No confidence threshold
        /// is applied here, so later threshold scans can see the whole range of agreeing
        /// confidences.
        /// </summary>
        public void Observe(BenchmarkPredictionRecord prediction)
        {
            var label = LexicalLabel(prediction);
            if (string.IsNullOrWhiteSpace(prediction.Components.ClassifierTopLabel) ||
                prediction.Components.ClassifierTopLabel != label ||
                !prediction.Components.ClassifierIsConfident)
            {
                return;
            }

            var observation = new AgreementObservation(
                prediction.Components.ClassifierConfidence,
                label == prediction.ExpectedLabel);
            _global.Add(observation);
            // A label's list is created the first time that label produces an agreement event.
            if (!_byLabel.TryGetValue(label, out var observations))
            {
                _byLabel[label] = observations = [];
            }
            observations.Add(observation);
        }

        /// <summary>
        /// Per-type scope returns null for a label with no or too few events. Hierarchical scope
        /// falls back to the pooled events whenever the label's own events give no threshold.
        /// </summary>
        public double? ResolveThreshold(string label, SynchronizedCalibratedAgreementParameters parameters)
        {
            _byLabel.TryGetValue(label, out var labelObservations);
            return parameters.Scope switch
            {
                SynchronizedAgreementCalibrationScope.Global => ChooseThreshold(_global, parameters),
                SynchronizedAgreementCalibrationScope.PerType => ChooseThreshold(labelObservations, parameters),
                SynchronizedAgreementCalibrationScope.Hierarchical =>
                    ChooseThreshold(labelObservations, parameters) ?? ChooseThreshold(_global, parameters),
                _ => throw new ArgumentOutOfRangeException(nameof(parameters))
            };
        }

        /// <summary>
        /// Returns the lowest observed confidence that meets both rules. At least
        /// MinimumObservations events must lie at or above it, and the Wilson lower bound of their
        /// accuracy must reach TargetPrecision. For example, with confidences 0.6 (wrong), 0.8, 0.9
        /// and 0.95 (correct), a minimum of 3 and a target of 0.5: 0.6 gives 3 of 4 correct with a
        /// bound of about 0.36, while 0.8 gives 3 of 3 with a bound of about 0.53, so 0.8 is
        /// returned.
        /// </summary>
        private static double? ChooseThreshold(
            IReadOnlyList<AgreementObservation>? observations,
            SynchronizedCalibratedAgreementParameters parameters)
        {
            if (observations is null || observations.Count < parameters.MinimumObservations)
            {
                return null;
            }

            foreach (var threshold in observations.Select(observation => observation.Confidence).Distinct().Order())
            {
                var supported = observations.Where(observation => observation.Confidence >= threshold).ToArray();
                if (supported.Length < parameters.MinimumObservations)
                {
                    continue;
                }

                var correct = supported.Count(observation => observation.Correct);
                // Raising the threshold only removes events, so the scan returns the loosest
                // threshold that qualifies.
                if (WilsonLowerBound(correct, supported.Length, WilsonZ) >= parameters.TargetPrecision)
                {
                    return threshold;
                }
            }

            return null;
        }
    }

    /// <summary>
    /// Accuracy ranking orders by highest incoming accuracy, then macro F1, then worst-stream
    /// accuracy, then fewest confident errors and reviews. Remaining ties favour a later activation
    /// cycle and a higher threshold, meaning less classifier use. The lexical-only candidate's
    /// int.MaxValue activation cycle makes it win any tie that reaches that key.
    /// </summary>
    private static IOrderedEnumerable<SynchronizedTwoRegimeCandidate> OrderTwoRegimeForAccuracy(
        IEnumerable<SynchronizedTwoRegimeCandidate> candidates)
        => candidates
            .OrderByDescending(candidate => candidate.Incoming.Accuracy)
            .ThenByDescending(candidate => candidate.Incoming.MacroF1)
            .ThenByDescending(candidate => candidate.WorstIncomingStreamAccuracy)
            .ThenBy(candidate => candidate.Incoming.ConfidentErrors)
            .ThenBy(candidate => candidate.Incoming.ReviewActions)
            .ThenByDescending(candidate => candidate.Parameters.ActivationCycle)
            .ThenByDescending(candidate => candidate.Parameters.MinimumBertConfidence)
            .ThenBy(candidate => candidate.Parameters.Name, StringComparer.Ordinal);

    /// <summary>
    /// Operational ranking puts operational cost first and accuracy only after error and review
    /// counts. It uses the same classifier-shy tie-breaks as the accuracy ranking.
    /// </summary>
    private static IOrderedEnumerable<SynchronizedTwoRegimeCandidate> OrderTwoRegimeForOperational(
        IEnumerable<SynchronizedTwoRegimeCandidate> candidates)
        => candidates
            .OrderBy(candidate => candidate.Incoming.OperationalCost)
            .ThenBy(candidate => candidate.Incoming.ConfidentErrors)
            .ThenBy(candidate => candidate.Incoming.ReviewActions)
            .ThenByDescending(candidate => candidate.Incoming.Accuracy)
            .ThenByDescending(candidate => candidate.Incoming.MacroF1)
            .ThenByDescending(candidate => candidate.Parameters.ActivationCycle)
            .ThenByDescending(candidate => candidate.Parameters.MinimumBertConfidence)
            .ThenBy(candidate => candidate.Parameters.Name, StringComparer.Ordinal);

    /// <summary>
    /// Leave-one-stream-out validation. For each scenario/seed stream, every parameter set is
    /// scored on the remaining streams, the top one under the chosen ranking is applied to the
    /// held-out stream, and the held-out decisions are pooled. Fewer than two streams would leave
    /// no training data, so that case throws. Each fold re-evaluates the whole parameter grid.
    /// </summary>
    private static SynchronizedTwoRegimeCrossValidationResult CrossValidateTwoRegime(
        IReadOnlyList<BenchmarkPredictionRecord> predictions,
        IReadOnlyList<SynchronizedTwoRegimeParameters> parameters,
        bool operationalSelection,
        int confidentErrorPenalty)
    {
        var allStreams = predictions
            .Select(prediction => (prediction.Scenario, prediction.Seed))
            .Distinct()
            .OrderBy(key => key.Scenario, StringComparer.Ordinal)
            .ThenBy(key => key.Seed)
            .ToArray();

        if (allStreams.Length < 2)
        {
            throw new InvalidDataException("Two-regime cross-validation requires at least two scenario/seed streams.");
        }

        var decisions = new List<FusionDecision>();
        var folds = new List<SynchronizedTwoRegimeFoldResult>();

        foreach (var (heldOutScenario, heldOutSeed) in allStreams)
        {
            var training = predictions
                .Where(prediction => prediction.Scenario != heldOutScenario || prediction.Seed != heldOutSeed)
                .ToArray();

            // The Select is lazy. Candidates are evaluated when the ordering is enumerated by
            // First.
            var trainingCandidates = parameters
                .Select(item => EvaluateTwoRegimeCandidate(training, item, confidentErrorPenalty));
            var selected = (operationalSelection
                    ? OrderTwoRegimeForOperational(trainingCandidates)
                    : OrderTwoRegimeForAccuracy(trainingCandidates))
                .First();
            var heldOut = predictions
                .Where(prediction => prediction.Scenario == heldOutScenario && prediction.Seed == heldOutSeed)
                .ToArray();
            // The held-out stream includes its probe rows, so each fold reports both held-out
            // incoming and probe metrics beside the training metrics of the chosen setting.
            var foldDecisions = ApplyTwoRegime(heldOut, selected.Parameters);
            decisions.AddRange(foldDecisions);
            folds.Add(new SynchronizedTwoRegimeFoldResult(
                heldOutScenario,
                heldOutSeed,
                selected.Parameters,
                selected.Incoming,
                Metrics(foldDecisions.Where(decision => decision.Set == "incoming").ToArray(), confidentErrorPenalty),
                Metrics(foldDecisions.Where(decision => decision.Set == "probe").ToArray(), confidentErrorPenalty)));
        }

        return new SynchronizedTwoRegimeCrossValidationResult(
            operationalSelection ? "operational-cost" : "accuracy",
            Metrics(decisions.Where(decision => decision.Set == "incoming").ToArray(), confidentErrorPenalty),
            Metrics(decisions.Where(decision => decision.Set == "probe").ToArray(), confidentErrorPenalty),
            folds);
    }

    /// <summary>
    /// Per-row and stateless. The classifier label replaces the lexical one only when the mode is
    /// not lexical-only, the row's cycle is at or past the activation cycle, BERT is confident with
    /// a non-blank label, its confidence reaches the threshold, and the mode condition holds. For
    /// example, with activation cycle 5 and threshold 0.9, a cycle-4 row always stays lexical,
    /// while a cycle-6 row with confident BERT at 0.93 takes BERT's label and counts as confident.
    /// </summary>
    private static IReadOnlyList<FusionDecision> ApplyTwoRegime(
        IReadOnlyList<BenchmarkPredictionRecord> predictions,
        SynchronizedTwoRegimeParameters parameters)
        => predictions.Select(prediction =>
        {
            var lexicalLabel = LexicalLabel(prediction);
            var activateClassifier = parameters.Mode != SynchronizedTwoRegimeMode.LexicalOnly &&
                                     prediction.Cycle >= parameters.ActivationCycle &&
                                     prediction.Components.ClassifierIsConfident &&
                                     !string.IsNullOrWhiteSpace(prediction.Components.ClassifierTopLabel) &&
                                     prediction.Components.ClassifierConfidence >= parameters.MinimumBertConfidence &&
                                     parameters.Mode switch
                                     {
                                         SynchronizedTwoRegimeMode.ClassifierAboveThreshold => true,
                                         SynchronizedTwoRegimeMode.ClassifierOnlyWhenLexicalUnconfident =>
                                             !prediction.LexicalIsConfident,
                                         _ => false
                                     };
            // The null-forgiving operator is reached only after activation has required a
            // non-blank classifier label.
            var selectedLabel = activateClassifier
                ? prediction.Components.ClassifierTopLabel!
                : lexicalLabel;
            // Rows where the classifier is not activated keep the lexical confidence flag.
            // Activated rows are always confident.
            var confident = activateClassifier || prediction.LexicalIsConfident;
            return new FusionDecision(
                prediction.Scenario,
                prediction.Seed,
                prediction.Cycle,
                prediction.Set,
                prediction.ExpectedLabel,
                selectedLabel,
                selectedLabel == prediction.ExpectedLabel,
                confident,
                activateClassifier);
        }).ToArray();

    /// <summary>
    /// Walks each stream's incoming cycles in order and decides each row from per-label lexical
    /// reliability learned in earlier cycles only. It then decides the highest probe cycle with the
    /// final history. Probes never update that history.
    /// </summary>
    private static IReadOnlyList<FusionDecision> ApplyAdaptivePolicy(
        IReadOnlyList<BenchmarkPredictionRecord> predictions,
        ClassificationFusionPolicyParameters parameters)
    {
        var decisions = new List<FusionDecision>();
        foreach (var stream in predictions.GroupBy(prediction => (prediction.Scenario, prediction.Seed)))
        {
            var history = new Dictionary<string, ReliabilityCounts>(StringComparer.Ordinal);
            foreach (var cycleGroup in stream
                         .Where(prediction => prediction.Set == "incoming")
                         .GroupBy(prediction => prediction.Cycle)
                         .OrderBy(group => group.Key))
            {
                var cyclePredictions = cycleGroup.ToArray();
                foreach (var prediction in cyclePredictions)
                {
                    decisions.Add(Decide(prediction, history, parameters));
                }

                foreach (var prediction in cyclePredictions)
                {
                    // Update only after the cycle; paths generated simultaneously do not
                    // observe one another's accept/reject outcomes.
                    var label = LexicalLabel(prediction);
                    // A label seen for the first time has no entry, so counting starts from zero.
                    history.TryGetValue(label, out var counts);
                    counts ??= new ReliabilityCounts(0, 0);
                    // Every incoming row updates the history for its lexical label, whether or not
                    // it was confident or replaced by the classifier. The history therefore
                    // measures the lexical suggestion alone.
                    history[label] = new ReliabilityCounts(
                        counts.Observations + 1,
                        counts.Correct + (label == prediction.ExpectedLabel ? 1 : 0));
                }
            }

            // Report the holdout after incoming learning, matching deployment when scanning starts.
            var finalProbeCycle = stream
                .Where(prediction => prediction.Set == "probe")
                .Select(prediction => (int?)prediction.Cycle)
                .Max();

            // A stream with no probe rows contributes incoming decisions only.
            if (finalProbeCycle.HasValue)
            {
                decisions.AddRange(stream
                    .Where(prediction => prediction.Set == "probe" && prediction.Cycle == finalProbeCycle.Value)
                    .Select(prediction => Decide(prediction, history, parameters)));
            }
        }

        return decisions;
    }

    /// <summary>
    /// Chooses between the mature and cold classifier thresholds. The mature threshold applies once
    /// the lexical label has at least MinimumLexicalObservations and a Wilson lower bound on its
    /// past accuracy that reaches MinimumLexicalPrecisionLowerBound. A label with fewer
    /// observations always gets the cold threshold. BERT's label is used whenever it is non-blank
    /// and its confidence reaches the chosen threshold, even if BERT's own confident flag is false.
    /// The confident flag then comes from whichever source supplied the label.
    /// </summary>
    private static FusionDecision Decide(
        BenchmarkPredictionRecord prediction,
        IReadOnlyDictionary<string, ReliabilityCounts> history,
        ClassificationFusionPolicyParameters parameters)
    {
        // Measure the learned lexical ranker's own suggestion. Generic threshold suppression still
        // applies to the final decision, but it must not erase the reliability being calibrated.
        var lexicalLabel = LexicalLabel(prediction);
        history.TryGetValue(lexicalLabel, out var counts);
        counts ??= new ReliabilityCounts(0, 0);
        var useClassifierThreshold = counts.Observations >= parameters.MinimumLexicalObservations &&
                                     WilsonLowerBound(counts.Correct, counts.Observations, parameters.PrecisionZScore) >=
                                     parameters.MinimumLexicalPrecisionLowerBound;
        var threshold = useClassifierThreshold
            ? parameters.MatureClassifierThreshold
            : parameters.ColdClassifierThreshold;
        var useClassifier = !string.IsNullOrWhiteSpace(prediction.Components.ClassifierTopLabel) &&
                            prediction.Components.ClassifierConfidence >= threshold;
        var label = useClassifier ? prediction.Components.ClassifierTopLabel! : lexicalLabel;
        var confident = useClassifier ? prediction.Components.ClassifierIsConfident : prediction.LexicalIsConfident;
        return new FusionDecision(
            prediction.Scenario,
            prediction.Seed,
            prediction.Cycle,
            prediction.Set,
            prediction.ExpectedLabel,
            label,
            label == prediction.ExpectedLabel,
            confident,
            useClassifier);
    }

    /// <summary>
    /// Sums one set of decisions. Review actions count every row that is unconfident or wrong, so
    /// confident errors are already counted once among them. Operational cost adds penalty − 1 more
    /// for each confident error, making each one cost the full penalty. An empty set yields all
    /// zeros.
    /// </summary>
    private static SynchronizedFusionMetrics Metrics(
        IReadOnlyCollection<FusionDecision> decisions,
        int confidentErrorPenalty)
    {
        var correct = decisions.Count(decision => decision.Correct);
        var confident = decisions.Count(decision => decision.Confident);
        var confidentCorrect = decisions.Count(decision => decision.Confident && decision.Correct);
        var confidentError = confident - confidentCorrect;
        var review = decisions.Count(decision => !decision.Confident || !decision.Correct);
        // Macro F1 averages only over labels that appear as expected labels. A wrongly predicted
        // label that is never expected lowers the expected label's recall but gets no F1 entry of
        // its own.
        var labels = decisions.Select(decision => decision.ExpectedLabel).Distinct(StringComparer.Ordinal).ToArray();
        var macroF1 = labels.Length == 0
            ? 0
            : labels.Average(label =>
            {
                var truePositive = decisions.Count(decision => decision.ExpectedLabel == label && decision.PredictedLabel == label);
                var falsePositive = decisions.Count(decision => decision.ExpectedLabel != label && decision.PredictedLabel == label);
                var falseNegative = decisions.Count(decision => decision.ExpectedLabel == label && decision.PredictedLabel != label);
                // Precision, recall and F1 fall back to 0 when their denominator is zero, so a
                // label that is never predicted scores 0 instead of NaN.
                var precision = truePositive + falsePositive == 0 ? 0.0 : (double)truePositive / (truePositive + falsePositive);
                var recall = truePositive + falseNegative == 0 ? 0.0 : (double)truePositive / (truePositive + falseNegative);
                return precision + recall == 0 ? 0.0 : 2 * precision * recall / (precision + recall);
            });

        // Accuracy, coverage and confident precision go through Divide, which gives 0 for an empty
        // denominator. The cost uses long arithmetic, so a large penalty times many errors cannot
        // overflow int.
        return new SynchronizedFusionMetrics(
            decisions.Count,
            correct,
            Divide(correct, decisions.Count),
            macroF1,
            confident,
            Divide(confident, decisions.Count),
            Divide(confidentCorrect, confident),
            confidentError,
            review,
            review + (long)(confidentErrorPenalty - 1) * confidentError,
            decisions.Count(decision => decision.ClassifierSelected));
    }

    /// <summary>
    /// Produces a copy of the lexical record whose decision fields replay the lexical suggestion
    /// alone, with BERT's label, confidence and flags overlaid on the components and a merged
    /// ranked list. The evaluators read the classifier fields from Components and the lexical
    /// fields from the record itself.
    /// </summary>
    private static BenchmarkPredictionRecord Synchronize(BenchmarkPredictionRecord lexical, BertOptimizationPrediction classifier)
    {
        var lexicalLabel = LexicalLabel(lexical);
        // A null BERT label becomes empty, which marks the classifier as unused and not agreeing.
        var classifierLabel = classifier.SuggestedLabel ?? string.Empty;
        // ToDictionary throws if either ranked list repeats a label.
        var classifierScores = classifier.TopN.ToDictionary(
            item => item.Label,
            item => item.Confidence,
            StringComparer.Ordinal);
        var lexicalScores = lexical.TopN.ToDictionary(
            item => item.Label,
            item => item.LexicalScore,
            StringComparer.Ordinal);

        // Labels are collected in lexical order, then classifier order, then the lexical
        // suggestion. Blank labels are removed and first occurrences kept before sorting.
        var orderedLabels = lexicalScores.Keys
            .Concat(classifierScores.Keys)
            .Append(lexicalLabel)
            .Where(label => !string.IsNullOrWhiteSpace(label))
            .Distinct(StringComparer.Ordinal)
            .ToArray();

        // A label missing from one source gets -1 in that source's score slot, except the second
        // constructor argument, which falls back to 0. Candidates are ordered by the larger of
        // LexicalScore and ClassifierScore, with ties broken by ordinal label.
        var topN = orderedLabels
            .Select(label => new BenchmarkRankedCandidate(
                label,
                classifierScores.GetValueOrDefault(label),
                lexicalScores.GetValueOrDefault(label, -1.0),
                -1.0,
                classifierScores.GetValueOrDefault(label, -1.0),
                -1.0,
                -1.0))
            .OrderByDescending(candidate => Math.Max(candidate.LexicalScore, candidate.ClassifierScore))
            .ThenBy(candidate => candidate.Label, StringComparer.Ordinal)
            .ToArray();

        // The components are copied with a with-expression. Classifier selection is cleared and
        // the threshold source is tagged, so no decision carried over from earlier runs survives
        // in the copy.
        var components = lexical.Components with
        {
            ClassifierUsed = !string.IsNullOrWhiteSpace(classifierLabel),
            ClassifierTopLabel = classifierLabel,
            ClassifierConfidence = classifier.Confidence,
            ClassifierIsConfident = classifier.IsConfident,
            ClassifierAbstained = !classifier.IsConfident,
            ClassifierAgreement = !string.IsNullOrWhiteSpace(classifierLabel) && classifierLabel == lexicalLabel,
            ClassifierSelected = false,
            ClassifierSelectionThreshold = null,
            ClassifierSelectionThresholdSource = "synchronized-incremental-bert"
        };

        // The applied label is "Unclassified" whenever the lexical prediction is unconfident. The
        // correction flags separate errors that fell below the confidence threshold from those
        // that were accepted above it.
        return lexical with
        {
            PredictedLabel = lexicalLabel,
            SuggestedLabel = lexicalLabel,
            AppliedLabel = lexical.LexicalIsConfident ? lexicalLabel : "Unclassified",
            Confidence = lexical.LexicalConfidence,
            Threshold = null,
            ThresholdSource = "synchronized-input",
            IsConfident = lexical.LexicalIsConfident,
            Correct = lexicalLabel == lexical.ExpectedLabel,
            RequiresUserAction = !lexical.LexicalIsConfident || lexicalLabel != lexical.ExpectedLabel,
            CorrectionBelowThreshold = !lexical.LexicalIsConfident && lexicalLabel != lexical.ExpectedLabel,
            CorrectionAboveThreshold = lexical.LexicalIsConfident && lexicalLabel != lexical.ExpectedLabel,
            Components = components,
            TopN = topN
        };
    }

    /// <summary>
    /// Paths are compared after NormalizePath, so separator style and letter case are ignored.
    /// Expected labels must match exactly, ordinally.
    /// </summary>
    private static void ValidateGoldenMetadata(BenchmarkPredictionRecord lexical, BertOptimizationPrediction classifier)
    {
        if (!string.Equals(NormalizePath(lexical.RelativePath), NormalizePath(classifier.RelativePath), StringComparison.Ordinal) ||
            !string.Equals(lexical.ExpectedLabel, classifier.ExpectedLabel, StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                $"Synchronized lexical/BERT predictions disagree about golden metadata for {lexical.Scenario}/seed {lexical.Seed}/cycle {lexical.Cycle}/'{lexical.RelativePath}'.");
        }
    }

    /// <summary>
    /// Builds an ordinal-keyed lookup and throws on the first repeated key, naming the source in
    /// the message.
    /// </summary>
    private static Dictionary<string, T> Unique<T>(IEnumerable<T> values, Func<T, string> keySelector, string description)
    {
        var result = new Dictionary<string, T>(StringComparer.Ordinal);

        foreach (var value in values)
        {
            var key = keySelector(value);

            if (!result.TryAdd(key, value))
            {
                throw new InvalidDataException($"Duplicate {description} prediction for {key}.");
            }
        }

        return result;
    }

    /// <summary>
    /// Fields are joined with U+001F, the ASCII unit separator, which ordinary scenario names and
    /// paths are unlikely to contain. The path is normalized so lexical and BERT rows meet on the
    /// same key.
    /// </summary>
    private static string IncomingKey(string scenario, int seed, int cycle, string relativePath)
        => $"{scenario}\u001F{seed}\u001F{cycle}\u001F{NormalizePath(relativePath)}";

    private static string FinalKey(string scenario, int seed, string relativePath)
        => $"{scenario}\u001F{seed}\u001F{NormalizePath(relativePath)}";

    /// <summary>
    /// For example, "a/B.txt" and "A\b.TXT" both become "A\B.TXT".
    /// </summary>
    private static string NormalizePath(string path)
        => path.Replace('/', '\\').ToUpperInvariant();

    /// <summary>
    /// Falls back to the record's SuggestedLabel when no separate lexical suggestion is stored.
    /// </summary>
    private static string LexicalLabel(BenchmarkPredictionRecord prediction)
        => string.IsNullOrWhiteSpace(prediction.LexicalSuggestedLabel)
            ? prediction.SuggestedLabel
            : prediction.LexicalSuggestedLabel!;

    /// <summary>
    /// Probe rows are "locked-final" whatever their cycle. Other rows fall into "cold" for cycles
    /// up to 2, "transition" for cycles 3 to 10, and "mature" for cycle 11 and above.
    /// </summary>
    private static string Phase(FusionDecision decision)
        => decision.Set == "probe"
            ? "locked-final"
            : decision.Cycle <= 2
                ? "cold"
                : decision.Cycle <= 10
                    ? "transition"
                    : "mature";

    /// <summary>
    /// Lower end of the Wilson score interval for a proportion, clamped to [0, 1]. With no trials
    /// it returns 0, so an empty history never passes a positive bound. For example, 9 of 10
    /// correct with z = 1.645 gives about 0.65.
    /// </summary>
    private static double WilsonLowerBound(int correct, int total, double zScore)
    {
        if (total <= 0)
        {
            return 0;
        }

        var observed = (double)correct / total;
        var z2 = zScore * zScore;
        var denominator = 1 + z2 / total;
        var center = observed + z2 / (2 * total);
        var adjustment = zScore * Math.Sqrt((observed * (1 - observed) / total) + (z2 / (4.0 * total * total)));
        return Math.Clamp((center - adjustment) / denominator, 0, 1);
    }
    /// <summary>
    /// Returns 0 instead of NaN or infinity when the denominator is zero.
    /// </summary>
    private static double Divide(int numerator, int denominator)
        => denominator == 0 ? 0 : (double)numerator / denominator;

    /// <summary>
    /// Running count of incoming rows per lexical label, with how many of them matched the expected
    /// label.
    /// </summary>
    private sealed record ReliabilityCounts(int Observations, int Correct);
    /// <summary>
    /// One scored decision. Correct compares the predicted label with the expected label.
    /// ClassifierSelected is true only when BERT's label replaced the lexical one.
    /// </summary>
    private sealed record FusionDecision(
        string Scenario,
        int Seed,
        int Cycle,
        string Set,
        string ExpectedLabel,
        string PredictedLabel,
        bool Correct,
        bool Confident,
        bool ClassifierSelected);
}
