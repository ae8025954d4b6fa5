/*
 * Turns per-label score vectors into ranked predictions. Raw scores become probabilities through a
 * z-scored softmax, and Blend can mix two such sources first. Results are sorted so that rank 1
 * holds the highest score. Labels and score spans are matched by index.
 */
namespace Brateria.Enterprise.ContentMatching;

public static class PredictionFactory
{
    public static LexicalPrediction FromRawScores(
        IReadOnlyList<string> labels,
        ReadOnlySpan<double> rawScores)
    {
        // With no labels the ranking is empty, so PredictedLabel is empty and Confidence is zero.
        if (labels.Count == 0)
        {
            return new([]);
        }

        var probabilities = ToStableProbabilities(rawScores);
        // Sort by descending probability, breaking ties by ordinal label order so the output is
        // deterministic; ranks are 1-based positions.
        var ranking = Enumerable.Range(0, labels.Count)
            .OrderByDescending(i => probabilities[i])
            .ThenBy(i => labels[i], StringComparer.Ordinal)
            .Select((index, rank) => new RankedLabel(labels[index], probabilities[index], rank + 1))
            .ToArray();
        return new(ranking);
    }

    public static double[] ToStableProbabilities(ReadOnlySpan<double> rawScores)
    {
        if (rawScores.Length == 0)
        {
            return [];
        }

        // Non-finite scores count as 0 in the mean, the variance and the exponent alike.
        var mean = 0.0;
        for (var i = 0; i < rawScores.Length; i++)
        {
            mean += double.IsFinite(rawScores[i]) ? rawScores[i] : 0.0;
        }

        mean /= rawScores.Length;
        var variance = 0.0;
        for (var i = 0; i < rawScores.Length; i++)
        {
            var centered = (double.IsFinite(rawScores[i]) ? rawScores[i] : 0.0) - mean;
            variance += centered * centered;
        }

        var standardDeviation = Math.Sqrt(variance / Math.Max(1, rawScores.Length));
        // Near-constant scores would divide by almost zero, so they become a uniform distribution
        // instead.
        if (standardDeviation < 1e-9)
        {
            return Enumerable.Repeat(1.0 / rawScores.Length, rawScores.Length).ToArray();
        }

        var values = new double[rawScores.Length];
        var total = 0.0;
        for (var i = 0; i < rawScores.Length; i++)
        {
            var raw = double.IsFinite(rawScores[i]) ? rawScores[i] : 0.0;
            // Dividing by 1.5 times the deviation flattens the softmax, and clamping to ±30 keeps
            // Exp from overflowing. For scores [1,3], the mean is 2 and the deviation 1, so z is
            // ±0.667 and the probabilities are 0.792 and 0.208.
            var z = (raw - mean) / (standardDeviation * 1.5);
            values[i] = Math.Exp(Math.Clamp(z, -30, 30));
            total += values[i];
        }

        for (var i = 0; i < values.Length; i++)
        {
            values[i] /= total;
        }

        return values;
    }

    public static LexicalPrediction Blend(
        IReadOnlyList<string> labels,
        ReadOnlySpan<double> learnedRawScores,
        ReadOnlySpan<double> catalogRawScores,
        double catalogWeight)
    {
        var learned = ToStableProbabilities(learnedRawScores);
        var catalog = ToStableProbabilities(catalogRawScores);
        var combined = new double[labels.Count];
        for (var i = 0; i < combined.Length; i++)
        {
            // For weight 0.25 with learned 0.8 and catalog 0.2, this gives 0.75*0.8 + 0.25*0.2 =
            // 0.65.
            combined[i] = ((1.0 - catalogWeight) * learned[i]) + (catalogWeight * catalog[i]);
        }

        var ranking = Enumerable.Range(0, labels.Count)
            .OrderByDescending(i => combined[i])
            .ThenBy(i => labels[i], StringComparer.Ordinal)
            .Select((index, rank) => new RankedLabel(labels[index], combined[index], rank + 1))
            .ToArray();
        return new(ranking);
    }

    public static LexicalPrediction FromProbabilities(
        IReadOnlyList<string> labels,
        ReadOnlySpan<double> probabilities)
    {
        if (labels.Count == 0)
        {
            return new([]);
        }

        var normalized = new double[labels.Count];
        var total = 0.0;
        for (var i = 0; i < normalized.Length; i++)
        {
            // Negative and non-finite inputs become 0 before renormalizing, so [0.2, 0.6] becomes
            // [0.25, 0.75].
            normalized[i] = Math.Max(0, double.IsFinite(probabilities[i]) ? probabilities[i] : 0);
            total += normalized[i];
        }

        if (total <= 0)
        {
            // All-zero weights are passed to FromRawScores, where zero deviation yields a uniform
            // ranking.
            return FromRawScores(labels, normalized);
        }

        for (var i = 0; i < normalized.Length; i++)
        {
            normalized[i] /= total;
        }

        var ranking = Enumerable.Range(0, labels.Count)
            .OrderByDescending(i => normalized[i])
            .ThenBy(i => labels[i], StringComparer.Ordinal)
            .Select((index, rank) => new RankedLabel(labels[index], normalized[index], rank + 1))
            .ToArray();
        return new(ranking);
    }
}
