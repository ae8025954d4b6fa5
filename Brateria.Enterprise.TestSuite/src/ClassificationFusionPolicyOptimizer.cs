/*
 * Grid-searches several families of label-fusion rules over stored benchmark predictions. Each
 * rule decides, per record, whether to take the classifier's top label or the lexical label. Every
 * family evaluator replays each (Scenario, Seed) stream cycle by cycle. It decides all records of
 * a cycle from state built on earlier cycles, then updates that state with the cycle's true
 * labels. Only the highest-numbered probe cycle is then scored against the end state, without
 * further updates. Optimize ranks each family's grid by incoming accuracy, macro F1 and
 * worst-stream accuracy, and CrossValidate repeats the adaptive-family selection with one stream
 * held out at a time; probe metrics never enter any ranking.
 */
namespace Brateria.Enterprise.TestSuite;

/// <summary>
/// Evaluates report-only adaptive fusion policies on preserved incoming prediction logs.
/// </summary>
public static class ClassificationFusionPolicyOptimizer
{
    /// <summary>
    /// Grid for the adaptive family: every combination of these five lists becomes one candidate,
    /// 4*5*4*5*3 = 1200 in all.
    /// </summary>
    private static readonly double[] ColdThresholds = [0.45, 0.50, 0.55, 0.60];
    private static readonly double[] MatureThresholds = [0.80, 0.85, 0.90, 0.925, 0.95];
    private static readonly int[] MinimumObservations = [10, 20, 30, 40];
    private static readonly double[] MinimumLowerBounds = [0.60, 0.70, 0.75, 0.80, 0.85];
    /// <summary>
    /// z values fed to WilsonLowerBound; a larger z widens the interval and lowers the bound, so
    /// lexical maturity is harder to reach.
    /// </summary>
    private static readonly double[] ZScores = [1.0, 1.2815515655446004, 1.6448536269514722];

    /// <summary>
    /// Thresholds that OnlinePerTypeState scores for each lexical label. With confidences no
    /// greater than 1.0, the 1.01 entry is never met, so it stands for always keeping the lexical
    /// label.
    /// </summary>
    private static readonly double[] PerTypeThresholdCandidates =
        [0.45, 0.50, 0.55, 0.60, 0.70, 0.80, 0.85, 0.90, 0.925, 0.95, 0.975, 1.01];
    /// <summary>
    /// Online per-type grid, 3*5*5 = 75 candidates.
    /// </summary>
    private static readonly double[] PerTypeColdThresholds = [0.50, 0.60, 0.90];
    private static readonly int[] PerTypeMinimumObservations = [5, 10, 20, 30, 40];
    private static readonly double[] PerTypeGlobalPriorStrengths = [0.0, 2.0, 5.0, 10.0, 20.0];

    /// <summary>
    /// Distribution-aware grid, 3*4*4*4*5 = 960 candidates.
    /// </summary>
    private static readonly double[] DistributionColdThresholds = [0.50, 0.60, 0.90];
    private static readonly double[] DistributionBalancedThresholds = [0.85, 0.90, 0.925, 0.95];
    private static readonly double[] DistributionSkewedThresholds = [0.45, 0.50, 0.55, 0.60];
    private static readonly int[] DistributionMinimumObservations = [30, 50, 100, 200];
    private static readonly double[] DistributionBalancedMaximumShares = [0.12, 0.15, 0.18, 0.20, 0.25];

    /// <summary>
    /// Meta-classifier grid, 3*4*6*2 = 144 candidates.
    /// </summary>
    private static readonly double[] MetaColdThresholds = [0.50, 0.60, 0.90];
    private static readonly int[] MetaMinimumDecisiveObservations = [5, 10, 20, 40];
    private static readonly double[] MetaAggressiveness = [0.01, 0.05, 0.10, 0.50, 1.0, 5.0];
    private static readonly bool[] MetaPairFeatures = [false, true];

    /// <summary>
    /// Must match the nested loops in CreateAdaptiveCandidates; it sizes that list and is reported
    /// as the candidate count by CrossValidate.
    /// </summary>
    private static int AdaptiveCandidateCount =>
        ColdThresholds.Length *
        MatureThresholds.Length *
        MinimumObservations.Length *
        MinimumLowerBounds.Length *
        ZScores.Length;

    /// <summary>
    /// Optimizes on incoming cycles and reports a final held-out/adaptive probe separately.
    /// </summary>
    public static ClassificationFusionPolicyOptimizationResult? Optimize(
        IReadOnlyList<BenchmarkPredictionRecord> predictions)
    {
        // Only records of the ConfiguredContentMatch variant are scored; the match is against the
        // enum member's name string.
        var resolved = predictions
            .Where(item => item.Variant == BenchmarkRuntimeVariant.ConfiguredContentMatch.ToString())
            .ToArray();

        // Returns null when no record, or no record carrying a classifier label, is left, since
        // every Decide method then selects the lexical label.
        if (resolved.Length == 0 || resolved.All(item => string.IsNullOrWhiteSpace(item.Components.ClassifierTopLabel)))
        {
            return null;
        }

        var adaptive = CreateAdaptiveCandidates(resolved);
        var adaptiveRanked = OrderAdaptiveCandidates(adaptive);
        // Safe to index because the adaptive grid always holds 1200 candidates.
        var selected = adaptiveRanked[0];
        // Baseline that never matures: a Wilson bound with positive z stays below 1.0 for any
        // finite count, so the 1.0 bound requirement fails and only the cold threshold applies. At
        // 1.01 the classifier is chosen only for confidence at or above 1.01, so inputs within [0,
        // 1] always take the lexical label.
        var fixedBest = EvaluateCandidate(
            resolved,
            new ClassificationFusionPolicyParameters(
                ColdClassifierThreshold: 1.01,
                MatureClassifierThreshold: 1.01,
                MinimumLexicalObservations: int.MaxValue,
                MinimumLexicalPrecisionLowerBound: 1.0,
                PrecisionZScore: 1.6448536269514722));
        // Same locked maturity, so one threshold of 0.5 applies to every record: the classifier
        // wins whenever its confidence is at least 0.5.
        var classifierOnly = EvaluateCandidate(
            resolved,
            new ClassificationFusionPolicyParameters(
                ColdClassifierThreshold: 0.5,
                MatureClassifierThreshold: 0.5,
                MinimumLexicalObservations: int.MaxValue,
                MinimumLexicalPrecisionLowerBound: 1.0,
                PrecisionZScore: 1.6448536269514722));
        // Same locked maturity with a single 0.9 threshold, so the lexical label is kept unless
        // the classifier is at least 0.9 confident.
        var lexicalStrong = EvaluateCandidate(
            resolved,
            new ClassificationFusionPolicyParameters(
                ColdClassifierThreshold: 0.9,
                MatureClassifierThreshold: 0.9,
                MinimumLexicalObservations: int.MaxValue,
                MinimumLexicalPrecisionLowerBound: 1.0,
                PrecisionZScore: 1.6448536269514722));

        var onlinePerType = new List<OnlinePerTypeFusionPolicyCandidate>();
        foreach (var coldThreshold in PerTypeColdThresholds)
        {
            foreach (var minimumTypeObservations in PerTypeMinimumObservations)
            {
                foreach (var priorStrength in PerTypeGlobalPriorStrengths)
                {
                    onlinePerType.Add(EvaluateOnlinePerTypeCandidate(
                        resolved,
                        new OnlinePerTypeFusionPolicyParameters(
                            coldThreshold,
                            minimumTypeObservations,
                            priorStrength)));
                }
            }
        }

        // Ranking uses incoming metrics only. Parameter tie-breaks favour more required
        // observations, a stronger prior and a higher cold threshold. OrderBy is stable, so any
        // remaining ties keep grid order.
        var onlinePerTypeRanked = onlinePerType
            .OrderByDescending(item => item.Incoming.Accuracy)
            .ThenByDescending(item => item.Incoming.MacroF1)
            .ThenByDescending(item => item.WorstIncomingStreamAccuracy)
            .ThenByDescending(item => item.Parameters.MinimumTypeObservations)
            .ThenByDescending(item => item.Parameters.GlobalPriorStrength)
            .ThenByDescending(item => item.Parameters.ColdClassifierThreshold)
            .ToArray();

        var distributionAware = new List<DistributionAwareFusionPolicyCandidate>();
        foreach (var coldThreshold in DistributionColdThresholds)
        {
            foreach (var balancedThreshold in DistributionBalancedThresholds)
            {
                foreach (var skewedThreshold in DistributionSkewedThresholds)
                {
                    foreach (var minimumObservations in DistributionMinimumObservations)
                    {
                        foreach (var balancedShare in DistributionBalancedMaximumShares)
                        {
                            distributionAware.Add(EvaluateDistributionAwareCandidate(
                                resolved,
                                new DistributionAwareFusionPolicyParameters(
                                    coldThreshold,
                                    balancedThreshold,
                                    skewedThreshold,
                                    minimumObservations,
                                    balancedShare)));
                        }
                    }
                }
            }
        }

        // Among equal scores, a smaller balanced-share cap is preferred (ascending), then higher
        // thresholds.
        var distributionAwareRanked = distributionAware
            .OrderByDescending(item => item.Incoming.Accuracy)
            .ThenByDescending(item => item.Incoming.MacroF1)
            .ThenByDescending(item => item.WorstIncomingStreamAccuracy)
            .ThenByDescending(item => item.Parameters.MinimumObservations)
            .ThenBy(item => item.Parameters.BalancedMaximumLabelShare)
            .ThenByDescending(item => item.Parameters.BalancedClassifierThreshold)
            .ThenByDescending(item => item.Parameters.SkewedClassifierThreshold)
            .ThenByDescending(item => item.Parameters.ColdClassifierThreshold)
            .ToArray();

        var metaClassifier = new List<MetaClassifierFusionPolicyCandidate>();
        foreach (var coldThreshold in MetaColdThresholds)
        {
            foreach (var minimumDecisiveObservations in MetaMinimumDecisiveObservations)
            {
                foreach (var aggressiveness in MetaAggressiveness)
                {
                    foreach (var includeLabelPairFeature in MetaPairFeatures)
                    {
                        metaClassifier.Add(EvaluateMetaClassifierCandidate(
                            resolved,
                            new MetaClassifierFusionPolicyParameters(
                                coldThreshold,
                                minimumDecisiveObservations,
                                aggressiveness,
                                includeLabelPairFeature)));
                    }
                }
            }
        }

        // Ties prefer more decisive observations, then lower aggressiveness, then the variant
        // without the pair feature, since false sorts before true.
        var metaClassifierRanked = metaClassifier
            .OrderByDescending(item => item.Incoming.Accuracy)
            .ThenByDescending(item => item.Incoming.MacroF1)
            .ThenByDescending(item => item.WorstIncomingStreamAccuracy)
            .ThenByDescending(item => item.Parameters.MinimumDecisiveObservations)
            .ThenBy(item => item.Parameters.Aggressiveness)
            .ThenBy(item => item.Parameters.IncludeLabelPairFeature)
            .ThenByDescending(item => item.Parameters.ColdClassifierThreshold)
            .ToArray();

        // Each family reports its grid size, its best candidate and its top 25; only the adaptive
        // family also carries the three fixed baselines.
        return new ClassificationFusionPolicyOptimizationResult(
            "Incoming predictions before feedback; final probe is report-only.",
            adaptive.Length,
            selected,
            fixedBest,
            classifierOnly,
            lexicalStrong,
            adaptiveRanked.Take(25).ToArray(),
            onlinePerType.Count,
            onlinePerTypeRanked[0],
            onlinePerTypeRanked.Take(25).ToArray(),
            distributionAware.Count,
            distributionAwareRanked[0],
            distributionAwareRanked.Take(25).ToArray(),
            metaClassifier.Count,
            metaClassifierRanked[0],
            metaClassifierRanked.Take(25).ToArray());
    }

    /// <summary>
    /// Evaluates the adaptive family with leave-one-scenario/seed-stream-out selection.
    /// Held-out incoming and final-probe metrics are report-only and are not used for choosing the fold policy.
    /// </summary>
    public static ClassificationFusionPolicyCrossValidationResult? CrossValidate(
        IReadOnlyList<BenchmarkPredictionRecord> predictions)
    {
        // Unlike Optimize, a null list is rejected here with an explicit exception.
        ArgumentNullException.ThrowIfNull(predictions);

        var resolved = predictions
            .Where(item => item.Variant == BenchmarkRuntimeVariant.ConfiguredContentMatch.ToString())
            .ToArray();

        if (resolved.Length == 0 || resolved.All(item => string.IsNullOrWhiteSpace(item.Components.ClassifierTopLabel)))
        {
            return null;
        }

        // One fold per distinct (Scenario, Seed) stream, ordered by ordinal scenario then seed, so
        // fold order is repeatable.
        var heldOutKeys = resolved
            .Select(item => (item.Scenario, item.Seed))
            .Distinct()
            .OrderBy(item => item.Scenario, StringComparer.Ordinal)
            .ThenBy(item => item.Seed)
            .ToArray();

        // At least two streams are needed so each fold's training set is non-empty and ranked[0]
        // exists.
        if (heldOutKeys.Length < 2)
        {
            return null;
        }

        var folds = new List<ClassificationFusionPolicyCrossValidationFold>(heldOutKeys.Length);
        foreach (var heldOutKey in heldOutKeys)
        {
            // Training holds every other stream; a record is excluded only when both scenario and
            // seed match the held-out key.
            var training = resolved
                .Where(item => item.Scenario != heldOutKey.Scenario || item.Seed != heldOutKey.Seed)
                .ToArray();
            var validation = resolved
                .Where(item => item.Scenario == heldOutKey.Scenario && item.Seed == heldOutKey.Seed)
                .ToArray();

            // The full 1200-candidate grid is re-run per fold, so cost grows with folds times grid
            // size.
            var adaptive = CreateAdaptiveCandidates(training);
            var ranked = OrderAdaptiveCandidates(adaptive);
            var selected = ranked[0];
            // The held-out stream is replayed from empty history: EvaluateCandidate builds its
            // reliability counts only from the validation stream's own earlier cycles.
            var heldOut = EvaluateCandidate(validation, selected.Parameters);

            folds.Add(new ClassificationFusionPolicyCrossValidationFold(
                heldOutKey.Scenario,
                heldOutKey.Seed,
                selected.Parameters,
                selected.Incoming,
                heldOut.Incoming,
                heldOut.FinalProbe));
        }

        // Held-out metrics are pooled across folds by AggregateMetrics; the minimum is taken over
        // fold accuracies, and at least two folds exist here.
        return new ClassificationFusionPolicyCrossValidationResult(
            "Leave-one-scenario/seed-stream-out; parameter selection uses incoming predictions from the other streams only; locked probes are report-only.",
            AdaptiveCandidateCount,
            AggregateMetrics(folds.Select(item => item.HeldOutIncoming)),
            AggregateMetrics(folds.Select(item => item.HeldOutFinalProbe)),
            folds.Min(item => item.HeldOutIncoming.Accuracy),
            folds);
    }

    private static ClassificationFusionPolicyCandidate[] CreateAdaptiveCandidates(
        IReadOnlyList<BenchmarkPredictionRecord> predictions)
    {
        var candidates = new List<ClassificationFusionPolicyCandidate>(AdaptiveCandidateCount);
        foreach (var coldThreshold in ColdThresholds)
        {
            foreach (var matureThreshold in MatureThresholds)
            {
                foreach (var minimumObservations in MinimumObservations)
                {
                    foreach (var lowerBound in MinimumLowerBounds)
                    {
                        foreach (var zScore in ZScores)
                        {
                            candidates.Add(EvaluateCandidate(
                                predictions,
                                new ClassificationFusionPolicyParameters(
                                    coldThreshold,
                                    matureThreshold,
                                    minimumObservations,
                                    lowerBound,
                                    zScore)));
                        }
                    }
                }
            }
        }

        return candidates.ToArray();
    }

    private static ClassificationFusionPolicyCandidate[] OrderAdaptiveCandidates(
        IEnumerable<ClassificationFusionPolicyCandidate> candidates)
    {
        return candidates
            .OrderByDescending(item => item.Incoming.Accuracy)
            .ThenByDescending(item => item.Incoming.MacroF1)
            .ThenByDescending(item => item.WorstIncomingStreamAccuracy)
            .ThenByDescending(item => item.Parameters.MinimumLexicalPrecisionLowerBound)
            .ThenByDescending(item => item.Parameters.MinimumLexicalObservations)
            .ThenByDescending(item => item.Parameters.PrecisionZScore)
            .ThenByDescending(item => item.Parameters.MatureClassifierThreshold)
            .ThenByDescending(item => item.Parameters.ColdClassifierThreshold)
            .ToArray();
    }

    /// <summary>
    /// Pools metrics by record count. Example: fold A with 10 records and F1 0.8 plus fold B with
    /// 30 and F1 0.6 gives macro F1 (8 + 18) / 40 = 0.65; accuracy is total correct over total
    /// count.
    /// </summary>
    private static ClassificationFusionPolicyMetrics AggregateMetrics(
        IEnumerable<ClassificationFusionPolicyMetrics> metrics)
    {
        var items = metrics.ToArray();
        var count = items.Sum(item => item.Count);
        // With no records at all, zeros are returned instead of dividing by zero.
        if (count == 0)
        {
            return new ClassificationFusionPolicyMetrics(0, 0, 0.0, 0.0, 0, 0);
        }

        var correct = items.Sum(item => item.Correct);
        return new ClassificationFusionPolicyMetrics(
            count,
            correct,
            correct / (double)count,
            items.Sum(item => item.MacroF1 * item.Count) / count,
            items.Sum(item => item.ClassifierSelections),
            items.Sum(item => item.MatureLexicalDecisions));
    }

    /// <summary>
    /// Evaluates one online fusion policy with capped smoothing toward a global threshold posterior.
    /// </summary>
    public static OnlinePerTypeFusionPolicyCandidate EvaluateOnlinePerTypeCandidate(
        IReadOnlyList<BenchmarkPredictionRecord> predictions,
        OnlinePerTypeFusionPolicyParameters parameters)
    {
        ArgumentNullException.ThrowIfNull(predictions);
        ArgumentNullException.ThrowIfNull(parameters);
        Validate(parameters);

        var streams = new List<ClassificationFusionPolicyStreamMetrics>();
        var incoming = new List<PolicyDecision>();
        var finalProbe = new List<PolicyDecision>();
        var posterior = new Dictionary<string, List<double>>(StringComparer.Ordinal);
        // Each (Scenario, Seed) group is an independent stream with fresh state; only the
        // posterior diagnostic is shared across streams.
        foreach (var stream in predictions.GroupBy(item => (item.Scenario, item.Seed)))
        {
            var state = new OnlinePerTypeState();
            var streamIncoming = new List<PolicyDecision>();
            // Cycles run in ascending order. All records of a cycle are decided before any of them
            // is observed, so a decision never sees labels from its own cycle.
            foreach (var cycle in stream.Where(item => item.Set == "incoming").GroupBy(item => item.Cycle).OrderBy(group => group.Key))
            {
                var records = cycle.ToArray();
                foreach (var prediction in records)
                {
                    streamIncoming.Add(DecideOnlinePerType(prediction, state, parameters));
                }

                foreach (var prediction in records)
                {
                    state.Observe(prediction);
                }
            }

            // Max over nullable ints yields null when the stream has no probe records, giving an
            // empty probe set and zero probe metrics.
            var finalCycle = stream
                .Where(item => item.Set == "probe")
                .Select(item => (int?)item.Cycle)
                .Max();
            // Only the last probe cycle is scored, using state after all incoming cycles; probe
            // records are never observed, so they cannot change state.
            var streamProbe = finalCycle is null
                ? Array.Empty<PolicyDecision>()
                : stream
                    .Where(item => item.Set == "probe" && item.Cycle == finalCycle.Value)
                    .Select(item => DecideOnlinePerType(item, state, parameters))
                    .ToArray();

            // Records, per lexical label, the threshold the end state would use. Immature labels
            // contribute the cold threshold, and the result is averaged across streams below.
            foreach (var lexicalLabel in state.Labels)
            {
                if (!posterior.TryGetValue(lexicalLabel, out var values))
                {
                    values = [];
                    posterior[lexicalLabel] = values;
                }

                values.Add(state.ResolveThreshold(lexicalLabel, parameters).ClassifierThreshold);
            }

            incoming.AddRange(streamIncoming);
            finalProbe.AddRange(streamProbe);
            streams.Add(new ClassificationFusionPolicyStreamMetrics(
                stream.Key.Scenario,
                stream.Key.Seed,
                Metrics(streamIncoming),
                Metrics(streamProbe)));
        }

        // Worst-stream accuracy falls back to 0.0 when there are no streams; a stream with no
        // incoming records also scores 0.0 accuracy from Metrics.
        return new OnlinePerTypeFusionPolicyCandidate(
            parameters,
            Metrics(incoming),
            Metrics(finalProbe),
            streams.Select(item => item.Incoming.Accuracy).DefaultIfEmpty(0.0).Min(),
            streams,
            posterior.ToDictionary(
                item => item.Key,
                item => item.Value.Average(),
                StringComparer.Ordinal));
    }

    /// <summary>
    /// Evaluates a simultaneous-window policy that infers class pressure from a cycle's label distribution.
    /// </summary>
    public static DistributionAwareFusionPolicyCandidate EvaluateDistributionAwareCandidate(
        IReadOnlyList<BenchmarkPredictionRecord> predictions,
        DistributionAwareFusionPolicyParameters parameters)
    {
        ArgumentNullException.ThrowIfNull(predictions);
        ArgumentNullException.ThrowIfNull(parameters);
        Validate(parameters);

        var streams = new List<ClassificationFusionPolicyStreamMetrics>();
        var incoming = new List<PolicyDecision>();
        var finalProbe = new List<PolicyDecision>();
        var diagnostics = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var stream in predictions.GroupBy(item => (item.Scenario, item.Seed)))
        {
            // Counts of true labels from completed incoming cycles of this stream only; they drive
            // the balanced/skewed choice.
            var labelCounts = new Dictionary<string, int>(StringComparer.Ordinal);
            var streamIncoming = new List<PolicyDecision>();
            foreach (var cycle in stream
                         .Where(item => item.Set == "incoming")
                         .GroupBy(item => item.Cycle)
                         .OrderBy(group => group.Key))
            {
                var records = cycle.ToArray();
                foreach (var prediction in records)
                {
                    // Label counts are fixed within a cycle, so every record of the cycle gets the
                    // same threshold.
                    streamIncoming.Add(DecideDistributionAware(prediction, labelCounts, parameters));
                }

                foreach (var prediction in records)
                {
                    // A missing label leaves count at 0, so the first occurrence stores 1.
                    labelCounts.TryGetValue(prediction.ExpectedLabel, out var count);
                    labelCounts[prediction.ExpectedLabel] = count + 1;
                }
            }

            var finalCycle = stream
                .Where(item => item.Set == "probe")
                .Select(item => (int?)item.Cycle)
                .Max();
            var streamProbe = finalCycle is null
                ? Array.Empty<PolicyDecision>()
                : stream
                    .Where(item => item.Set == "probe" && item.Cycle == finalCycle.Value)
                    .Select(item => DecideDistributionAware(item, labelCounts, parameters))
                    .ToArray();

            // Diagnostic keyed "Scenario/Seed" holding the threshold the final label counts
            // resolve to.
            var resolved = ResolveDistributionThreshold(labelCounts, parameters);
            diagnostics[$"{stream.Key.Scenario}/{stream.Key.Seed}"] = resolved.ClassifierThreshold;
            incoming.AddRange(streamIncoming);
            finalProbe.AddRange(streamProbe);
            streams.Add(new ClassificationFusionPolicyStreamMetrics(
                stream.Key.Scenario,
                stream.Key.Seed,
                Metrics(streamIncoming),
                Metrics(streamProbe)));
        }

        return new DistributionAwareFusionPolicyCandidate(
            parameters,
            Metrics(incoming),
            Metrics(finalProbe),
            streams.Select(item => item.Incoming.Accuracy).DefaultIfEmpty(0.0).Min(),
            streams,
            diagnostics);
    }

    /// <summary>
    /// Evaluates an online passive-aggressive meta-classifier over lexical/classifier disagreement features.
    /// </summary>
    public static MetaClassifierFusionPolicyCandidate EvaluateMetaClassifierCandidate(
        IReadOnlyList<BenchmarkPredictionRecord> predictions,
        MetaClassifierFusionPolicyParameters parameters)
    {
        ArgumentNullException.ThrowIfNull(predictions);
        ArgumentNullException.ThrowIfNull(parameters);
        Validate(parameters);

        var streams = new List<ClassificationFusionPolicyStreamMetrics>();
        var incoming = new List<PolicyDecision>();
        var finalProbe = new List<PolicyDecision>();
        var diagnostics = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var stream in predictions.GroupBy(item => (item.Scenario, item.Seed)))
        {
            // Fresh weights and decisive count per stream; nothing learned carries over to another
            // stream.
            var state = new OnlinePaFusionState(parameters);
            var streamIncoming = new List<PolicyDecision>();
            foreach (var cycle in stream
                         .Where(item => item.Set == "incoming")
                         .GroupBy(item => item.Cycle)
                         .OrderBy(group => group.Key))
            {
                var records = cycle.ToArray();
                foreach (var prediction in records)
                {
                    streamIncoming.Add(DecideMetaClassifier(prediction, state));
                }

                foreach (var prediction in records)
                {
                    state.Observe(prediction);
                }
            }

            var finalCycle = stream
                .Where(item => item.Set == "probe")
                .Select(item => (int?)item.Cycle)
                .Max();
            var streamProbe = finalCycle is null
                ? Array.Empty<PolicyDecision>()
                : stream
                    .Where(item => item.Set == "probe" && item.Cycle == finalCycle.Value)
                    .Select(item => DecideMetaClassifier(item, state))
                    .ToArray();

            // Diagnostic: how many disagreement records the stream's learner saw, which decides
            // whether it ever left its cold rule.
            diagnostics[$"{stream.Key.Scenario}/{stream.Key.Seed}"] = state.DecisiveObservations;
            incoming.AddRange(streamIncoming);
            finalProbe.AddRange(streamProbe);
            streams.Add(new ClassificationFusionPolicyStreamMetrics(
                stream.Key.Scenario,
                stream.Key.Seed,
                Metrics(streamIncoming),
                Metrics(streamProbe)));
        }

        return new MetaClassifierFusionPolicyCandidate(
            parameters,
            Metrics(incoming),
            Metrics(finalProbe),
            streams.Select(item => item.Incoming.Accuracy).DefaultIfEmpty(0.0).Min(),
            streams,
            diagnostics);
    }

    /// <summary>
    /// Evaluates one policy on the supplied prediction cycles.
    /// </summary>
    public static ClassificationFusionPolicyCandidate EvaluateCandidate(
        IReadOnlyList<BenchmarkPredictionRecord> predictions,
        ClassificationFusionPolicyParameters parameters)
    {
        ArgumentNullException.ThrowIfNull(predictions);
        ArgumentNullException.ThrowIfNull(parameters);
        Validate(parameters);

        var streams = new List<ClassificationFusionPolicyStreamMetrics>();
        var incoming = new List<PolicyDecision>();
        var finalProbe = new List<PolicyDecision>();

        foreach (var stream in predictions.GroupBy(item => (item.Scenario, item.Seed)))
        {
            // Reliability counts keyed by lexical label, tallying how often that lexical label
            // matched the truth in earlier cycles, whatever the policy chose.
            var history = new Dictionary<string, ReliabilityCounts>(StringComparer.Ordinal);
            var streamIncoming = new List<PolicyDecision>();
            foreach (var cycle in stream
                         .Where(item => item.Set == "incoming")
                         .GroupBy(item => item.Cycle)
                         .OrderBy(group => group.Key))
            {
                var records = cycle.ToArray();
                foreach (var prediction in records)
                {
                    streamIncoming.Add(Decide(prediction, history, parameters));
                }

                foreach (var prediction in records)
                {
                    // Updates happen only after the whole cycle is decided, keeping decisions
                    // blind to their own cycle.
                    var lexicalLabel = ResolveLexicalLabel(prediction);
                    if (!history.TryGetValue(lexicalLabel, out var counts))
                    {
                        counts = new ReliabilityCounts(0, 0);
                    }

                    history[lexicalLabel] = counts with
                    {
                        Observations = counts.Observations + 1,
                        Correct = counts.Correct +
                                  (lexicalLabel == prediction.ExpectedLabel ? 1 : 0)
                    };
                }
            }

            var finalCycle = stream
                .Where(item => item.Set == "probe")
                .Select(item => (int?)item.Cycle)
                .Max();
            var streamProbe = finalCycle is null
                ? Array.Empty<PolicyDecision>()
                : stream
                    .Where(item => item.Set == "probe" && item.Cycle == finalCycle.Value)
                    .Select(item => Decide(item, history, parameters))
                    .ToArray();

            incoming.AddRange(streamIncoming);
            finalProbe.AddRange(streamProbe);
            streams.Add(new ClassificationFusionPolicyStreamMetrics(
                stream.Key.Scenario,
                stream.Key.Seed,
                Metrics(streamIncoming),
                Metrics(streamProbe)));
        }

        return new ClassificationFusionPolicyCandidate(
            parameters,
            Metrics(incoming),
            Metrics(finalProbe),
            streams.Select(item => item.Incoming.Accuracy).DefaultIfEmpty(0.0).Min(),
            streams);
    }

    private static PolicyDecision Decide(
        BenchmarkPredictionRecord prediction,
        IReadOnlyDictionary<string, ReliabilityCounts> history,
        ClassificationFusionPolicyParameters parameters)
    {
        var lexicalLabel = ResolveLexicalLabel(prediction);
        if (!history.TryGetValue(lexicalLabel, out var counts))
        {
            counts = new ReliabilityCounts(0, 0);
        }

        // Example: 18 correct of 20 with z 1.2816 gives observed 0.9, z² ≈ 1.6424, center ≈
        // 0.9411, margin ≈ 0.0953, so the bound is ≈ 0.8458 / 1.0821 ≈ 0.78.
        var lexicalLowerBound = WilsonLowerBound(
            counts.Correct,
            counts.Observations,
            parameters.PrecisionZScore);
        // Both conditions are needed: enough observations and a high enough bound. With a 0.75
        // minimum, the 0.78 above counts as mature.
        var lexicalMature = counts.Observations >= parameters.MinimumLexicalObservations &&
                            lexicalLowerBound >= parameters.MinimumLexicalPrecisionLowerBound;
        var classifierThreshold = lexicalMature
            ? parameters.MatureClassifierThreshold
            : parameters.ColdClassifierThreshold;
        var classifierLabel = prediction.Components.ClassifierTopLabel;
        // A missing or whitespace classifier label always falls back to the lexical label,
        // whatever the threshold.
        var useClassifier = !string.IsNullOrWhiteSpace(classifierLabel) &&
                            prediction.Components.ClassifierConfidence >= classifierThreshold;
        var selected = useClassifier ? classifierLabel! : lexicalLabel;

        return new PolicyDecision(
            prediction.ExpectedLabel,
            selected,
            selected == prediction.ExpectedLabel,
            useClassifier,
            lexicalMature);
    }

    private static PolicyDecision DecideOnlinePerType(
        BenchmarkPredictionRecord prediction,
        OnlinePerTypeState state,
        OnlinePerTypeFusionPolicyParameters parameters)
    {
        var lexicalLabel = ResolveLexicalLabel(prediction);
        // Threshold comes from the per-type state built on earlier cycles; Item2 reports whether
        // the type had enough observations.
        var threshold = state.ResolveThreshold(lexicalLabel, parameters);
        var classifierLabel = prediction.Components.ClassifierTopLabel;
        var useClassifier = !string.IsNullOrWhiteSpace(classifierLabel) &&
                            prediction.Components.ClassifierConfidence >= threshold.Item1;
        var selected = useClassifier ? classifierLabel! : lexicalLabel;

        return new PolicyDecision(
            prediction.ExpectedLabel,
            selected,
            selected == prediction.ExpectedLabel,
            useClassifier,
            threshold.Item2);
    }

    private static PolicyDecision DecideDistributionAware(
        BenchmarkPredictionRecord prediction,
        IReadOnlyDictionary<string, int> labelCounts,
        DistributionAwareFusionPolicyParameters parameters)
    {
        // Item2 (balanced) is reported as LexicalMature, so this family's maturity count means
        // balanced-window decisions.
        var threshold = ResolveDistributionThreshold(labelCounts, parameters);
        var lexicalLabel = ResolveLexicalLabel(prediction);
        var classifierLabel = prediction.Components.ClassifierTopLabel;
        var useClassifier = !string.IsNullOrWhiteSpace(classifierLabel) &&
                            prediction.Components.ClassifierConfidence >= threshold.Item1;
        var selected = useClassifier ? classifierLabel! : lexicalLabel;
        return new PolicyDecision(
            prediction.ExpectedLabel,
            selected,
            selected == prediction.ExpectedLabel,
            useClassifier,
            threshold.Item2);
    }

    private static PolicyDecision DecideMetaClassifier(
        BenchmarkPredictionRecord prediction,
        OnlinePaFusionState state)
    {
        var lexicalLabel = ResolveLexicalLabel(prediction);
        var classifierLabel = prediction.Components.ClassifierTopLabel;
        // The && short-circuits, so the learner never scores records without a classifier label.
        var useClassifier = !string.IsNullOrWhiteSpace(classifierLabel) && state.SelectClassifier(prediction);
        var selected = useClassifier ? classifierLabel! : lexicalLabel;
        return new PolicyDecision(
            prediction.ExpectedLabel,
            selected,
            selected == prediction.ExpectedLabel,
            useClassifier,
            state.IsLearned);
    }

    /// <summary>
    /// Below MinimumObservations total labels the cold threshold applies. Otherwise the largest
    /// label share decides: counts {a: 30, b: 10, c: 10} give 30/50 = 0.6, skewed under a 0.25 cap,
    /// while ten labels of 10 each give 0.1, balanced under a 0.12 cap.
    /// </summary>
    private static (double ClassifierThreshold, bool Balanced) ResolveDistributionThreshold(
        IReadOnlyDictionary<string, int> labelCounts,
        DistributionAwareFusionPolicyParameters parameters)
    {
        var total = labelCounts.Values.Sum();
        if (total < parameters.MinimumObservations)
        {
            return (parameters.ColdClassifierThreshold, false);
        }

        var maximumShare = (double)labelCounts.Values.DefaultIfEmpty(0).Max() / total;
        var balanced = maximumShare <= parameters.BalancedMaximumLabelShare;
        return (balanced ? parameters.BalancedClassifierThreshold : parameters.SkewedClassifierThreshold, balanced);
    }

    /// <summary>
    /// Falls back to SuggestedLabel when the lexical suggestion is null, empty or whitespace.
    /// </summary>
    private static string ResolveLexicalLabel(BenchmarkPredictionRecord prediction)
    {
        return string.IsNullOrWhiteSpace(prediction.LexicalSuggestedLabel)
            ? prediction.SuggestedLabel
            : prediction.LexicalSuggestedLabel;
    }

    private static ClassificationFusionPolicyMetrics Metrics(
        IReadOnlyCollection<PolicyDecision> decisions)
    {
        if (decisions.Count == 0)
        {
            return new ClassificationFusionPolicyMetrics(0, 0, 0.0, 0.0, 0, 0);
        }

        // Macro F1 averages only over labels that occur as expected labels; a label that is only
        // predicted lowers other labels' recall but adds no class of its own. Example: per-label
        // F1 of 1.0 and 0.5 gives 0.75.
        var labels = decisions.Select(item => item.ExpectedLabel).Distinct(StringComparer.Ordinal).ToArray();
        var macroF1 = labels.Average(label =>
        {
            var truePositive = decisions.Count(item => item.ExpectedLabel == label && item.PredictedLabel == label);
            var falsePositive = decisions.Count(item => item.ExpectedLabel != label && item.PredictedLabel == label);
            var falseNegative = decisions.Count(item => item.ExpectedLabel == label && item.PredictedLabel != label);
            // Precision, recall and F1 each fall back to 0.0 when their denominator is zero.
            var precision = truePositive + falsePositive == 0
                ? 0.0
                : truePositive / (double)(truePositive + falsePositive);
            var recall = truePositive + falseNegative == 0
                ? 0.0
                : truePositive / (double)(truePositive + falseNegative);
            return precision + recall == 0.0
                ? 0.0
                : (2.0 * precision * recall) / (precision + recall);
        });
        var correct = decisions.Count(item => item.Correct);
        return new ClassificationFusionPolicyMetrics(
            decisions.Count,
            correct,
            correct / (double)decisions.Count,
            macroF1,
            decisions.Count(item => item.ClassifierSelected),
            decisions.Count(item => item.LexicalMature));
    }

    private static void Validate(ClassificationFusionPolicyParameters parameters)
    {
        // Thresholds may exceed 1.0, which is how the 1.01 entries disable the classifier, but
        // must be finite and non-negative.
        if (!double.IsFinite(parameters.ColdClassifierThreshold) ||
            !double.IsFinite(parameters.MatureClassifierThreshold) ||
            parameters.ColdClassifierThreshold < 0 ||
            parameters.MatureClassifierThreshold < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(parameters),
                "Classifier thresholds must be finite and non-negative.");
        }

        // The bound must lie in [0, 1] and z must be positive; a zero z would make the bound equal
        // the raw observed rate.
        if (parameters.MinimumLexicalObservations < 1 ||
            parameters.MinimumLexicalPrecisionLowerBound is < 0 or > 1 ||
            !double.IsFinite(parameters.PrecisionZScore) ||
            parameters.PrecisionZScore <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(parameters),
                "Lexical maturity parameters are invalid.");
        }
    }

    private static void Validate(OnlinePerTypeFusionPolicyParameters parameters)
    {
        if (!double.IsFinite(parameters.ColdClassifierThreshold) ||
            parameters.ColdClassifierThreshold < 0 ||
            parameters.MinimumTypeObservations < 1 ||
            !double.IsFinite(parameters.GlobalPriorStrength) ||
            parameters.GlobalPriorStrength < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(parameters), "Online per-type parameters are invalid.");
        }
    }

    private static void Validate(DistributionAwareFusionPolicyParameters parameters)
    {
        if (!double.IsFinite(parameters.ColdClassifierThreshold) ||
            !double.IsFinite(parameters.BalancedClassifierThreshold) ||
            !double.IsFinite(parameters.SkewedClassifierThreshold) ||
            parameters.ColdClassifierThreshold < 0 ||
            parameters.BalancedClassifierThreshold < 0 ||
            parameters.SkewedClassifierThreshold < 0 ||
            parameters.MinimumObservations < 1 ||
            !double.IsFinite(parameters.BalancedMaximumLabelShare) ||
            parameters.BalancedMaximumLabelShare is <= 0 or > 1)
        {
            throw new ArgumentOutOfRangeException(nameof(parameters), "Distribution-aware parameters are invalid.");
        }
    }

    private static void Validate(MetaClassifierFusionPolicyParameters parameters)
    {
        if (!double.IsFinite(parameters.ColdClassifierThreshold) ||
            parameters.ColdClassifierThreshold < 0 ||
            parameters.MinimumDecisiveObservations < 1 ||
            !double.IsFinite(parameters.Aggressiveness) ||
            parameters.Aggressiveness <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(parameters), "Meta-classifier parameters are invalid.");
        }
    }

    /// <summary>
    /// Wilson score lower bound for correct/total at the given z, clamped to [0, 1]; a label never
    /// seen gets 0.0.
    /// </summary>
    private static double WilsonLowerBound(int correct, int total, double zScore)
    {
        if (total <= 0)
        {
            return 0.0;
        }

        var observed = correct / (double)total;
        var zSquared = zScore * zScore;
        var denominator = 1.0 + zSquared / total;
        var center = observed + zSquared / (2.0 * total);
        var margin = zScore * Math.Sqrt((observed * (1.0 - observed) / total) + zSquared / (4.0 * total * total));
        return Math.Clamp((center - margin) / denominator, 0.0, 1.0);
    }

    /// <summary>
    /// Observation and correct tallies; replaced via with-expressions on every update.
    /// </summary>
    private sealed record ReliabilityCounts(int Observations, int Correct);

    /// <summary>
    /// Per-stream state for the online per-type family: for each lexical label, and across all
    /// labels, how often each candidate threshold would have yielded the true label.
    /// </summary>
    private sealed class OnlinePerTypeState
    {
        /// <summary>
        /// Per-threshold tallies pooled over every lexical label in the stream; they supply the
        /// smoothing prior.
        /// </summary>
        private readonly Dictionary<double, ReliabilityCounts> _global = [];
        /// <summary>
        /// Lexical label to per-threshold tallies; a label appears only after Observe has seen it.
        /// </summary>
        private readonly Dictionary<string, Dictionary<double, ReliabilityCounts>> _perType =
            new(StringComparer.Ordinal);

        public IEnumerable<string> Labels => _perType.Keys;

        public (double ClassifierThreshold, bool Mature) ResolveThreshold(
            string lexicalLabel,
            OnlinePerTypeFusionPolicyParameters parameters)
        {
            // An unseen label, or one with fewer observations than MinimumTypeObservations, gets
            // the cold threshold and reports not mature.
            if (!_perType.TryGetValue(lexicalLabel, out var perThreshold) ||
                perThreshold.Values.Select(item => item.Observations).DefaultIfEmpty(0).Max() <
                parameters.MinimumTypeObservations)
            {
                return (parameters.ColdClassifierThreshold, false);
            }

            // Observe bumps every candidate threshold once per record, so all entries share one
            // observation count and the first entry's count stands for all.
            var observations = perThreshold.Values.First().Observations;
            var selected = PerTypeThresholdCandidates
                .Select(threshold =>
                {
                    perThreshold.TryGetValue(threshold, out var local);
                    local ??= new ReliabilityCounts(0, 0);
                    _global.TryGetValue(threshold, out var global);
                    global ??= new ReliabilityCounts(0, 0);
                    // Prior is the stream-wide accuracy at that threshold, or 0.5 when nothing has
                    // been pooled yet.
                    var prior = global.Observations == 0
                        ? 0.5
                        : global.Correct / (double)global.Observations;
                    // Smoothed accuracy, e.g. 7 correct of 10 with strength 5 and prior 0.8 gives
                    // (7 + 4) / 15 ≈ 0.733; strength 0 reduces to the raw local rate.
                    var posterior = (local.Correct + parameters.GlobalPriorStrength * prior) /
                                    (observations + parameters.GlobalPriorStrength);
                    return (Threshold: threshold, Score: posterior);
                })
                .OrderByDescending(item => item.Score)
                .ThenBy(item => Math.Abs(item.Threshold - parameters.ColdClassifierThreshold))
                .ThenByDescending(item => item.Threshold)
                .First();
            return (selected.Threshold, true);
        }

        /// <summary>
        /// Replays the record under every candidate threshold and credits both the label's own
        /// tallies and the pooled tallies with whether that threshold's choice was right.
        /// </summary>
        public void Observe(BenchmarkPredictionRecord prediction)
        {
            var lexicalLabel = ResolveLexicalLabel(prediction);
            if (!_perType.TryGetValue(lexicalLabel, out var perThreshold))
            {
                perThreshold = [];
                _perType[lexicalLabel] = perThreshold;
            }

            foreach (var threshold in PerTypeThresholdCandidates)
            {
                var classifierLabel = prediction.Components.ClassifierTopLabel;
                var useClassifier = !string.IsNullOrWhiteSpace(classifierLabel) &&
                                    prediction.Components.ClassifierConfidence >= threshold;
                var selected = useClassifier ? classifierLabel! : lexicalLabel;
                var correct = selected == prediction.ExpectedLabel ? 1 : 0;
                perThreshold.TryGetValue(threshold, out var local);
                local ??= new ReliabilityCounts(0, 0);
                perThreshold[threshold] = local with
                {
                    Observations = local.Observations + 1,
                    Correct = local.Correct + correct
                };

                _global.TryGetValue(threshold, out var global);
                global ??= new ReliabilityCounts(0, 0);
                _global[threshold] = global with
                {
                    Observations = global.Observations + 1,
                    Correct = global.Correct + correct
                };
            }
        }
    }

    /// <summary>
    /// Per-stream online passive-aggressive learner whose weights score whether the classifier
    /// label should be preferred.
    /// </summary>
    private sealed class OnlinePaFusionState(MetaClassifierFusionPolicyParameters parameters)
    {
        private readonly Dictionary<string, double> _weights = new(StringComparer.Ordinal);

        public int DecisiveObservations { get; private set; }
        /// <summary>
        /// Until enough decisive observations have been seen, SelectClassifier uses the plain
        /// cold-threshold rule.
        /// </summary>
        public bool IsLearned => DecisiveObservations >= parameters.MinimumDecisiveObservations;

        public bool SelectClassifier(BenchmarkPredictionRecord prediction)
        {
            if (!IsLearned)
            {
                return prediction.Components.ClassifierConfidence >= parameters.ColdClassifierThreshold;
            }

            // Once learned, a non-negative linear score picks the classifier; unseen features
            // contribute nothing.
            return Score(Features(prediction)) >= 0;
        }

        public void Observe(BenchmarkPredictionRecord prediction)
        {
            var lexicalLabel = ResolveLexicalLabel(prediction);
            var classifierLabel = prediction.Components.ClassifierTopLabel;
            // Records without a classifier label teach nothing and do not count as decisive.
            if (string.IsNullOrWhiteSpace(classifierLabel))
            {
                return;
            }

            var classifierCorrect = classifierLabel == prediction.ExpectedLabel;
            var lexicalCorrect = lexicalLabel == prediction.ExpectedLabel;
            // When both sources are right, or both wrong, the choice does not matter, so no update
            // occurs.
            if (classifierCorrect == lexicalCorrect)
            {
                return;
            }

            // Target is +1 when only the classifier was right and −1 when only the lexical label
            // was.
            var sign = classifierCorrect ? 1.0 : -1.0;
            var features = Features(prediction);
            var score = Score(features);
            // Hinge loss is zero once the signed score reaches 1, and then the weights stay
            // unchanged.
            var hingeLoss = Math.Max(0.0, 1.0 - sign * score);
            if (hingeLoss > 0)
            {
                var norm = features.Values.Sum(value => value * value);
                // Step is the loss over the squared feature norm, capped by Aggressiveness.
                // Example: score 0.2 with target +1 gives loss 0.8; with norm 6.5 and cap 0.05 the
                // step is min(0.05, 0.123) = 0.05.
                var step = Math.Min(parameters.Aggressiveness, hingeLoss / Math.Max(norm, 1e-12));
                foreach (var (feature, value) in features)
                {
                    _weights.TryGetValue(feature, out var current);
                    _weights[feature] = current + step * sign * value;
                }
            }

            // Counted even when the loss was already zero, so maturity tracks disagreements seen,
            // not updates made.
            DecisiveObservations++;
        }

        private double Score(IReadOnlyDictionary<string, double> features)
        {
            var score = 0.0;
            foreach (var (feature, value) in features)
            {
                if (_weights.TryGetValue(feature, out var weight))
                {
                    score += weight * value;
                }
            }

            return score;
        }

        /// <summary>
        /// Features: a bias, clamped confidences and their difference, one-hot label indicators and
        /// ten-way confidence bins. A null classifier label becomes an empty-name indicator.
        /// </summary>
        private Dictionary<string, double> Features(BenchmarkPredictionRecord prediction)
        {
            var lexical = ResolveLexicalLabel(prediction);
            var classifier = prediction.Components.ClassifierTopLabel ?? string.Empty;
            var classifierConfidence = Math.Clamp(prediction.Components.ClassifierConfidence, 0.0, 1.0);
            var lexicalConfidence = Math.Clamp(prediction.LexicalConfidence, 0.0, 1.0);
            var features = new Dictionary<string, double>(StringComparer.Ordinal)
            {
                ["bias"] = 1.0,
                ["classifier-confidence"] = classifierConfidence,
                ["lexical-confidence"] = lexicalConfidence,
                ["confidence-delta"] = classifierConfidence - lexicalConfidence,
                ["classifier:" + classifier] = 1.0,
                ["lexical:" + lexical] = 1.0,
                ["classifier-bin:" + Math.Min(9, (int)(classifierConfidence * 10.0))] = 1.0,
                ["lexical-bin:" + Math.Min(9, (int)(lexicalConfidence * 10.0))] = 1.0
            };

            // The optional pair feature lets the learner weight specific lexical/classifier label
            // combinations.
            if (parameters.IncludeLabelPairFeature)
            {
                features["pair:" + lexical + "|" + classifier] = 1.0;
            }

            return features;
        }
    }

    /// <summary>
    /// One scored choice. LexicalMature carries each family's own warm-state flag: lexical
    /// maturity, type maturity, a balanced window or a learned meta state.
    /// </summary>
    private sealed record PolicyDecision(
        string ExpectedLabel,
        string PredictedLabel,
        bool Correct,
        bool ClassifierSelected,
        bool LexicalMature);
}
