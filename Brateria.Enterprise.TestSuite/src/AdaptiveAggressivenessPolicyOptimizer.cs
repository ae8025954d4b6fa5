/*
 * Compares two trained aggressiveness candidates, a baseline and a challenger, and replays
 * policies that pick one of their two labels for each document. Optimize finds both candidates and
 * joins their per-document decisions by a composite key. It then evaluates a grid of policies over
 * streams grouped by scenario and seed, and ranks them. Online policies learn only from incoming
 * cycles already replayed: within a cycle every choice is made before any outcome is observed, and
 * final documents use the evidence from all incoming cycles. Ranking prefers fewer confident
 * errors, then fewer review actions, then more correct, then a simpler scope, and
 * leave-one-stream-out cross-validation repeats that ranking.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Brateria.Enterprise.TestSuite;

/// <summary>
/// Scope decides how evidence is pooled. The three thresholds only matter for the online scopes;
/// the baseline, challenger and oracle entries carry zeros.
/// </summary>
public sealed record AdaptiveAggressivenessPolicyParameters(
    string Name,
    AdaptiveAggressivenessSelectorScope Scope,
    int MinimumDecisiveObservations,
    int MinimumWinMargin,
    double WilsonZScore);

/// <summary>
/// Accuracy is Correct / Count, or 0 when Count is zero. ReviewActions counts items that are
/// unconfident or wrong, so it is never below ConfidentErrors.
/// </summary>
public sealed record AdaptiveAggressivenessPolicyMetrics(
    int Correct,
    int Count,
    double Accuracy,
    int ConfidentErrors,
    int ReviewActions);

/// <summary>
/// Metrics for one stream, identified by scenario and seed, with incoming and final documents
/// counted separately.
/// </summary>
public sealed record AdaptiveAggressivenessPolicyStreamResult(
    string Scenario,
    int Seed,
    AdaptiveAggressivenessPolicyMetrics Incoming,
    AdaptiveAggressivenessPolicyMetrics Final,
    int IncomingDisagreements,
    int IncomingChallengerSelected,
    int FinalDisagreements,
    int FinalChallengerSelected);

/// <summary>
/// Evaluate fills AllDisagreements and AllChallengerSelected from incoming outcomes, so they hold
/// the same counts as IncomingDisagreements and IncomingChallengerSelected.
/// </summary>
public sealed record AdaptiveAggressivenessPolicyResult(
    AdaptiveAggressivenessPolicyParameters Parameters,
    AdaptiveAggressivenessPolicyMetrics Incoming,
    AdaptiveAggressivenessPolicyMetrics Final,
    double WorstStreamFinalAccuracy,
    int AllDisagreements,
    int AllChallengerSelected,
    int IncomingDisagreements,
    int IncomingChallengerSelected,
    int FinalDisagreements,
    int FinalChallengerSelected,
    IReadOnlyList<AdaptiveAggressivenessPolicyStreamResult> Streams);

/// <summary>
/// SelectedPolicy is ranked on the other streams' incoming metrics, and Incoming and Final are that
/// policy's scores on the held-out stream.
/// </summary>
public sealed record AdaptiveAggressivenessCrossValidationFold(
    string Scenario,
    int Seed,
    string SelectedPolicy,
    AdaptiveAggressivenessPolicyMetrics Incoming,
    AdaptiveAggressivenessPolicyMetrics Final);

public sealed record AdaptiveAggressivenessCrossValidationResult(
    AdaptiveAggressivenessPolicyMetrics Incoming,
    AdaptiveAggressivenessPolicyMetrics Final,
    double WorstHeldOutFinalAccuracy,
    IReadOnlyList<AdaptiveAggressivenessCrossValidationFold> Folds);

/// <summary>
/// The oracle gains are the oracle's correct counts minus the baseline's. BestNoRegressionPolicy is
/// null when the winning no-regression policy is the baseline itself.
/// </summary>
public sealed record AdaptiveAggressivenessPolicyOptimizationResult(
    double BaselineAggressiveness,
    double ChallengerAggressiveness,
    int JoinedDecisions,
    int DisagreementDecisions,
    int OracleIncomingCorrectGain,
    int OracleFinalCorrectGain,
    string BestIncomingPolicy,
    string? BestNoRegressionPolicy,
    AdaptiveAggressivenessCrossValidationResult CrossValidation,
    IReadOnlyList<AdaptiveAggressivenessPolicyResult> Policies,
    bool ChallengerClassWeighted = false);

public static class AdaptiveAggressivenessPolicyOptimizer
{
    /// <summary>
    /// Forwards to the full overload with an unweighted challenger.
    /// </summary>
    public static AdaptiveAggressivenessPolicyOptimizationResult Optimize(
        AdaptiveLexicalAggressivenessResult source,
        double baselineAggressiveness,
        double challengerAggressiveness) =>
        Optimize(source, baselineAggressiveness, challengerAggressiveness, challengerClassWeighted: false);

    public static AdaptiveAggressivenessPolicyOptimizationResult Optimize(
        AdaptiveLexicalAggressivenessResult source,
        double baselineAggressiveness = 0.5,
        double challengerAggressiveness = 1.0,
        bool challengerClassWeighted = false)
    {
        ArgumentNullException.ThrowIfNull(source);
        // The baseline candidate is always looked up unweighted; only the challenger honours
        // challengerClassWeighted.
        var baseline = FindCandidate(source, baselineAggressiveness, classWeighted: false);
        var challenger = FindCandidate(source, challengerAggressiveness, classWeighted: challengerClassWeighted);
        // A candidate with no per-document decisions cannot be joined or replayed.
        if (baseline.Decisions.Count == 0 || challenger.Decisions.Count == 0)
        {
            throw new InvalidDataException("The aggressiveness result has no per-document decisions. Re-run optimize-adaptive-aggressiveness with the current CLI.");
        }

        // Join throws unless both sides hold exactly the same keys with identical expected labels.
        var joined = Join(baseline.Decisions, challenger.Decisions);
        // The grid holds 138 entries: baseline, challenger, 3 scopes × 5 minimums × 3 margins × 3
        // z-scores = 135 online entries, and the oracle.
        var parameterGrid = BuildParameterGrid(baselineAggressiveness, challengerAggressiveness, challengerClassWeighted).ToArray();
        var policies = parameterGrid
            .Select(parameter => Evaluate(joined, parameter))
            .ToArray();
        // Single succeeds because the grid yields exactly one Baseline and one Oracle entry.
        var baselineResult = policies
            .Single(item => item.Parameters.Scope == AdaptiveAggressivenessSelectorScope.Baseline);
        var oracleResult = policies
            .Single(item => item.Parameters.Scope == AdaptiveAggressivenessSelectorScope.Oracle);
        // The oracle reads the expected labels, so it is kept out of every ranking and serves only
        // as an upper bound.
        var onlinePolicies = policies.Where(item => item.Parameters.Scope != AdaptiveAggressivenessSelectorScope.Oracle).ToArray();
        var bestIncoming = SelectByIncoming(onlinePolicies);
        // The baseline always passes IsNoRegression against itself, so it competes here and wins
        // when no online policy does at least as well.
        var bestNoRegression = onlinePolicies
            .Where(item => IsNoRegression(item, baselineResult))
            .OrderBy(item => item.Incoming.ConfidentErrors)
            .ThenBy(item => item.Incoming.ReviewActions)
            .ThenByDescending(item => item.Incoming.Correct)
            .ThenBy(item => Complexity(item.Parameters))
            .FirstOrDefault();
        var crossValidation = LeaveOneStreamOut(onlinePolicies);
        return new AdaptiveAggressivenessPolicyOptimizationResult(
            BaselineAggressiveness: baselineAggressiveness,
            ChallengerAggressiveness: challengerAggressiveness,
            JoinedDecisions: joined.Count,
            DisagreementDecisions: joined.Count(item =>
                !item.Baseline.ConfiguredLabel.Equals(item.Challenger.ConfiguredLabel, StringComparison.Ordinal)),
            OracleIncomingCorrectGain: oracleResult.Incoming.Correct - baselineResult.Incoming.Correct,
            OracleFinalCorrectGain: oracleResult.Final.Correct - baselineResult.Final.Correct,
            BestIncomingPolicy: bestIncoming.Parameters.Name,
            BestNoRegressionPolicy: bestNoRegression?.Parameters is null
                || bestNoRegression.Parameters.Scope == AdaptiveAggressivenessSelectorScope.Baseline
                ? null
                : bestNoRegression.Parameters.Name,
            CrossValidation: crossValidation,
            Policies: policies,
            ChallengerClassWeighted: challengerClassWeighted);
    }

    /// <summary>
    /// Matches the candidate with 5 replay epochs, character n-gram weight 0.15, layout scale 1 and
    /// the requested aggressiveness, all within 1e-12. SingleOrDefault throws if more than one
    /// candidate matches, and no match raises InvalidDataException.
    /// </summary>
    private static AdaptiveLexicalAggressivenessCandidateResult FindCandidate(
        AdaptiveLexicalAggressivenessResult source,
        double value,
        bool classWeighted) =>
        source.Candidates.SingleOrDefault(item =>
            item.ClassWeighted == classWeighted
            && item.ReplayEpochs == 5
            && Math.Abs(item.CharacterNgramWeight - 0.15) < 1e-12
            && Math.Abs(item.LayoutScale - 1.0) < 1e-12
            && Math.Abs(item.Aggressiveness - value) < 1e-12)
        ?? throw new InvalidDataException(
            $"Aggressiveness result does not contain C={value}, epochs=5, characterWeight=0.15, layoutScale=1, " +
            $"classWeighted={classWeighted}.");

    private static IReadOnlyList<JoinedDecision> Join(
        IReadOnlyList<AdaptiveLexicalAggressivenessDecision> baseline,
        IReadOnlyList<AdaptiveLexicalAggressivenessDecision> challenger)
    {
        // ToDictionary throws on duplicate challenger keys, compared without regard to case.
        var lookup = challenger.ToDictionary(Key, StringComparer.OrdinalIgnoreCase);
        var result = new List<JoinedDecision>(baseline.Count);
        foreach (var item in baseline)
        {
            var key = Key(item);
            // Removing each matched key makes a repeated baseline key fail as missing, and it
            // leaves only unmatched challenger entries for the check after the loop.
            if (!lookup.Remove(key, out var other))
            {
                throw new InvalidDataException($"Challenger decision is missing for '{key}'.");
            }

            if (!item.ExpectedLabel.Equals(other.ExpectedLabel, StringComparison.Ordinal))
            {
                throw new InvalidDataException($"Golden label mismatch for '{key}'.");
            }

            result.Add(new JoinedDecision(item, other));
        }

        if (lookup.Count > 0)
        {
            throw new InvalidDataException("Challenger contains decisions that are absent from the baseline.");
        }

        return result;
    }

    /// <summary>
    /// Six fields joined by '|' identify one document decision. Join compares these keys
    /// case-insensitively.
    /// </summary>
    private static string Key(AdaptiveLexicalAggressivenessDecision item) =>
        $"{item.Variant}|{item.Scenario}|{item.Seed}|{item.Cycle}|{item.Set}|{item.RelativePath}";

    /// <summary>
    /// Yields entries in a fixed order: baseline, challenger, online grid, oracle. The stable sorts
    /// used for ranking rely on this order for their final tie-break. For example, baseline 0.5 is
    /// named "baseline-c0.5".
    /// </summary>
    private static IEnumerable<AdaptiveAggressivenessPolicyParameters> BuildParameterGrid(
        double baselineAggressiveness,
        double challengerAggressiveness,
        bool challengerClassWeighted)
    {
        yield return new AdaptiveAggressivenessPolicyParameters(
            FormattableString.Invariant($"baseline-c{baselineAggressiveness:0.###}"),
            AdaptiveAggressivenessSelectorScope.Baseline,
            MinimumDecisiveObservations: 0,
            MinimumWinMargin: 0,
            WilsonZScore: 0);
        yield return new AdaptiveAggressivenessPolicyParameters(
            challengerClassWeighted
                ? FormattableString.Invariant($"challenger-weighted-c{challengerAggressiveness:0.###}")
                : FormattableString.Invariant($"challenger-c{challengerAggressiveness:0.###}"),
            AdaptiveAggressivenessSelectorScope.Challenger,
            MinimumDecisiveObservations: 0,
            MinimumWinMargin: 0,
            WilsonZScore: 0);
        foreach (var scope in new[]
                 {
                     AdaptiveAggressivenessSelectorScope.Global,
                     AdaptiveAggressivenessSelectorScope.BaselineLabel,
                     AdaptiveAggressivenessSelectorScope.DisagreementPair
                 })
        {
            foreach (var minimum in new[] { 1, 3, 5, 10, 20 })
            foreach (var margin in new[] { 1, 2, 3 })
            foreach (var zScore in new[] { 0.0, 0.6744897501960817, 1.2815515655446004 })
            {
                // For example, Global with minimum 5 and margin 2 gives a name beginning
                // "online-global-n5-m2-z".
                yield return new AdaptiveAggressivenessPolicyParameters(
                    $"online-{scope.ToString().ToLowerInvariant()}-n{minimum}-m{margin}-z{zScore:0.###}",
                    scope,
                    minimum,
                    margin,
                    zScore);
            }
        }

        yield return new AdaptiveAggressivenessPolicyParameters(
            "oracle-upper-bound",
            AdaptiveAggressivenessSelectorScope.Oracle,
            MinimumDecisiveObservations: 0,
            MinimumWinMargin: 0,
            WilsonZScore: 0);
    }

    private static AdaptiveAggressivenessPolicyResult Evaluate(
        IReadOnlyList<JoinedDecision> decisions,
        AdaptiveAggressivenessPolicyParameters parameters)
    {
        var outcomes = new List<PolicyOutcome>(decisions.Count);
        var streams = new List<AdaptiveAggressivenessPolicyStreamResult>();
        // Each (scenario, seed) group is replayed independently in ordinal scenario order, then
        // seed order, so stream results come out in a deterministic order.
        foreach (var stream in decisions.GroupBy(item => (item.Baseline.Scenario, item.Baseline.Seed)).OrderBy(item => item.Key.Scenario, StringComparer.Ordinal).ThenBy(item => item.Key.Seed))
        {
            // Evidence starts empty for every stream, so nothing learned in one stream carries
            // over to another.
            var evidence = new Dictionary<string, Evidence>(StringComparer.Ordinal);
            var streamOutcomes = new List<PolicyOutcome>();
            // Incoming rows are replayed cycle by cycle in ascending cycle order; rows whose Set
            // is neither "incoming" nor "final" are never evaluated.
            foreach (var cycle in stream.Where(item => item.Baseline.Set == "incoming").ToArray().GroupBy(item => item.Baseline.Cycle).OrderBy(item => item.Key))
            {
                var cycleItems = cycle.ToArray();
                // All choices in a cycle are made before any of its outcomes are observed, so no
                // document benefits from its own label or from labels in the same cycle.
                foreach (var item in cycleItems)
                {
                    streamOutcomes.Add(Choose(item, parameters, evidence));
                }

                foreach (var item in cycleItems)
                {
                    Observe(item, parameters, evidence);
                }
            }

            // Final rows are chosen with the evidence frozen after the last incoming cycle and are
            // never observed.
            foreach (var item in stream.Where(item => item.Baseline.Set == "final"))
            {
                streamOutcomes.Add(Choose(item, parameters, evidence));
            }

            outcomes.AddRange(streamOutcomes);
            var incoming = streamOutcomes.Where(item => item.Set == "incoming").ToArray();
            var final = streamOutcomes.Where(item => item.Set == "final").ToArray();
            streams.Add(new AdaptiveAggressivenessPolicyStreamResult(
                stream.Key.Scenario,
                stream.Key.Seed,
                Metrics(incoming),
                Metrics(final),
                IncomingDisagreements: incoming.Count(item => item.Disagreement),
                IncomingChallengerSelected: incoming.Count(item => item.ChallengerSelected),
                FinalDisagreements: final.Count(item => item.Disagreement),
                FinalChallengerSelected: final.Count(item => item.ChallengerSelected)));
        }

        var allIncoming = outcomes.Where(item => item.Set == "incoming").ToArray();
        var allFinal = outcomes.Where(item => item.Set == "final").ToArray();
        return new AdaptiveAggressivenessPolicyResult(
            parameters,
            Metrics(allIncoming),
            Metrics(allFinal),
            WorstStreamFinalAccuracy: streams.Min(item => item.Final.Accuracy),
            AllDisagreements: allIncoming.Count(item => item.Disagreement),
            AllChallengerSelected: allIncoming.Count(item => item.ChallengerSelected),
            IncomingDisagreements: allIncoming.Count(item => item.Disagreement),
            IncomingChallengerSelected: allIncoming.Count(item => item.ChallengerSelected),
            FinalDisagreements: allFinal.Count(item => item.Disagreement),
            FinalChallengerSelected: allFinal.Count(item => item.ChallengerSelected),
            Streams: streams);
    }

    /// <summary>
    /// Baseline, Challenger and Oracle are fixed rules. Online scopes switch only where the labels
    /// differ and the evidence for the row's context passes ShouldSelectChallenger. The outcome
    /// copies the chosen side's label and confidence.
    /// </summary>
    private static PolicyOutcome Choose(
        JoinedDecision row,
        AdaptiveAggressivenessPolicyParameters parameters,
        IReadOnlyDictionary<string, Evidence> evidence)
    {
        var disagreement = !row.Baseline.ConfiguredLabel.Equals(row.Challenger.ConfiguredLabel, StringComparison.Ordinal);
        var selected = parameters.Scope switch
        {
            AdaptiveAggressivenessSelectorScope.Challenger => true,
            AdaptiveAggressivenessSelectorScope.Oracle => OracleSelect(row),
            AdaptiveAggressivenessSelectorScope.Baseline => false,
            _ => disagreement
                && ShouldSelectChallenger(evidence.GetValueOrDefault(Context(row, parameters.Scope)), parameters)
        };
        var chosen = selected ? row.Challenger : row.Baseline;
        return new PolicyOutcome(
            chosen.Scenario,
            chosen.Seed,
            chosen.Set,
            chosen.ExpectedLabel,
            chosen.ConfiguredLabel,
            chosen.ConfiguredIsConfident,
            Disagreement: disagreement,
            ChallengerSelected: selected);
    }

    /// <summary>
    /// The challenger is picked only when it alone is right; when both are right or both are wrong,
    /// the baseline is kept.
    /// </summary>
    private static bool OracleSelect(JoinedDecision row)
    {
        var baselineCorrect = IsCorrect(row.Baseline);
        var challengerCorrect = IsCorrect(row.Challenger);
        return challengerCorrect && !baselineCorrect;
    }

    /// <summary>
    /// Example: 7 challenger wins and 3 baseline wins give Decisive 10 and margin 4. With n10, m3
    /// and z 0, the bound is the raw 0.7, so the challenger is selected. With z 1.2815515655446004
    /// the Wilson bound is about 0.497, so the same evidence is rejected.
    /// </summary>
    private static bool ShouldSelectChallenger(
        Evidence? evidence,
        AdaptiveAggressivenessPolicyParameters parameters)
    {
        if (evidence is null
            || evidence.Decisive < parameters.MinimumDecisiveObservations
            || evidence.ChallengerWins - evidence.BaselineWins < parameters.MinimumWinMargin)
        {
            return false;
        }

        // The bound must be strictly above 0.5; exactly 0.5 keeps the baseline.
        return WilsonLowerBound(evidence.ChallengerWins, evidence.Decisive, parameters.WilsonZScore) > 0.5;
    }

    /// <summary>
    /// Only online scopes learn, and only from rows where the two labels differ. Labels that differ
    /// cannot both equal the expected label, so the equality test below skips exactly the rows
    /// where both are wrong.
    /// </summary>
    private static void Observe(
        JoinedDecision row,
        AdaptiveAggressivenessPolicyParameters parameters,
        IDictionary<string, Evidence> evidence)
    {
        if (parameters.Scope is
                AdaptiveAggressivenessSelectorScope.Baseline
                or AdaptiveAggressivenessSelectorScope.Challenger
                or AdaptiveAggressivenessSelectorScope.Oracle
            || row.Baseline.ConfiguredLabel.Equals(row.Challenger.ConfiguredLabel, StringComparison.Ordinal))
        {
            return;
        }

        var baselineCorrect = IsCorrect(row.Baseline);
        var challengerCorrect = IsCorrect(row.Challenger);
        if (baselineCorrect == challengerCorrect)
        {
            return;
        }

        var context = Context(row, parameters.Scope);
        // Evidence is a reference type, so increments change a stored entry in place. The
        // write-back only matters when a new entry is created.
        if (!evidence.TryGetValue(context, out var current))
        {
            current = new Evidence();
        }

        if (baselineCorrect)
        {
            current.BaselineWins++;
        }
        else
        {
            current.ChallengerWins++;
        }

        evidence[context] = current;
    }

    /// <summary>
    /// Global pools all evidence under "*". BaselineLabel keys on the baseline's label, and
    /// DisagreementPair on "baselineLabel-&gt;challengerLabel". Observe and Choose use the same key
    /// for a row, so what is learned is read back in the matching context.
    /// </summary>
    private static string Context(JoinedDecision row, AdaptiveAggressivenessSelectorScope scope) => scope switch
    {
        AdaptiveAggressivenessSelectorScope.Global => "*",
        AdaptiveAggressivenessSelectorScope.BaselineLabel => row.Baseline.ConfiguredLabel,
        AdaptiveAggressivenessSelectorScope.DisagreementPair => $"{row.Baseline.ConfiguredLabel}->{row.Challenger.ConfiguredLabel}",
        _ => "*"
    };

    /// <summary>
    /// Example: four outcomes that are confident-correct, confident-wrong, unconfident-correct and
    /// unconfident-wrong give Correct 2, Accuracy 0.5, ConfidentErrors 1 and ReviewActions 3.
    /// </summary>
    private static AdaptiveAggressivenessPolicyMetrics Metrics(PolicyOutcome[] source)
    {
        var correct = source.Count(IsCorrect);
        return new AdaptiveAggressivenessPolicyMetrics(
            correct,
            source.Length,
            source.Length == 0 ? 0 : (double)correct / source.Length,
            source.Count(item => item.Confident && !IsCorrect(item)),
            source.Count(item => !item.Confident || !IsCorrect(item)));
    }

    /// <summary>
    /// Ranks on incoming metrics only. Complexity breaks ties toward a simpler scope, and any
    /// remaining tie keeps grid order because OrderBy is stable.
    /// </summary>
    private static AdaptiveAggressivenessPolicyResult SelectByIncoming(
        IReadOnlyList<AdaptiveAggressivenessPolicyResult> policies) =>
        policies
            .OrderBy(item => item.Incoming.ConfidentErrors)
            .ThenBy(item => item.Incoming.ReviewActions)
            .ThenByDescending(item => item.Incoming.Correct)
            .ThenBy(item => Complexity(item.Parameters))
            .First();

    /// <summary>
    /// A candidate must match or beat the baseline on every incoming and final count, and on
    /// worst-stream final accuracy; a single worse value disqualifies it.
    /// </summary>
    private static bool IsNoRegression(
        AdaptiveAggressivenessPolicyResult candidate,
        AdaptiveAggressivenessPolicyResult baseline) =>
        candidate.Incoming.ConfidentErrors <= baseline.Incoming.ConfidentErrors
        && candidate.Incoming.ReviewActions <= baseline.Incoming.ReviewActions
        && candidate.Incoming.Correct >= baseline.Incoming.Correct
        && candidate.Final.ConfidentErrors <= baseline.Final.ConfidentErrors
        && candidate.Final.ReviewActions <= baseline.Final.ReviewActions
        && candidate.Final.Correct >= baseline.Final.Correct
        && candidate.WorstStreamFinalAccuracy >= baseline.WorstStreamFinalAccuracy;

    private static AdaptiveAggressivenessCrossValidationResult LeaveOneStreamOut(
        IReadOnlyList<AdaptiveAggressivenessPolicyResult> policies)
    {
        // Every policy was evaluated on the same joined rows, so each has the same stream list in
        // the same order, and the first policy's list serves for all.
        var heldOutStreams = policies[0].Streams
            .Select(item => (item.Scenario, item.Seed))
            .ToArray();
        var folds = new List<AdaptiveAggressivenessCrossValidationFold>();
        foreach (var heldOut in heldOutStreams)
        {
            // Each policy is re-ranked on incoming metrics pooled from the other streams. With a
            // single stream the pool is empty, every aggregate is zero, and Complexity picks the
            // baseline.
            var selected = policies
                .Select(policy => new
                {
                    Policy = policy,
                    Incoming = Aggregate(policy.Streams
                        .Where(item => item.Scenario != heldOut.Scenario || item.Seed != heldOut.Seed)
                        .Select(item => item.Incoming))
                })
                .OrderBy(item => item.Incoming.ConfidentErrors)
                .ThenBy(item => item.Incoming.ReviewActions)
                .ThenByDescending(item => item.Incoming.Correct)
                .ThenBy(item => Complexity(item.Policy.Parameters))
                .First();
            // Single succeeds because each policy has exactly one stream entry per (scenario,
            // seed).
            var heldOutMetrics = selected.Policy.Streams.Single(item =>
                item.Scenario == heldOut.Scenario && item.Seed == heldOut.Seed);
            folds.Add(new AdaptiveAggressivenessCrossValidationFold(
                heldOut.Scenario,
                heldOut.Seed,
                selected.Policy.Parameters.Name,
                heldOutMetrics.Incoming,
                heldOutMetrics.Final));
        }

        // Overall accuracy pools counts across folds instead of averaging the fold accuracies.
        return new AdaptiveAggressivenessCrossValidationResult(
            Incoming: Aggregate(folds.Select(item => item.Incoming)),
            Final: Aggregate(folds.Select(item => item.Final)),
            WorstHeldOutFinalAccuracy: folds.Min(item => item.Final.Accuracy),
            Folds: folds);
    }

    /// <summary>
    /// Sums raw counts before dividing. For example, 3 of 4 and 1 of 6 correct give 4 / 10 = 0.4,
    /// not the average 0.458; an empty input gives accuracy 0.
    /// </summary>
    private static AdaptiveAggressivenessPolicyMetrics Aggregate(
        IEnumerable<AdaptiveAggressivenessPolicyMetrics> source)
    {
        var items = source.ToArray();
        var correct = items.Sum(item => item.Correct);
        var count = items.Sum(item => item.Count);
        return new AdaptiveAggressivenessPolicyMetrics(
            correct,
            count,
            count == 0 ? 0 : (double)correct / count,
            items.Sum(item => item.ConfidentErrors),
            items.Sum(item => item.ReviewActions));
    }

    /// <summary>
    /// Lower values win ties. Challenger ranks above all online scopes, and any other scope,
    /// including Oracle, gets 5.
    /// </summary>
    private static int Complexity(AdaptiveAggressivenessPolicyParameters parameters) =>
        parameters.Scope switch
        {
            AdaptiveAggressivenessSelectorScope.Baseline => 0,
            AdaptiveAggressivenessSelectorScope.Global => 1,
            AdaptiveAggressivenessSelectorScope.BaselineLabel => 2,
            AdaptiveAggressivenessSelectorScope.DisagreementPair => 3,
            AdaptiveAggressivenessSelectorScope.Challenger => 4,
            _ => 5
        };

    /// <summary>
    /// Correctness is an ordinal, case-sensitive match between the configured and expected labels.
    /// </summary>
    private static bool IsCorrect(AdaptiveLexicalAggressivenessDecision item) =>
        item.ConfiguredLabel.Equals(item.ExpectedLabel, StringComparison.Ordinal);

    private static bool IsCorrect(PolicyOutcome item) =>
        item.Predicted.Equals(item.Expected, StringComparison.Ordinal);

    /// <summary>
    /// Lower bound of the Wilson score interval for correct/total. It returns 0 for no observations
    /// and the raw rate when zScore is not positive, and it is clamped at 0.
    /// </summary>
    private static double WilsonLowerBound(int correct, int total, double zScore)
    {
        if (total <= 0)
        {
            return 0;
        }

        var observed = (double)correct / total;
        if (zScore <= 0)
        {
            return observed;
        }

        var z2 = zScore * zScore;
        var denominator = 1 + z2 / total;
        var center = observed + z2 / (2 * total);
        var margin = zScore * Math.Sqrt(observed * (1 - observed) / total + z2 / (4d * total * total));
        return Math.Max(0, (center - margin) / denominator);
    }

    /// <summary>
    /// Mutable win counters for one evidence context. Only decisive disagreements, where exactly
    /// one side is right, are counted.
    /// </summary>
    private sealed class Evidence
    {
        public int BaselineWins { get; set; }

        public int ChallengerWins { get; set; }

        public int Decisive => BaselineWins + ChallengerWins;
    }

    private sealed record JoinedDecision(
        AdaptiveLexicalAggressivenessDecision Baseline,
        AdaptiveLexicalAggressivenessDecision Challenger);

    /// <summary>
    /// Fields are copied from the chosen side; Set drives the incoming/final split, and Confident
    /// and Predicted feed Metrics.
    /// </summary>
    private sealed record PolicyOutcome(
        string Scenario,
        int Seed,
        string Set,
        string Expected,
        string Predicted,
        bool Confident,
        bool Disagreement,
        bool ChallengerSelected);
}
