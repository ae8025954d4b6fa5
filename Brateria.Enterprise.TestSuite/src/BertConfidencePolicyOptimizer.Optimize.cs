/*
 * Filters the input down to non-screening incoming, final-test and legacy-probe predictions,
 * rejects duplicate keys, and scores a fixed grid of acceptance policies separately for each
 * recipe. Each policy replays every scenario/seed stream in cycle order. Decisions for a cycle use
 * thresholds built only from earlier cycles' labels, and that cycle's rows are then added to a
 * FeedbackState. Final-test and legacy-probe rows are decided once, using everything learned from
 * incoming rows, and are never observed. Per-stream metrics are summed, and every ranking in the
 * recipe result uses the incoming totals only.
 */
namespace Brateria.Enterprise.TestSuite;

/// <summary>
/// Applies confidence acceptance policies to existing BERT suggested-label prediction output. No model is trained.
/// Candidate metrics are replayed sequentially in each generated scenario; complete-cycle feedback becomes
/// available only for predictions from later cycles, and final-test/legacy labels never influence policy selection.
/// </summary>
public static class BertConfidencePolicyOptimizer
{
    /// <summary>
    /// Fractions of the gap between a label's most confident observed error and 1. With errors
    /// peaking at 0.9, margin 0 requires confidence above 0.9 and margin 0.5 requires above 0.95.
    /// Margin 1 puts the bound at exactly 1.
    /// </summary>
    private static readonly double[] GuardMargins = [0, 0.1, 0.25, 0.5, 0.75, 1];
    /// <summary>
    /// Number of recorded errors a label needs before the error guard starts rejecting its
    /// predictions.
    /// </summary>
    private static readonly int[] GuardMinimumErrors = [1, 2, 3];
    /// <summary>
    /// Plain observed precision that a per-type empirical threshold must reach.
    /// </summary>
    private static readonly double[] EmpiricalTargets = [0.95, 1];
    /// <summary>
    /// Targets compared against the Wilson lower bound rather than raw precision, so they need more
    /// evidence than the same empirical target.
    /// </summary>
    private static readonly double[] WilsonTargets = [0.8, 0.85, 0.9, 0.925, 0.95];
    /// <summary>
    /// Serves as both the minimum number of observations before any threshold is computed and the
    /// minimum number accepted at a chosen threshold.
    /// </summary>
    private static readonly int[] ThresholdMinimumAcceptances = [3, 5, 10];

    public static BertConfidencePolicyOptimizationResult Optimize(
        IReadOnlyList<BertOptimizationPrediction> predictions,
        int confidentErrorPenalty = 100)
    {
        // Each confident error already counts as one review action, so a penalty of 1 adds nothing
        // extra. The extra cost is penalty minus one per confident error.
        ArgumentOutOfRangeException.ThrowIfLessThan(confidentErrorPenalty, 1);
        var fullPredictions = predictions.Where(prediction => !prediction.Screening && prediction.Set is "incoming" or "final-test" or "legacy-probe").ToArray();
        if (fullPredictions.Length == 0)
        {
            throw new InvalidDataException("No full BERT incoming/final/legacy predictions were found.");
        }

        // The key includes Set and DocumentId, so one document may appear once in each set of a
        // cycle. Only a repeat within the same set and cycle is rejected.
        var duplicate = fullPredictions
            .GroupBy(prediction => (prediction.Recipe, prediction.Scenario, prediction.Seed, prediction.Cycle, prediction.Set, prediction.DocumentId))
            .FirstOrDefault(group => group.Count() > 1);
        if (duplicate is not null)
        {
            throw new InvalidDataException($"Duplicate BERT prediction key encountered for recipe '{duplicate.Key.Recipe}', {duplicate.Key.Scenario}/seed {duplicate.Key.Seed}/cycle {duplicate.Key.Cycle}/{duplicate.Key.Set}/document {duplicate.Key.DocumentId}.");
        }

        var recipes = new List<BertConfidenceRecipeOptimization>();
        foreach (var recipeGroup in fullPredictions.GroupBy(prediction => prediction.Recipe, StringComparer.Ordinal))
        {
            // The grid does not depend on the data, so every recipe is scored against the same
            // candidates.
            IReadOnlyList<BertConfidencePolicyParameters> parameterSets = BuildCandidates();
            var candidates = parameterSets
                .Select(parameter => EvaluateCandidate(recipeGroup.ToArray(), parameter, confidentErrorPenalty))
                .ToArray();
            // Single throws unless the grid holds exactly one ModelCalibration entry. That entry
            // accepts whatever the model marked confident and acts as the baseline.
            BertConfidencePolicyCandidate raw = candidates.Single(candidate => candidate.Parameters.Kind == BertConfidencePolicyKind.ModelCalibration);
            // Lexicographic ranking: fewest confident errors first, then fewest review actions,
            // then highest coverage, with the name as a deterministic tie-break.
            var best = candidates
                .OrderBy(candidate => candidate.Incoming.ConfidentErrors)
                .ThenBy(candidate => candidate.Incoming.ReviewActions)
                .ThenByDescending(candidate => candidate.Incoming.Coverage)
                .ThenBy(candidate => candidate.Parameters.Name, StringComparer.Ordinal)
                .First();
            // Cost-first ranking. With penalty 100, 40 review actions that include 2 confident
            // errors cost 40 + 99 × 2 = 238.
            var cost = candidates
                .OrderBy(candidate => candidate.Incoming.OperationalCost)
                .ThenBy(candidate => candidate.Incoming.ConfidentErrors)
                .ThenBy(candidate => candidate.Incoming.ReviewActions)
                .ThenByDescending(candidate => candidate.Incoming.Coverage)
                .ThenBy(candidate => candidate.Parameters.Name, StringComparer.Ordinal)
                .First();
            recipes.Add(new BertConfidenceRecipeOptimization(
                recipeGroup.Key,
                candidates.Length,
                "Only chronological incoming predictions select policies; complete-cycle feedback is delayed, and final-test/legacy labels are reporting-only.",
                best,
                cost,
                raw,
                Pareto(candidates),
                candidates.OrderBy(candidate => candidate.Incoming.ConfidentErrors).ThenBy(candidate => candidate.Incoming.ReviewActions).Take(15).ToArray(),
                candidates.OrderBy(candidate => candidate.Incoming.OperationalCost).ThenBy(candidate => candidate.Incoming.ConfidentErrors).Take(15).ToArray()));
        }

        return new BertConfidencePolicyOptimizationResult(fullPredictions.Length, confidentErrorPenalty, recipes);
    }

    /// <summary>
    /// Streams are keyed only by scenario and seed, so the caller passes rows for a single recipe,
    /// as Optimize does.
    /// </summary>
    public static BertConfidencePolicyCandidate EvaluateCandidate(
        IReadOnlyList<BertOptimizationPrediction> predictions,
        BertConfidencePolicyParameters parameters,
        int confidentErrorPenalty = 100)
    {
        var streams = new List<BertConfidencePolicyStreamMetrics>();
        foreach (var stream in predictions.GroupBy(prediction => (prediction.Scenario, prediction.Seed)))
        {
            var feedback = new FeedbackState();
            var incoming = new List<Decision>();
            // Cycles are replayed in ascending order because each cycle's thresholds depend on all
            // earlier cycles.
            foreach (var cycle in stream.Where(prediction => prediction.Set == "incoming").GroupBy(prediction => prediction.Cycle).OrderBy(group => group.Key))
            {
                var cycleRows = cycle.ToArray();
                // The context is built before this cycle's rows are observed, so no row's own
                // label or a same-cycle label can affect its decision.
                PolicyContext context = BuildContext(parameters, feedback);
                incoming.AddRange(cycleRows.Select(prediction => Decide(prediction, parameters, feedback, context)));
                foreach (BertOptimizationPrediction row in cycleRows)
                {
                    // Feedback is recorded for every row in the cycle, accepted or not, which
                    // models delayed complete-cycle labelling.
                    feedback.Observe(row, parameters);
                }
            }

            // One context, built from all incoming feedback, is shared by final-test and legacy
            // rows. Those rows never feed back into the state.
            PolicyContext finalContext = BuildContext(parameters, feedback);
            Decision[] finalTest = stream
                .Where(prediction => prediction.Set == "final-test")
                .Select(prediction => Decide(prediction, parameters, feedback, finalContext))
                .ToArray();
            Decision[] legacy = stream
                .Where(prediction => prediction.Set == "legacy-probe")
                .Select(prediction => Decide(prediction, parameters, feedback, finalContext))
                .ToArray();
            streams.Add(new BertConfidencePolicyStreamMetrics(
                stream.Key.Scenario,
                stream.Key.Seed,
                Metrics(incoming, confidentErrorPenalty),
                Metrics(finalTest, confidentErrorPenalty),
                Metrics(legacy, confidentErrorPenalty)));
        }

        // Besides the summed totals, records the worst single-stream incoming coverage, or 0 when
        // there are no streams.
        return new BertConfidencePolicyCandidate(
            parameters,
            Sum(streams.Select(stream => stream.Incoming), confidentErrorPenalty),
            Sum(streams.Select(stream => stream.FinalTest), confidentErrorPenalty),
            Sum(streams.Select(stream => stream.LegacyProbe), confidentErrorPenalty),
            streams.Count == 0 ? 0 : streams.Min(stream => stream.Incoming.Coverage),
            streams);
    }

    /// <summary>
    /// Produces 1 baseline, 18 error-guard, 12 empirical and 90 Wilson entries, for 121 candidates
    /// in total.
    /// </summary>
    private static IReadOnlyList<BertConfidencePolicyParameters> BuildCandidates()
    {
        var candidates = new List<BertConfidencePolicyParameters>
        {
            new(BertConfidencePolicyKind.ModelCalibration, 0.95, 3, 0, 1, false),
        };
        foreach (double margin in GuardMargins)
        {
            foreach (int errors in GuardMinimumErrors)
            {
                candidates.Add(new BertConfidencePolicyParameters(BertConfidencePolicyKind.ErrorGuard, 0.95, 3, margin, errors, false));
            }
        }

        foreach (bool overrideSoftmax in new[] { false, true })
        {
            foreach (double target in EmpiricalTargets)
            {
                foreach (int minimum in ThresholdMinimumAcceptances)
                {
                    candidates.Add(new BertConfidencePolicyParameters(BertConfidencePolicyKind.EmpiricalPerType, target, minimum, 0, 1, overrideSoftmax));
                }
            }
        }

        foreach (BertConfidencePolicyKind kind in new[] { BertConfidencePolicyKind.WilsonPerType, BertConfidencePolicyKind.WilsonGlobal, BertConfidencePolicyKind.WilsonHierarchical })
        {
            foreach (bool overrideSoftmax in new[] { false, true })
            {
                foreach (double target in WilsonTargets)
                {
                    foreach (int minimum in ThresholdMinimumAcceptances)
                    {
                        candidates.Add(new BertConfidencePolicyParameters(kind, target, minimum, 0, 1, overrideSoftmax));
                    }
                }
            }
        }

        return candidates;
    }

    /// <summary>
    /// Acceptance passes two gates. The first is eligibility: the model's own confidence flag, or
    /// the softmax override. The second is a check specific to the policy kind.
    /// </summary>
    private static Decision Decide(
        BertOptimizationPrediction prediction,
        BertConfidencePolicyParameters parameters,
        FeedbackState state,
        PolicyContext context)
    {
        bool hasLabel = !string.IsNullOrWhiteSpace(prediction.SuggestedLabel);
        // The override applies only to threshold-based kinds. It also lets in unconfident rows
        // whose abstain reason is absent or "confidence", so a learned threshold can replace the
        // model's softmax cutoff. Rows without a label are never accepted.
        bool acceptable = parameters.OverrideSoftmaxThreshold && parameters.Kind is
            BertConfidencePolicyKind.EmpiricalPerType or BertConfidencePolicyKind.WilsonPerType or BertConfidencePolicyKind.WilsonGlobal or BertConfidencePolicyKind.WilsonHierarchical
            ? hasLabel && IsSoftmaxOverrideEligible(prediction)
            : prediction.IsConfident && hasLabel;
        if (acceptable && hasLabel)
        {
            string label = prediction.SuggestedLabel!;
            // ErrorGuard example: a label has errors at 0.8 and 0.9, minimum errors is 2 and the
            // margin is 0.5. The bound is 0.9 + 0.5 × 0.1 = 0.95, so a confidence of 0.95 is
            // rejected and 0.96 is accepted.
            acceptable = parameters.Kind switch
            {
                BertConfidencePolicyKind.ModelCalibration => true,
                BertConfidencePolicyKind.ErrorGuard => !state.Errors.TryGetValue(label, out var errors)
                    || errors.Count < parameters.MinimumErrorsBeforeGuard
                    || prediction.Confidence > errors.Max(observation => observation.Confidence) + parameters.ErrorGuardMargin * (1 - errors.Max(observation => observation.Confidence)),
                BertConfidencePolicyKind.EmpiricalPerType or BertConfidencePolicyKind.WilsonPerType => context.ByLabel.TryGetValue(label, out var threshold)
                    && threshold is not null
                    && prediction.Confidence >= threshold.Value,
                BertConfidencePolicyKind.WilsonGlobal => context.GlobalThreshold is not null && prediction.Confidence >= context.GlobalThreshold.Value,
                BertConfidencePolicyKind.WilsonHierarchical => (context.ByLabel.GetValueOrDefault(label) ?? context.GlobalThreshold) is { } labelThreshold
                    && prediction.Confidence >= labelThreshold,
                _ => throw new ArgumentOutOfRangeException(nameof(parameters.Kind)),
            };
        }

        // The decision keeps the true correctness next to the accept flag, so Metrics can count
        // confident errors.
        return new Decision(prediction.Correct, acceptable);
    }

    private static bool IsSoftmaxOverrideEligible(BertOptimizationPrediction prediction)
        => prediction.IsConfident
            || prediction.AbstainReason is null or "confidence";

    /// <summary>
    /// Per-label thresholds are computed for every label seen in feedback so far. A global
    /// threshold is computed only for the global and hierarchical kinds. Empirical kinds compare
    /// raw precision instead of the Wilson bound.
    /// </summary>
    private static PolicyContext BuildContext(BertConfidencePolicyParameters parameters, FeedbackState state)
    {
        bool perType = parameters.Kind is BertConfidencePolicyKind.EmpiricalPerType or BertConfidencePolicyKind.WilsonPerType or BertConfidencePolicyKind.WilsonHierarchical;
        bool global = parameters.Kind is BertConfidencePolicyKind.WilsonGlobal or BertConfidencePolicyKind.WilsonHierarchical;
        bool wilson = parameters.Kind is BertConfidencePolicyKind.WilsonPerType or BertConfidencePolicyKind.WilsonGlobal or BertConfidencePolicyKind.WilsonHierarchical;
        Dictionary<string, double?> byLabel = perType
            ? state.ByLabel.ToDictionary(item => item.Key, item => ChooseThreshold(item.Value, parameters, wilson), StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, double?>(StringComparer.OrdinalIgnoreCase);
        double? globalThreshold = global ? ChooseThreshold(state.All, parameters, wilson) : null;
        return new PolicyContext(globalThreshold, byLabel);
    }

    /// <summary>
    /// Scans the distinct observed confidences in ascending order and returns the lowest one that
    /// meets the target. This gives the widest acceptance that qualifies. Example with empirical
    /// target 0.95 and minimum 3: confidences 0.6 (wrong), 0.7, 0.8 and 0.9 (correct). At 0.6, 3 of
    /// 4 are correct (0.75). At 0.7, 3 of 3 are correct, so 0.7 is returned.
    /// </summary>
    private static double? ChooseThreshold(IReadOnlyList<Observation> observations, BertConfidencePolicyParameters parameters, bool wilson)
    {
        // With too little feedback there is no threshold, and per-type acceptance then rejects.
        if (observations is null || observations.Count < parameters.MinimumAcceptances)
        {
            return null;
        }

        foreach (double threshold in observations.Select(observation => observation.Confidence).Distinct().Order())
        {
            Observation[] accepted = observations.Where(observation => observation.Confidence >= threshold).ToArray();
            // Higher thresholds accept fewer rows, so once a threshold falls below the minimum,
            // every later one does too.
            if (accepted.Length < parameters.MinimumAcceptances)
            {
                continue;
            }

            double precision = (double)accepted.Count(observation => observation.Correct) / accepted.Length;
            double lower = precision;
            if (wilson)
            {
                // Z is the one-sided 95% normal quantile, used in the Wilson score lower bound.
                // With all n accepted rows correct, the bound reduces to 1 / (1 + Z²/n). For n =
                // 10 that is about 0.787, below the 0.8 target, so 11 perfect rows are the fewest
                // that can reach 0.8.
                const double Z = 1.6448536269514722;
                const double ZSquared = Z * Z;
                double denominator = 1 + ZSquared / accepted.Length;
                lower = (precision + ZSquared / (2 * accepted.Length) - Z * Math.Sqrt((precision * (1 - precision) + ZSquared / (4 * accepted.Length)) / accepted.Length)) / denominator;
            }

            if (lower >= parameters.TargetPrecision)
            {
                return threshold;
            }
        }

        return null;
    }

    /// <summary>
    /// Review actions count every row not accepted plus every accepted row that was wrong. Cost
    /// then adds the extra penalty per confident error.
    /// </summary>
    private static BertConfidencePolicyMetrics Metrics(IEnumerable<Decision> source, int confidentErrorPenalty)
    {
        Decision[] decisions = source.ToArray();
        int correct = decisions.Count(decision => decision.Correct);
        int confident = decisions.Count(decision => decision.Confident);
        int confidentCorrect = decisions.Count(decision => decision.Confident && decision.Correct);
        int confidentErrors = confident - confidentCorrect;
        int review = decisions.Count(decision => !decision.Confident || !decision.Correct);
        return new BertConfidencePolicyMetrics(
            decisions.Length,
            correct,
            Divide(correct, decisions.Length),
            confident,
            Divide(confident, decisions.Length),
            confidentCorrect,
            Divide(confidentCorrect, confident),
            confidentErrors,
            review,
            review + (long)Math.Max(0, confidentErrorPenalty - 1) * confidentErrors);
    }

    /// <summary>
    /// Rates are recomputed from the summed counts rather than averaged, so larger streams weigh
    /// more. Cost is recomputed from the summed review actions.
    /// </summary>
    private static BertConfidencePolicyMetrics Sum(IEnumerable<BertConfidencePolicyMetrics> source, int confidentErrorPenalty)
    {
        BertConfidencePolicyMetrics[] metrics = source.ToArray();
        int count = metrics.Sum(metric => metric.Count);
        int correct = metrics.Sum(metric => metric.Correct);
        int confident = metrics.Sum(metric => metric.Confident);
        int confidentCorrect = metrics.Sum(metric => metric.ConfidentCorrect);
        int confidentErrors = confident - confidentCorrect;
        int review = metrics.Sum(metric => metric.ReviewActions);
        return new BertConfidencePolicyMetrics(
            count,
            correct,
            Divide(correct, count),
            confident,
            Divide(confident, count),
            confidentCorrect,
            Divide(confidentCorrect, confident),
            confidentErrors,
            review,
            review + (long)Math.Max(0, confidentErrorPenalty - 1) * confidentErrors);
    }

    /// <summary>
    /// A candidate is dropped only if another is no worse on both confident errors and review
    /// actions, and strictly better on at least one. Candidates tied on both are all kept.
    /// </summary>
    private static IReadOnlyList<BertConfidencePolicyCandidate> Pareto(IReadOnlyList<BertConfidencePolicyCandidate> candidates)
        => candidates
            .Where(candidate => !candidates.Any(other => other != candidate
                && other.Incoming.ConfidentErrors <= candidate.Incoming.ConfidentErrors
                && other.Incoming.ReviewActions <= candidate.Incoming.ReviewActions
                && (other.Incoming.ConfidentErrors < candidate.Incoming.ConfidentErrors
                    || other.Incoming.ReviewActions < candidate.Incoming.ReviewActions)))
            .OrderBy(candidate => candidate.Incoming.ConfidentErrors)
            .ThenBy(candidate => candidate.Incoming.ReviewActions)
            .ThenByDescending(candidate => candidate.Incoming.Coverage)
            .ToArray();

    /// <summary>
    /// Empty denominators yield 0. For example, a policy that accepts nothing reports confident
    /// precision 0.
    /// </summary>
    private static double Divide(int numerator, int denominator) => denominator == 0 ? 0 : (double)numerator / denominator;

    /// <summary>
    /// Label keys ignore case, matching the dictionaries built in BuildContext.
    /// </summary>
    private sealed class FeedbackState
    {
        public List<Observation> All { get; } = [];
        public Dictionary<string, List<Observation>> ByLabel { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, List<Observation>> Errors { get; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Unlabelled rows are skipped. Under the softmax override, rows that the override could
        /// never accept are also left out, so threshold statistics describe the same population the
        /// policy can accept.
        /// </summary>
        public void Observe(BertOptimizationPrediction prediction, BertConfidencePolicyParameters parameters)
        {
            if (string.IsNullOrWhiteSpace(prediction.SuggestedLabel))
            {
                return;
            }
            bool softmaxOverride = parameters.OverrideSoftmaxThreshold && parameters.Kind is
                BertConfidencePolicyKind.EmpiricalPerType or BertConfidencePolicyKind.WilsonPerType or BertConfidencePolicyKind.WilsonGlobal or BertConfidencePolicyKind.WilsonHierarchical;
            if (softmaxOverride && !IsSoftmaxOverrideEligible(prediction))
            {
                return;
            }
            var observation = new Observation(prediction.Confidence, prediction.Correct);
            All.Add(observation);
            if (!ByLabel.TryGetValue(prediction.SuggestedLabel!, out var labelObservations))
            {
                ByLabel[prediction.SuggestedLabel!] = labelObservations = [];
            }
            labelObservations.Add(observation);
            // Only wrong predictions enter Errors, which the error guard uses for its count and
            // its highest error confidence.
            if (!prediction.Correct)
            {
                if (!Errors.TryGetValue(prediction.SuggestedLabel!, out var labelErrors))
                {
                    Errors[prediction.SuggestedLabel!] = labelErrors = [];
                }
                labelErrors.Add(observation);
            }
        }
    }

    /// <summary>
    /// One labelled feedback row: its confidence and whether the suggestion was correct.
    /// </summary>
    private sealed record Observation(double Confidence, bool Correct);
    private sealed record Decision(bool Correct, bool Confident);
    /// <summary>
    /// A null global threshold or label entry means no qualifying threshold was found.
    /// </summary>
    private sealed record PolicyContext(double? GlobalThreshold, IReadOnlyDictionary<string, double?> ByLabel);
}
