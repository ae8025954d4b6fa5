/*
 * Lexical classifiers that learn one weight row per label over sparse word-and-character features,
 * plus ensembles that blend the probabilities of two classifiers. On each training call, a replay
 * classifier merges the reviewed history with the latest feedback through ReplayTraining.Combine.
 * It then replays every labelled document for a set number of epochs, applying passive-aggressive
 * or pairwise logistic updates to its rows. The three single replay classifiers return catalogue
 * scores until TrainedDocumentCount is non-zero; after that they score by dot products of weight
 * rows with features. ReplayTraining holds the shared merge, scoring, rival choice, update step,
 * class weighting and blending.
 */
namespace Brateria.Enterprise.ContentMatching;

/// <summary>
/// Multi-class passive-aggressive (PA-I) classifier that replays the whole reviewed history for a
/// fixed number of epochs on every training call, so earlier corrections are not forgotten.
/// Weights carry over between calls; the aggressiveness caps each step.
/// </summary>
public sealed class ReplayPassiveAggressiveClassifier : LexicalClassifierBase
{
    /// <summary>
    /// When set, each Train call replaces the weights with the mean of their values at the end of
    /// every epoch of that call.
    /// </summary>
    private readonly bool _trackAverage;
    private readonly int _epochs;
    private readonly bool _useLayout;
    private readonly double _aggressiveness;
    private readonly bool _classWeighted;
    /// <summary>
    /// One row per label in label order, each FeatureDimension long. Rows persist across Train
    /// calls and are what ExportState saves.
    /// </summary>
    private readonly float[][] _weights;

    /// <summary>
    /// Ranges checked here are epochs of at least 1 and an aggressiveness that is finite and above
    /// 0, since it caps every step.
    /// </summary>
    public ReplayPassiveAggressiveClassifier(
        IReadOnlyList<string> labels,
        bool trackAverage,
        int epochs,
        bool useLayout,
        double aggressiveness,
        bool classWeighted = false) : base(labels)
    {
        if (epochs < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(epochs), "At least one replay epoch is required.");
        }

        if (!double.IsFinite(aggressiveness) || aggressiveness <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(aggressiveness), "Aggressiveness must be positive and finite.");
        }

        _trackAverage = trackAverage;
        _epochs = epochs;
        _useLayout = useLayout;
        _aggressiveness = aggressiveness;
        _classWeighted = classWeighted;
        // Rows start at zero, so on the first step every score is 0 and the rival chosen is the
        // lowest label index other than the true one.
        _weights = labels.Select(_ => new float[LexicalFeatureExtractor.FeatureDimension]).ToArray();
    }

    /// <summary>
    /// Restores a classifier from a saved state; the weights are sparse rows in label order.
    /// </summary>
    public ReplayPassiveAggressiveClassifier(ReplayPassiveAggressiveState state)
        : this(state.Labels, trackAverage: false, state.Epochs, state.UseLayout, state.Aggressiveness, state.ClassWeighted)
    {
        // Each saved row must match a label. Entries not listed stay zero, so only non-zero
        // weights need saving. An Index at or beyond FeatureDimension throws from the array write.
        // Averaging is off for a restored classifier, as the state carries no such flag.
        if (state.Weights.Count != state.Labels.Count)
        {
            throw new InvalidDataException("Adaptive lexical state has a different number of weight rows than labels.");
        }

        for (var label = 0; label < state.Weights.Count; label++)
        {
            foreach (var weight in state.Weights[label])
            {
                _weights[label][weight.Index] = weight.Value;
            }
        }

        // Restoring the count lets Predict use the loaded weights at once instead of falling back
        // to catalogue scores.
        TrainedDocumentCount = state.TrainedDocumentCount;
    }

    /// <summary>
    /// Example: 3 epochs, averaging on, no layout, C = 0.5 and no class weighting give "Replay PA3
    /// averaged word+char C=0.5". Invariant formatting keeps the decimal point independent of
    /// culture.
    /// </summary>
    public override string Name => FormattableString.Invariant(
        $"Replay PA{_epochs}{(_trackAverage ? " averaged" : string.Empty)} word+char{(_useLayout ? "+layout" : string.Empty)} C={_aggressiveness:0.###}{(_classWeighted ? " class-weighted" : string.Empty)}");

    public int Epochs => _epochs;

    public double Aggressiveness => _aggressiveness;

    public bool UseLayout => _useLayout;

    public int TrainedDocuments => TrainedDocumentCount;

    public override LexicalPrediction Predict(PreparedDocument document)
    {
        // Until feedback has been learned, scores come from the catalogue alone.
        if (TrainedDocumentCount == 0)
        {
            // The layout flag picks which catalogue scores stand in, matching the feature set this
            // instance trains on.
            return PredictionFactory.FromRawScores(Labels, _useLayout ? document.BestLayoutCatalogScores : document.CatalogScores);
        }

        // Raw per-label dot products of the weight rows with the document's features. FeaturesOf
        // picks the same feature list as in Train for the same layout flag.
        return PredictionFactory.FromRawScores(Labels, ReplayTraining.Scores(_weights, FeaturesOf(document, _useLayout)));
    }

    public override void Train(IReadOnlyList<PreparedDocument> reviewedHistory, IReadOnlyList<PreparedDocument> latestFeedback)
    {
        // The whole merged list is replayed, not just the new feedback, so every correction is
        // seen again on each call.
        var documents = ReplayTraining.Combine(reviewedHistory, latestFeedback);
        if (documents.Count == 0)
        {
            // With nothing labelled, the weights and the count stay as they are.
            return;
        }

        // Class weights are recomputed from this call's documents and scale the step cap, so rare
        // labels can take larger corrections.
        var classWeights = _classWeighted ? ReplayTraining.ClassWeights(Labels, LabelIndexes, documents) : null;
        // Fresh sums for each call. Doubles keep rounding low when many epochs add up.
        var average = _trackAverage ? Labels.Select(_ => new double[LexicalFeatureExtractor.FeatureDimension]).ToArray() : null;
        for (var epoch = 0; epoch < _epochs; epoch++)
        {
            foreach (var document in documents)
            {
                // Combine has already dropped unlabelled documents. A label missing from Labels
                // throws KeyNotFoundException.
                var trueIndex = LabelIndexes[document.Label!];
                var features = FeaturesOf(document, _useLayout);
                // Example: C = 0.5 and a class weight of 1.5 give a cap of 0.75; without class
                // weighting the cap is C.
                var cap = _aggressiveness * (classWeights?[trueIndex] ?? 1.0);
                // Updates _weights in place, so later documents in the same epoch are scored with
                // the already changed weights.
                ReplayTraining.PassiveAggressiveStep(_weights, features, trueIndex, cap, null, 0);
            }

            if (average is not null)
            {
                // The average of the weights at the end of each epoch smooths the last updates.
                for (var label = 0; label < _weights.Length; label++)
                {
                    for (var index = 0; index < _weights[label].Length; index++)
                    {
                        average[label][index] += _weights[label][index];
                    }
                }
            }
        }

        if (average is not null)
        {
            for (var label = 0; label < _weights.Length; label++)
            {
                for (var index = 0; index < _weights[label].Length; index++)
                {
                    // Dividing the sum of epoch-end snapshots by the epoch count gives their mean;
                    // a weight at 0.2, 0.4 and 0.6 after three epochs becomes 0.4. The next Train
                    // call starts from these averaged weights.
                    _weights[label][index] = (float)(average[label][index] / _epochs);
                }
            }
        }

        // Max keeps the count from shrinking when a later call sees fewer labelled documents.
        TrainedDocumentCount = Math.Max(TrainedDocumentCount, documents.Count);
    }

    /// <summary>
    /// Argument order follows the state record: labels, epochs, class weighting, layout, count,
    /// sparse rows, aggressiveness. Each row keeps only non-zero entries with their index, which
    /// the restoring constructor writes back into zeroed rows.
    /// </summary>
    public ReplayPassiveAggressiveState ExportState() => new(
        Labels,
        _epochs,
        _classWeighted,
        _useLayout,
        TrainedDocumentCount,
        _weights.Select(row => (IReadOnlyList<SparseWeight>)row
            .Select((value, index) => new SparseWeight(index, value))
            .Where(weight => weight.Value != 0)
            .ToArray()).ToArray(),
        _aggressiveness);

    /// <summary>
    /// Shared by the other replay classifiers, so training and prediction pick the same feature
    /// list for a given layout flag.
    /// </summary>
    internal static IReadOnlyList<SparseFeature> FeaturesOf(PreparedDocument document, bool useLayout) =>
        useLayout ? document.BestLayoutFeatures.WordsAndCharacters : document.Features.WordsAndCharacters;
}

/// <summary>
/// Replay passive-aggressive classifier whose prediction weights are the average of the weights
/// after every single update (averaged perceptron style), which damps the influence of the most
/// recent documents.
/// </summary>
public sealed class AveragedReplayPassiveAggressiveClassifier : LexicalClassifierBase
{
    private readonly int _epochs;
    private readonly bool _useLayout;
    private readonly double _aggressiveness;
    private readonly float[][] _weights;
    /// <summary>
    /// Prediction weights, set at the end of each Train call from _weights and the counter-weighted
    /// update sums; all zero before the first call that has documents.
    /// </summary>
    private readonly float[][] _averaged;

    public AveragedReplayPassiveAggressiveClassifier(IReadOnlyList<string> labels, int epochs, bool useLayout, double aggressiveness) : base(labels)
    {
        _epochs = epochs;
        _useLayout = useLayout;
        _aggressiveness = aggressiveness;
        _weights = labels.Select(_ => new float[LexicalFeatureExtractor.FeatureDimension]).ToArray();
        _averaged = labels.Select(_ => new float[LexicalFeatureExtractor.FeatureDimension]).ToArray();
    }

    public override string Name => FormattableString.Invariant(
        $"Averaged replay PA{_epochs} word+char{(_useLayout ? "+layout" : string.Empty)} C={_aggressiveness:0.###}");

    public override LexicalPrediction Predict(PreparedDocument document)
    {
        if (TrainedDocumentCount == 0)
        {
            return PredictionFactory.FromRawScores(Labels, _useLayout ? document.BestLayoutCatalogScores : document.CatalogScores);
        }

        // Scores use the averaged rows, not the live _weights that training keeps moving.
        return PredictionFactory.FromRawScores(Labels, ReplayTraining.Scores(_averaged, ReplayPassiveAggressiveClassifier.FeaturesOf(document, _useLayout)));
    }

    public override void Train(IReadOnlyList<PreparedDocument> reviewedHistory, IReadOnlyList<PreparedDocument> latestFeedback)
    {
        var documents = ReplayTraining.Combine(reviewedHistory, latestFeedback);
        if (documents.Count == 0)
        {
            return;
        }

        // The update sums are weighted by the step counter, so the average is w - u / c without
        // touching every weight after every step.
        var updates = Labels.Select(_ => new float[LexicalFeatureExtractor.FeatureDimension]).ToArray();
        // The counter is the 1-based number of the step about to run and ends one past the last
        // step; 2 epochs over 3 documents leave it at 7.
        var counter = 1;
        for (var epoch = 0; epoch < _epochs; epoch++)
        {
            foreach (var document in documents)
            {
                var trueIndex = LabelIndexes[document.Label!];
                // The plain aggressiveness is the cap here, with no class weighting. Each step's
                // change is also added to updates, multiplied by the counter.
                ReplayTraining.PassiveAggressiveStep(_weights, ReplayPassiveAggressiveClassifier.FeaturesOf(document, _useLayout), trueIndex, _aggressiveness, updates, counter);
                counter++;
            }
        }

        for (var label = 0; label < _weights.Length; label++)
        {
            for (var index = 0; index < _weights[label].Length; index++)
            {
                // Worked case for one weight starting at 0: step 1 adds 0.4 (updates += 0.4), step
                // 2 adds 0.2 (updates += 0.4), and the counter ends at 3. That leaves w = 0.6 and
                // u = 0.8, so 0.6 − 0.8/3 ≈ 0.333. This is the mean of 0, 0.4 and 0.6: the
                // starting value and the value after each step.
                _averaged[label][index] = _weights[label][index] - (updates[label][index] / counter);
            }
        }

        TrainedDocumentCount = Math.Max(TrainedDocumentCount, documents.Count);
    }
}

/// <summary>
/// Replays the history with a pairwise logistic loss between the true label and its strongest
/// rival; the aggressiveness is the learning rate.
/// </summary>
public sealed class ReplayPairwiseLogisticClassifier : LexicalClassifierBase
{
    private readonly int _epochs;
    private readonly bool _useLayout;
    private readonly double _aggressiveness;
    private readonly float[][] _weights;

    public ReplayPairwiseLogisticClassifier(IReadOnlyList<string> labels, int epochs, bool useLayout, double aggressiveness) : base(labels)
    {
        _epochs = epochs;
        _useLayout = useLayout;
        _aggressiveness = aggressiveness;
        _weights = labels.Select(_ => new float[LexicalFeatureExtractor.FeatureDimension]).ToArray();
    }

    public override string Name => FormattableString.Invariant(
        $"Replay pairwise logistic{_epochs} word+char{(_useLayout ? "+layout" : string.Empty)} lr={_aggressiveness:0.###}");

    public override LexicalPrediction Predict(PreparedDocument document)
    {
        if (TrainedDocumentCount == 0)
        {
            return PredictionFactory.FromRawScores(Labels, _useLayout ? document.BestLayoutCatalogScores : document.CatalogScores);
        }

        return PredictionFactory.FromRawScores(Labels, ReplayTraining.Scores(_weights, ReplayPassiveAggressiveClassifier.FeaturesOf(document, _useLayout)));
    }

    public override void Train(IReadOnlyList<PreparedDocument> reviewedHistory, IReadOnlyList<PreparedDocument> latestFeedback)
    {
        var documents = ReplayTraining.Combine(reviewedHistory, latestFeedback);
        // Fewer than two labels leave no rival, so StrongestRival would return −1; training is
        // skipped.
        if (documents.Count == 0 || Labels.Length < 2)
        {
            return;
        }

        for (var epoch = 0; epoch < _epochs; epoch++)
        {
            foreach (var document in documents)
            {
                var features = ReplayPassiveAggressiveClassifier.FeaturesOf(document, _useLayout);
                var trueIndex = LabelIndexes[document.Label!];
                // Scores are recomputed for each document, so earlier updates in the same epoch
                // already count.
                var scores = ReplayTraining.Scores(_weights, features);
                var wrongIndex = ReplayTraining.StrongestRival(scores, trueIndex);
                // Gradient of log(1 + exp(-(s_true - s_rival))) is -sigmoid(-(margin)).
                var margin = scores[trueIndex] - scores[wrongIndex];
                // Example: margin 0 gives 0.5, margin 2 about 0.119 and margin −2 about 0.881.
                // Clamping to ±30 keeps Math.Exp finite.
                var gradient = 1.0 / (1.0 + Math.Exp(Math.Clamp(margin, -30, 30)));
                // With a learning rate of 0.1 and margin 0 the step is 0.05. A correctly ranked
                // document still gets a small update rather than none.
                var step = (float)(_aggressiveness * gradient);
                // Skips a learning rate of zero or below, and a step that rounds to zero as a
                // float.
                if (step <= 0)
                {
                    continue;
                }

                foreach (var feature in features)
                {
                    var update = step * feature.Value;
                    _weights[trueIndex][feature.Index] += update;
                    // Equal and opposite moves on the two rows, with no scaling by the feature
                    // norm, unlike PassiveAggressiveStep.
                    _weights[wrongIndex][feature.Index] -= update;
                }
            }
        }

        TrainedDocumentCount = Math.Max(TrainedDocumentCount, documents.Count);
    }
}

/// <summary>
/// Blends the probabilities of the passive-aggressive and TF-IDF centroid classifiers.
/// </summary>
public sealed class PaTfidfEnsembleClassifier : LexicalClassifierBase
{
    private readonly double _tfidfWeight;
    private readonly PassiveAggressiveClassifier _passiveAggressive;
    private readonly TfidfCentroidClassifier _tfidf;

    public PaTfidfEnsembleClassifier(IReadOnlyList<string> labels, double tfidfWeight) : base(labels)
    {
        _tfidfWeight = tfidfWeight;
        _passiveAggressive = new PassiveAggressiveClassifier(labels);
        _tfidf = new TfidfCentroidClassifier(labels);
    }

    public override string Name => FormattableString.Invariant($"PA + TF-IDF ensemble tfidf={_tfidfWeight:0.###}");

    /// <summary>
    /// Both members predict on their own. With tfidfWeight 0.25, a label at 0.8 from PA and 0.4
    /// from TF-IDF blends to 0.75·0.8 + 0.25·0.4 = 0.7.
    /// </summary>
    public override LexicalPrediction Predict(PreparedDocument document) =>
        ReplayTraining.Blend(Labels, _passiveAggressive.Predict(document), _tfidf.Predict(document), _tfidfWeight);

    public override void Train(IReadOnlyList<PreparedDocument> reviewedHistory, IReadOnlyList<PreparedDocument> latestFeedback)
    {
        _passiveAggressive.Train(reviewedHistory, latestFeedback);
        _tfidf.Train(reviewedHistory, latestFeedback);
        // The count is the length of the history passed in, not a count of merged labelled
        // documents.
        TrainedDocumentCount = reviewedHistory.Count;
    }
}

/// <summary>
/// Blends the replay passive-aggressive classifier with the TF-IDF centroid classifier.
/// </summary>
public sealed class ReplayPaTfidfEnsembleClassifier : LexicalClassifierBase
{
    private readonly int _epochs;
    private readonly double _weight;
    private readonly ReplayPassiveAggressiveClassifier _passiveAggressive;
    private readonly TfidfCentroidClassifier _tfidf;

    public ReplayPaTfidfEnsembleClassifier(IReadOnlyList<string> labels, int epochs, double weight) : base(labels)
    {
        _epochs = epochs;
        _weight = weight;
        // The replay member uses a fixed aggressiveness of 0.5, plain text features and no
        // averaging.
        _passiveAggressive = new ReplayPassiveAggressiveClassifier(labels, trackAverage: false, epochs: epochs, useLayout: false, aggressiveness: 0.5);
        _tfidf = new TfidfCentroidClassifier(labels);
    }

    public override string Name => FormattableString.Invariant($"Replay PA{_epochs} + TF-IDF ensemble tfidf={_weight:0.###}");

    public override LexicalPrediction Predict(PreparedDocument document) =>
        ReplayTraining.Blend(Labels, _passiveAggressive.Predict(document), _tfidf.Predict(document), _weight);

    public override void Train(IReadOnlyList<PreparedDocument> reviewedHistory, IReadOnlyList<PreparedDocument> latestFeedback)
    {
        _passiveAggressive.Train(reviewedHistory, latestFeedback);
        _tfidf.Train(reviewedHistory, latestFeedback);
        // As in the other ensembles, the count is the history length, while the replay member
        // keeps its own merged count.
        TrainedDocumentCount = reviewedHistory.Count;
    }
}

/// <summary>
/// Blends a text-only and a layout-aware replay passive-aggressive classifier.
/// </summary>
public sealed class ReplayPaLayoutEnsembleClassifier : LexicalClassifierBase
{
    private readonly int _epochs;
    private readonly double _layoutWeight;
    private readonly ReplayPassiveAggressiveClassifier _text;
    private readonly ReplayPassiveAggressiveClassifier _layout;

    public ReplayPaLayoutEnsembleClassifier(IReadOnlyList<string> labels, int epochs, double layoutWeight) : base(labels)
    {
        _epochs = epochs;
        _layoutWeight = layoutWeight;
        // Both members share the epochs and C = 0.5 and differ only in feature set, so the blend
        // mixes text-only and layout-aware views of the same history.
        _text = new ReplayPassiveAggressiveClassifier(labels, trackAverage: false, epochs: epochs, useLayout: false, aggressiveness: 0.5);
        _layout = new ReplayPassiveAggressiveClassifier(labels, trackAverage: false, epochs: epochs, useLayout: true, aggressiveness: 0.5);
    }

    public override string Name => FormattableString.Invariant($"Replay PA{_epochs} text + layout ensemble layout={_layoutWeight:0.###}");

    public override LexicalPrediction Predict(PreparedDocument document) =>
        ReplayTraining.Blend(Labels, _text.Predict(document), _layout.Predict(document), _layoutWeight);

    public override void Train(IReadOnlyList<PreparedDocument> reviewedHistory, IReadOnlyList<PreparedDocument> latestFeedback)
    {
        _text.Train(reviewedHistory, latestFeedback);
        _layout.Train(reviewedHistory, latestFeedback);
        TrainedDocumentCount = reviewedHistory.Count;
    }
}

/// <summary>
/// Shared steps of the replay classifiers.
/// </summary>
internal static class ReplayTraining
{
    /// <summary>
    /// The reviewed history followed by feedback documents it does not hold yet (by Id). A later
    /// entry for the same Id replaces the earlier one, so a relabelled document trains once under
    /// its newest label. Documents without a label are skipped.
    /// </summary>
    internal static IReadOnlyList<PreparedDocument> Combine(IReadOnlyList<PreparedDocument> reviewedHistory, IReadOnlyList<PreparedDocument> latestFeedback)
    {
        var order = new List<string>();
        var byId = new Dictionary<string, PreparedDocument>(StringComparer.Ordinal);
        foreach (var document in reviewedHistory.Concat(latestFeedback))
        {
            // An unlabelled copy is skipped before it reaches the dictionary, so it never
            // overwrites a labelled one.
            if (string.IsNullOrEmpty(document.Label))
            {
                continue;
            }

            // Example: history A(x), B(y) and feedback A(z), C(w) give A(z), B(y), C(w). A keeps
            // its first position but takes its newest labelled copy.
            if (!byId.ContainsKey(document.Id))
            {
                order.Add(document.Id);
            }

            byId[document.Id] = document;
        }

        return order.Select(id => byId[id]).ToArray();
    }

    /// <summary>
    /// Dense weight rows times sparse features, costing labels × feature count. A feature index
    /// outside the row length throws.
    /// </summary>
    internal static double[] Scores(float[][] weights, IReadOnlyList<SparseFeature> features)
    {
        var scores = new double[weights.Length];
        for (var label = 0; label < weights.Length; label++)
        {
            foreach (var feature in features)
            {
                scores[label] += weights[label][feature.Index] * feature.Value;
            }
        }

        return scores;
    }

    /// <summary>
    /// Returns the highest-scoring label other than trueIndex, and ties keep the lowest index.
    /// Returns −1 when trueIndex is the only entry, which callers prevent by requiring two labels.
    /// </summary>
    internal static int StrongestRival(double[] scores, int trueIndex)
    {
        var best = -1;
        for (var index = 0; index < scores.Length; index++)
        {
            if (index != trueIndex && (best < 0 || scores[index] > scores[best]))
            {
                best = index;
            }
        }

        return best;
    }

    /// <summary>
    /// One PA-I step with hinge margin 1 against the strongest rival: the step closes the loss,
    /// capped at <paramref name="cap"/>. When <paramref name="updates"/> is given, the step is also
    /// added there weighted by <paramref name="counter"/> for averaging.
    /// </summary>
    internal static void PassiveAggressiveStep(float[][] weights, IReadOnlyList<SparseFeature> features, int trueIndex, double cap, float[][]? updates, int counter)
    {
        // One label leaves no rival, and no features leave nothing to move; both return without
        // change.
        if (weights.Length < 2 || features.Count == 0)
        {
            return;
        }

        var scores = Scores(weights, features);
        var wrongIndex = StrongestRival(scores, trueIndex);
        // Hinge loss requiring the true score to beat the rival by at least 1. Zero means the
        // document already clears the margin and the step stays passive.
        var loss = Math.Max(0, 1 - scores[trueIndex] + scores[wrongIndex]);
        if (loss <= 0)
        {
            return;
        }

        var squaredNorm = 0.0;
        foreach (var feature in features)
        {
            squaredNorm += feature.Value * feature.Value;
        }

        // Two rows move, so the margin grows by 2·step·‖x‖².
        var step = Math.Min(cap, loss / Math.Max(1e-9, 2 * squaredNorm));
        foreach (var feature in features)
        {
            var update = (float)(step * feature.Value);
            weights[trueIndex][feature.Index] += update;
            weights[wrongIndex][feature.Index] -= update;
            if (updates is not null)
            {
                // Weighting by the counter lets the averaged classifier recover the mean of all
                // intermediate weights with one final subtraction.
                updates[trueIndex][feature.Index] += counter * update;
                updates[wrongIndex][feature.Index] -= counter * update;
            }
        }
    }

    /// <summary>
    /// Inverse class frequency, normalised so a balanced history weighs every class 1.
    /// </summary>
    internal static double[] ClassWeights(string[] labels, Dictionary<string, int> labelIndexes, IReadOnlyList<PreparedDocument> documents)
    {
        var counts = new int[labels.Length];
        foreach (var document in documents)
        {
            // Every document must carry a label known to labelIndexes, or the lookup throws.
            counts[labelIndexes[document.Label!]]++;
        }

        var present = counts.Count(count => count > 0);
        // Example: 6 documents with counts 4, 2 and 0 give present = 2 and weights 6/(2·4) = 0.75,
        // 6/(2·2) = 1.5, and 1.0 for the absent label. Absent labels never reach the division.
        return counts.Select(count => count == 0 ? 1.0 : (double)documents.Count / (present * count)).ToArray();
    }

    /// <summary>
    /// weight 0 keeps only the first prediction and 1 only the second.
    /// </summary>
    internal static LexicalPrediction Blend(string[] labels, LexicalPrediction first, LexicalPrediction second, double weight)
    {
        // Rankings become label-to-score maps. A label missing from either counts as 0, and a
        // label repeated within one ranking throws from ToDictionary.
        var a = first.Ranking.ToDictionary(item => item.Label, item => item.Score, StringComparer.Ordinal);
        var b = second.Ranking.ToDictionary(item => item.Label, item => item.Score, StringComparer.Ordinal);
        var combined = labels.Select(label =>
            ((1.0 - weight) * a.GetValueOrDefault(label)) + (weight * b.GetValueOrDefault(label))).ToArray();
        // A weighted sum of two distributions over the same labels, with a weight between 0 and 1,
        // still sums to 1.
        return PredictionFactory.FromProbabilities(labels, combined);
    }
}
