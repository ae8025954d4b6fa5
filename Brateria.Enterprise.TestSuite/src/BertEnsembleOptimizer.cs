/*
 * Builds an ensemble prediction for each document by averaging the ranked label probabilities of
 * several recipe predictions. AverageProbabilities validates the recipe list and keeps only
 * member-recipe predictions. It groups them by scenario, seed, cycle, set, screening and document,
 * and requires exactly one prediction per member in each group. ValidateMembers then checks that
 * the members share document metadata, and Combine merges them into one prediction under the
 * ensemble recipe name. Results are returned in a fixed sort order, so the output does not depend
 * on input order.
 */
namespace Brateria.Enterprise.TestSuite;

public static class BertEnsembleOptimizer
{
    public static IReadOnlyList<BertOptimizationPrediction> AverageProbabilities(
        IReadOnlyList<BertOptimizationPrediction> predictions,
        IReadOnlyList<string> memberRecipes,
        string ensembleRecipe)
    {
        ArgumentNullException.ThrowIfNull(predictions);
        ArgumentNullException.ThrowIfNull(memberRecipes);
        // Members are matched by ordinal, case-sensitive comparison, so "a" and "A" count as two
        // distinct recipes.
        if (memberRecipes.Count < 2 ||
            memberRecipes.Any(string.IsNullOrWhiteSpace) ||
            memberRecipes.Distinct(StringComparer.Ordinal).Count() != memberRecipes.Count)
        {
            throw new ArgumentException(
                "A BERT ensemble requires at least two unique member recipes.",
                nameof(memberRecipes));
        }
        if (string.IsNullOrWhiteSpace(ensembleRecipe))
        {
            throw new ArgumentException("A BERT ensemble requires a recipe name.", nameof(ensembleRecipe));
        }

        var members = predictions
            .Where(prediction => memberRecipes.Contains(prediction.Recipe, StringComparer.Ordinal))
            .ToArray();
        // This only fires when no prediction matches any member recipe; partial coverage is caught
        // per key below.
        if (members.Length == 0)
        {
            throw new InvalidDataException("No predictions were found for the requested BERT ensemble members.");
        }

        var memberSet = memberRecipes.ToHashSet(StringComparer.Ordinal);
        var combined = new List<BertOptimizationPrediction>();
        foreach (var group in members.GroupBy(prediction =>
            new PredictionKey(
                prediction.Scenario,
                prediction.Seed,
                prediction.Cycle,
                prediction.Set,
                prediction.Screening,
                prediction.DocumentId)))
        {
            // Sorting by recipe makes the first element deterministic; Combine and ValidateMembers
            // take document metadata from the ordinally smallest recipe.
            var items = group.OrderBy(prediction => prediction.Recipe, StringComparer.Ordinal).ToArray();
            var recipes = items.Select(prediction => prediction.Recipe).ToHashSet(StringComparer.Ordinal);
            // The count check and the set check together require exactly one prediction per member
            // recipe, with none missing and none extra.
            if (items.Length != memberRecipes.Count || !recipes.SetEquals(memberSet))
            {
                throw new InvalidDataException(
                    $"BERT ensemble key {group.Key} has {items.Length} member predictions; " +
                    $"expected exactly {memberRecipes.Count}.");
            }
            ValidateMembers(items, group.Key);
            combined.Add(Combine(items, ensembleRecipe));
        }

        // This grouping adds the recipe to the key, so two predictions from the same recipe for
        // the same document are reported here.
        var duplicate = predictions
            .Where(prediction => memberSet.Contains(prediction.Recipe))
            .GroupBy(prediction => (
                prediction.Recipe,
                prediction.Scenario,
                prediction.Seed,
                prediction.Cycle,
                prediction.Set,
                prediction.Screening,
                prediction.DocumentId))
            .FirstOrDefault(group => group.Count() > 1);
        if (duplicate is not null)
        {
            throw new InvalidDataException(
                $"Duplicate BERT ensemble member prediction encountered for {duplicate.Key}.");
        }

        // Screening is not part of this ordering, so for the remaining equal keys the stable sort
        // keeps the grouping order.
        return combined
            .OrderBy(prediction => prediction.Scenario, StringComparer.Ordinal)
            .ThenBy(prediction => prediction.Seed)
            .ThenBy(prediction => prediction.Cycle)
            .ThenBy(prediction => prediction.Set, StringComparer.Ordinal)
            .ThenBy(prediction => prediction.DocumentId, StringComparer.Ordinal)
            .ToArray();
    }

    private static BertOptimizationPrediction Combine(
        IReadOnlyList<BertOptimizationPrediction> members,
        string ensembleRecipe)
    {
        var first = members[0];
        var probabilities = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var member in members)
        {
            foreach (var entry in member.TopN)
            {
                if (string.IsNullOrWhiteSpace(entry.Label) ||
                    !double.IsFinite(entry.Confidence) ||
                    entry.Confidence < 0d)
                {
                    throw new InvalidDataException(
                        $"Invalid ranked probability in BERT ensemble member '{member.Recipe}'.");
                }
                // A label's probabilities are summed across members; a member that does not list a
                // label contributes nothing for it.
                probabilities[entry.Label] =
                    probabilities.GetValueOrDefault(entry.Label) + entry.Confidence;
            }
        }
        foreach (var label in probabilities.Keys.ToArray())
        {
            // Dividing by the member count, not by the number of members listing the label, treats
            // a missing label as zero. For example, A gives cat 0.8 and dog 0.2, and B gives only
            // cat 0.6, which yields cat 0.7 and dog 0.1.
            probabilities[label] /= members.Count;
        }

        // Ties in probability are broken by ordinal label order, so the top label is
        // deterministic.
        var ranked = probabilities
            .OrderByDescending(item => item.Value)
            .ThenBy(item => item.Key, StringComparer.Ordinal)
            .Select(item => new BertRankedPrediction(item.Key, item.Value))
            .ToArray();
        // When no member has any ranked entries, ranked is empty, so the suggestion is null,
        // confidence is 0 and the result is incorrect and not confident.
        var suggested = ranked.FirstOrDefault()?.Label;
        var confidence = ranked.FirstOrDefault()?.Confidence ?? 0d;
        var correct = suggested is not null &&
                      string.Equals(suggested, first.ExpectedLabel, StringComparison.Ordinal);

        // Only the first abstain reason other than "confidence" is kept, taken in recipe order.
        var disagreement = members
            .Select(member => member.AbstainReason)
            .FirstOrDefault(reason => reason is not null && reason != "confidence");
        var unanimous = suggested is not null &&
                        members.All(member =>
                            string.Equals(member.SuggestedLabel, suggested, StringComparison.Ordinal));
        // The ensemble is confident only if no member abstained for another reason, every member's
        // own suggestion equals the ensemble's top label, and every member was confident.
        var isConfident = disagreement is null && unanimous &&
                          members.All(member => member.IsConfident);
        var abstainReason = isConfident ? null : disagreement ?? "confidence";

        var expectedProbability = probabilities.GetValueOrDefault(first.ExpectedLabel);
        // This is the negative log of the expected label's averaged probability, floored at 1e-12.
        // A probability of 0.7 gives about 0.357, and an absent label gives about 27.6.
        var predictiveEntropy = -Math.Log(Math.Max(expectedProbability, 1e-12));
        // Only labels in the averaged map contribute, so the expected label adds a term only if
        // some member ranked it.
        var brierScore = probabilities.Sum(item =>
        {
            var target = item.Key.Equals(first.ExpectedLabel, StringComparison.Ordinal) ? 1d : 0d;
            return Math.Pow(item.Value - target, 2);
        });

        return new BertOptimizationPrediction(
            ensembleRecipe,
            first.Scenario,
            first.Seed,
            first.Cycle,
            first.Set,
            first.Screening,
            first.DocumentId,
            first.RelativePath,
            first.ExpectedLabel,
            first.ExpectedLabelActive,
            isConfident ? suggested : null,
            suggested,
            confidence,
            confidence,
            null,
            "ensemble-mean-probability",
            members.Average(member => member.Energy),
            null,
            isConfident,
            abstainReason,
            correct,
            !correct || !isConfident,
            isConfident && !correct,
            isConfident && !first.ExpectedLabelActive,
            ranked,
            predictiveEntropy,
            brierScore);
    }

    /// <summary>
    /// Throws when any member's relative path, expected label or expected-label-active flag differs
    /// from the first member's, so copying these from one member in Combine loses nothing.
    /// </summary>
    private static void ValidateMembers(
        IReadOnlyList<BertOptimizationPrediction> members,
        PredictionKey key)
    {
        var first = members[0];
        foreach (var member in members.Skip(1))
        {
            if (!string.Equals(member.RelativePath, first.RelativePath, StringComparison.Ordinal) ||
                !string.Equals(member.ExpectedLabel, first.ExpectedLabel, StringComparison.Ordinal) ||
                member.ExpectedLabelActive != first.ExpectedLabelActive)
            {
                throw new InvalidDataException(
                    $"BERT ensemble members disagree about the golden document metadata for {key}.");
            }
        }
    }

    /// <summary>
    /// As a record it compares by value, which lets GroupBy group equal field combinations, and its
    /// generated ToString shows the fields in error messages.
    /// </summary>
    private sealed record PredictionKey(
        string Scenario,
        int Seed,
        int Cycle,
        string Set,
        bool Screening,
        string DocumentId);
}
