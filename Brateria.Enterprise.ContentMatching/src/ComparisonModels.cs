/*
 * Scores a prepared document against a fixed list of labels using one of several interchangeable
 * lexical classifiers, and builds named lineups and parameter sweeps of them for side-by-side
 * comparison. Every classifier exposes Predict, which turns raw per-label scores into a prediction
 * through PredictionFactory, and Train, which receives the full reviewed history plus the latest
 * feedback batch. The naive Bayes, online centroid and passive-aggressive models learn only from
 * latestFeedback and keep accumulating state across Train calls. The TF-IDF centroid instead
 * discards its state and rebuilds it from reviewedHistory on each call. Until a model here has
 * counted a trained document, it returns the document's catalog scores unchanged.
 */
namespace Brateria.Enterprise.ContentMatching;

public static class LexicalClassifierFactory
{
    /// <summary>
    /// Returns fourteen fresh instances on every call, so separate lineups never share learned
    /// state; several entries differ in a single argument so their results can be compared
    /// directly.
    /// </summary>
    public static IReadOnlyList<ILexicalClassifier> CreateAll(IReadOnlyList<string> labels) =>
    [
        new CatalogOnlyClassifier(labels),
        new NaiveBayesClassifier(labels, useCharacters: false, complement: false, catalogWeight: 0),
        new NaiveBayesClassifier(labels, useCharacters: true, complement: true, catalogWeight: 0),
        new NaiveBayesClassifier(labels, useCharacters: true, complement: true, catalogWeight: 0.25),
        new OnlineCentroidClassifier(labels),
        new PassiveAggressiveClassifier(labels),
        new TfidfCentroidClassifier(labels),
        new ReplayPassiveAggressiveClassifier(labels, trackAverage: false, epochs: 3, useLayout: false, aggressiveness: 0.5),
        new ReplayPassiveAggressiveClassifier(labels, trackAverage: false, epochs: 5, useLayout: false, aggressiveness: 0.5),
        new ReplayPassiveAggressiveClassifier(labels, trackAverage: false, epochs: 10, useLayout: false, aggressiveness: 0.5),
        new ReplayPassiveAggressiveClassifier(labels, trackAverage: true, epochs: 3, useLayout: false, aggressiveness: 0.5),
        new PaTfidfEnsembleClassifier(labels, tfidfWeight: 0.5),
        new PaTfidfEnsembleClassifier(labels, tfidfWeight: 0.7),
        new ReplayPaTfidfEnsembleClassifier(labels, epochs: 10, weight: 0.5)
    ];

    /// <summary>
    /// The first two entries use useLayout: false and serve as baselines for the layout-enabled
    /// variants with the same epoch counts.
    /// </summary>
    public static IReadOnlyList<ILexicalClassifier> CreateLayoutComparisons(IReadOnlyList<string> labels) =>
    [
        new ReplayPassiveAggressiveClassifier(labels, trackAverage: false, epochs: 5, useLayout: false, aggressiveness: 0.5),
        new ReplayPassiveAggressiveClassifier(labels, trackAverage: false, epochs: 10, useLayout: false, aggressiveness: 0.5),
        new ReplayPassiveAggressiveClassifier(labels, trackAverage: false, epochs: 5, useLayout: true, aggressiveness: 0.5),
        new ReplayPassiveAggressiveClassifier(labels, trackAverage: false, epochs: 10, useLayout: true, aggressiveness: 0.5),
        new ReplayPassiveAggressiveClassifier(labels, trackAverage: true, epochs: 5, useLayout: true, aggressiveness: 0.5),
        new AveragedReplayPassiveAggressiveClassifier(labels, epochs: 5, useLayout: true, aggressiveness: 0.5),
        new AveragedReplayPassiveAggressiveClassifier(labels, epochs: 5, useLayout: true, aggressiveness: 1),
        new ReplayPairwiseLogisticClassifier(labels, epochs: 5, useLayout: true, aggressiveness: 0.25),
        new ReplayPairwiseLogisticClassifier(labels, epochs: 5, useLayout: true, aggressiveness: 0.5),
        new ReplayPairwiseLogisticClassifier(labels, epochs: 5, useLayout: true, aggressiveness: 1),
        new ReplayPaLayoutEnsembleClassifier(labels, epochs: 10, layoutWeight: 0.5),
        new ReplayPaLayoutEnsembleClassifier(labels, epochs: 10, layoutWeight: 0.25)
    ];

    /// <summary>
    /// Produces one classifier per value, in input order, with epochs fixed at 5; an empty list
    /// yields an empty array.
    /// </summary>
    public static IReadOnlyList<ILexicalClassifier> CreatePaAggressivenessComparisons(
        IReadOnlyList<string> labels,
        IReadOnlyList<double> values,
        bool useLayout) =>
        values.Select<double, ILexicalClassifier>(value => new ReplayPassiveAggressiveClassifier(
            labels,
            trackAverage: false,
            epochs: 5,
            useLayout: useLayout,
            aggressiveness: value)).ToArray();

    /// <summary>
    /// Only the epoch count varies; aggressiveness stays at 0.5 so each entry differs from its
    /// neighbours in one setting.
    /// </summary>
    public static IReadOnlyList<ILexicalClassifier> CreatePaEpochComparisons(
        IReadOnlyList<string> labels,
        IReadOnlyList<int> values,
        bool useLayout) =>
        values.Select<int, ILexicalClassifier>(value => new ReplayPassiveAggressiveClassifier(
            labels,
            trackAverage: false,
            epochs: value,
            useLayout: useLayout,
            aggressiveness: 0.5)).ToArray();

    /// <summary>
    /// The swept value is placed in the second option slot, while the first and third slots stay
    /// fixed at 0.75 and 1.
    /// </summary>
    public static IReadOnlyList<ILexicalClassifier> CreatePaCharacterWeightComparisons(
        IReadOnlyList<string> labels,
        IReadOnlyList<double> values) =>
        values.Select<double, ILexicalClassifier>(value => new FeatureWeightedReplayPassiveAggressiveClassifier(
            labels,
            new LexicalFeatureOptions(0.75f, (float)value, 1f)))
            .ToArray();

    /// <summary>
    /// The swept value is placed in the third option slot, while the first two slots stay fixed at
    /// 0.75 and 0.15.
    /// </summary>
    public static IReadOnlyList<ILexicalClassifier> CreatePaLayoutScaleComparisons(
        IReadOnlyList<string> labels,
        IReadOnlyList<double> values) =>
        values.Select<double, ILexicalClassifier>(value => new FeatureWeightedReplayPassiveAggressiveClassifier(
            labels,
            new LexicalFeatureOptions(0.75f, 0.15f, (float)value)))
            .ToArray();
}

/// <summary>
/// Re-extracts features with its own LexicalFeatureOptions before handing documents to a fixed
/// replay passive-aggressive model (5 epochs, layout on, aggressiveness 0.5), so feature settings
/// can be swept while the learner stays the same.
/// </summary>
public sealed class FeatureWeightedReplayPassiveAggressiveClassifier : ILexicalClassifier
{
    private readonly LexicalFeatureOptions _options;
    private readonly LexicalFeatureExtractor _extractor;
    private readonly ReplayPassiveAggressiveClassifier _classifier;
    /// <summary>
    /// Keyed by document Id with ordinal comparison; holds the re-extracted copy so each Id's text
    /// is processed only once for the lifetime of this instance.
    /// </summary>
    private readonly Dictionary<string, PreparedDocument> _cache = new(StringComparer.Ordinal);

    public FeatureWeightedReplayPassiveAggressiveClassifier(IReadOnlyList<string> labels, LexicalFeatureOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Validation runs before the extractor is built, so invalid options throw from this
        // constructor.
        options.Validate();
        _options = options;
        _extractor = new LexicalFeatureExtractor(options);
        _classifier = new ReplayPassiveAggressiveClassifier(labels, trackAverage: false, epochs: 5, useLayout: true, aggressiveness: 0.5);
    }

    /// <summary>
    /// Includes the option values so entries from a sweep can be told apart in output; the
    /// invariant culture keeps the decimal separator stable.
    /// </summary>
    public string Name => FormattableString.Invariant(
        $"Replay PA5 features char={_options.CharacterNgramWeight:0.###} layout={_options.LayoutScale:0.###} bigram={_options.WordBigramWeight:0.###}");

    /// <summary>
    /// The wrapped classifier must see the re-extracted features, not the ones the caller attached,
    /// so every document passes through Prepare first.
    /// </summary>
    public LexicalPrediction Predict(PreparedDocument document) => _classifier.Predict(Prepare(document));

    public void Train(IReadOnlyList<PreparedDocument> reviewedHistory, IReadOnlyList<PreparedDocument> latestFeedback)
    {
        // ToArray materializes both sequences, so Prepare runs exactly once per document here and
        // fills the cache before the inner model starts training.
        _classifier.Train(
            reviewedHistory.Select(Prepare).ToArray(),
            latestFeedback.Select(Prepare).ToArray());
    }

    private PreparedDocument Prepare(PreparedDocument document)
    {
        // A cache hit reuses the earlier extraction; text changes under the same Id are not
        // re-extracted.
        if (_cache.TryGetValue(document.Id, out var previous))
        {
            // Feedback can relabel a document already seen, so only the label is refreshed and the
            // cached features are kept; the cache entry is replaced so later lookups see the new
            // label.
            if (!previous.Label.Equals(document.Label, StringComparison.Ordinal))
            {
                previous = previous with { Label = document.Label };
                _cache[document.Id] = previous;
            }

            return previous;
        }

        var features = _extractor.Extract(document.Text);
        // Layout features are built only when the document carries layout data; otherwise they
        // stay null.
        var layoutFeatures = document.Layout is null ? null : _extractor.Extract(document.Text, document.Layout);
        // The record copy keeps every other member of the incoming document and swaps in only the
        // two feature sets.
        var prepared = document with { Features = features, LayoutFeatures = layoutFeatures };
        _cache[document.Id] = prepared;
        return prepared;
    }
}

public abstract class LexicalClassifierBase : ILexicalClassifier
{
    protected LexicalClassifierBase(IReadOnlyList<string> labels)
    {
        // The copied array fixes the label order that every per-label score array follows;
        // ToDictionary throws on a duplicate label.
        Labels = labels.ToArray();
        LabelIndexes = Labels.Select((label, index) => (label, index)).ToDictionary(item => item.label, item => item.index, StringComparer.Ordinal);
    }

    public abstract string Name { get; }

    protected string[] Labels { get; }
    protected Dictionary<string, int> LabelIndexes { get; }
    /// <summary>
    /// Zero means nothing has been learned yet, which the derived classes use to fall back to
    /// catalog scores.
    /// </summary>
    protected int TrainedDocumentCount { get; set; }

    public abstract LexicalPrediction Predict(PreparedDocument document);
    public abstract void Train(IReadOnlyList<PreparedDocument> reviewedHistory, IReadOnlyList<PreparedDocument> latestFeedback);

    /// <summary>
    /// Chooses between word-only features and words plus character n-grams.
    /// </summary>
    protected static IReadOnlyList<SparseFeature> SelectFeatures(PreparedDocument document, bool useCharacters) =>
        useCharacters ? document.Features.WordsAndCharacters : document.Features.Words;
}

/// <summary>
/// Baseline that never learns: predictions always come straight from the document's catalog scores,
/// and Train does nothing.
/// </summary>
public sealed class CatalogOnlyClassifier : LexicalClassifierBase
{
    public CatalogOnlyClassifier(IReadOnlyList<string> labels) : base(labels)
    {
    }

    public override string Name => "Catalog-only";

    public override LexicalPrediction Predict(PreparedDocument document) =>
        PredictionFactory.FromRawScores(Labels, document.CatalogScores);

    public override void Train(IReadOnlyList<PreparedDocument> reviewedHistory, IReadOnlyList<PreparedDocument> latestFeedback)
    {
    }
}

public sealed class NaiveBayesClassifier : LexicalClassifierBase
{
    private readonly bool _useCharacters;
    private readonly bool _complement;
    private readonly double _catalogWeight;
    /// <summary>
    /// One count row per label, indexed like Labels; together with the global row these allow
    /// complement counts to be derived by subtraction.
    /// </summary>
    private readonly float[][] _classFeatureCounts;
    private readonly float[] _globalFeatureCounts = new float[LexicalFeatureExtractor.FeatureDimension];
    private readonly double[] _classFeatureTotals;
    private readonly int[] _classDocumentCounts;
    private double _globalFeatureTotal;

    public NaiveBayesClassifier(IReadOnlyList<string> labels, bool useCharacters, bool complement, double catalogWeight) : base(labels)
    {
        _useCharacters = useCharacters;
        _complement = complement;
        _catalogWeight = catalogWeight;
        _classFeatureCounts = labels.Select(_ => new float[LexicalFeatureExtractor.FeatureDimension]).ToArray();
        _classFeatureTotals = new double[labels.Count];
        _classDocumentCounts = new int[labels.Count];
    }

    public override string Name =>
        _catalogWeight > 0
            ? "Complement NB word+char + catalog"
            : _complement ? "Complement NB word+char" : "Multinomial NB words";

    public override LexicalPrediction Predict(PreparedDocument document)
    {
        if (TrainedDocumentCount == 0)
        {
            return PredictionFactory.FromRawScores(Labels, document.CatalogScores);
        }

        var features = SelectFeatures(document, _useCharacters);
        // Additive smoothing: each of the FeatureDimension slots gets 0.2 pseudo-counts, so unseen
        // features never produce log of zero.
        const double alpha = 0.2;
        const double dimensions = LexicalFeatureExtractor.FeatureDimension;
        var rawScores = new double[Labels.Length];
        for (var classIndex = 0; classIndex < Labels.Length; classIndex++)
        {
            if (_complement)
            {
                // The total feature mass of all other classes plus smoothing; Math.Max keeps the
                // divisor positive.
                var complementTotal = Math.Max(1e-9, _globalFeatureTotal - _classFeatureTotals[classIndex] + (alpha * dimensions));
                double score = 0;
                foreach (var feature in features)
                {
                    // Global minus class count gives how often the feature occurs outside this
                    // class; Math.Max below clips rounding that could push it negative.
                    var complementCount = _globalFeatureCounts[feature.Index] - _classFeatureCounts[classIndex][feature.Index];
                    // Subtracting the log complement probability rewards features that are rare in
                    // other classes. With alpha 0.2 and a complement total of 100, a count of 0
                    // adds about 6.21 times the feature value, while a count of 9 adds only about
                    // 2.39 times.
                    score -= feature.Value * Math.Log((Math.Max(0, complementCount) + alpha) / complementTotal);
                }

                // A class prior with Laplace smoothing, scaled by 0.05 so it only nudges the
                // feature evidence.
                score += 0.05 * Math.Log((_classDocumentCounts[classIndex] + 1.0) / (TrainedDocumentCount + Labels.Length));
                rawScores[classIndex] = score;
            }
            else
            {
                var total = _classFeatureTotals[classIndex] + (alpha * dimensions);
                // Laplace-smoothed log prior: 3 documents of a class out of 10 trained, with 4
                // labels, gives log(4/14) ≈ −1.25.
                double score = Math.Log((_classDocumentCounts[classIndex] + 1.0) / (TrainedDocumentCount + Labels.Length));
                foreach (var feature in features)
                {
                    score += feature.Value * Math.Log((_classFeatureCounts[classIndex][feature.Index] + alpha) / total);
                }

                rawScores[classIndex] = score;
            }
        }

        // With a positive catalog weight the learned scores are blended with catalog scores;
        // otherwise they are used alone.
        return _catalogWeight > 0
            ? PredictionFactory.Blend(Labels, rawScores, document.CatalogScores, _catalogWeight)
            : PredictionFactory.FromRawScores(Labels, rawScores);
    }

    public override void Train(IReadOnlyList<PreparedDocument> reviewedHistory, IReadOnlyList<PreparedDocument> latestFeedback)
    {
        // Only latestFeedback is counted and reviewedHistory is ignored, so passing the same
        // feedback twice counts it twice; a label missing from the list throws
        // KeyNotFoundException.
        foreach (var document in latestFeedback)
        {
            var classIndex = LabelIndexes[document.Label];
            _classDocumentCounts[classIndex]++;
            TrainedDocumentCount++;
            foreach (var feature in SelectFeatures(document, _useCharacters))
            {
                _classFeatureCounts[classIndex][feature.Index] += feature.Value;
                _globalFeatureCounts[feature.Index] += feature.Value;
                _classFeatureTotals[classIndex] += feature.Value;
                _globalFeatureTotal += feature.Value;
            }
        }
    }
}

/// <summary>
/// Keeps one running sum vector per label and scores a document by its dot product with each sum
/// divided by that sum's length, i.e. cosine similarity up to the document's own norm.
/// </summary>
public sealed class OnlineCentroidClassifier : LexicalClassifierBase
{
    private readonly float[][] _centroidSums;
    /// <summary>
    /// Squared length of each sum, maintained incrementally so Predict never needs a full pass over
    /// FeatureDimension.
    /// </summary>
    private readonly double[] _centroidSquaredNorms;
    private readonly int[] _classCounts;

    public OnlineCentroidClassifier(IReadOnlyList<string> labels) : base(labels)
    {
        _centroidSums = labels.Select(_ => new float[LexicalFeatureExtractor.FeatureDimension]).ToArray();
        _centroidSquaredNorms = new double[labels.Count];
        _classCounts = new int[labels.Count];
    }

    public override string Name => "Online centroid word+char";

    public override LexicalPrediction Predict(PreparedDocument document)
    {
        if (TrainedDocumentCount == 0)
        {
            return PredictionFactory.FromRawScores(Labels, document.CatalogScores);
        }

        var rawScores = new double[Labels.Length];
        for (var labelIndex = 0; labelIndex < Labels.Length; labelIndex++)
        {
            // Labels with no training data get a fixed −1 instead of dividing by a zero norm.
            if (_classCounts[labelIndex] == 0 || _centroidSquaredNorms[labelIndex] <= 0)
            {
                rawScores[labelIndex] = -1;
                continue;
            }

            double dot = 0;
            foreach (var feature in document.Features.WordsAndCharacters)
            {
                dot += _centroidSums[labelIndex][feature.Index] * feature.Value;
            }

            rawScores[labelIndex] = dot / Math.Sqrt(_centroidSquaredNorms[labelIndex]);
        }

        return PredictionFactory.FromRawScores(Labels, rawScores);
    }

    public override void Train(IReadOnlyList<PreparedDocument> reviewedHistory, IReadOnlyList<PreparedDocument> latestFeedback)
    {
        foreach (var document in latestFeedback)
        {
            var labelIndex = LabelIndexes[document.Label];
            foreach (var feature in document.Features.WordsAndCharacters)
            {
                var previous = _centroidSums[labelIndex][feature.Index];
                _centroidSums[labelIndex][feature.Index] = previous + feature.Value;
                // Applies (p + v)² − p² = 2pv + v², so the squared norm stays exact without
                // recomputing it: p = 1 and v = 2 move that slot's contribution from 1 to 9,
                // adding 8.
                _centroidSquaredNorms[labelIndex] += (2 * previous * feature.Value) + (feature.Value * feature.Value);
            }

            _classCounts[labelIndex]++;
            TrainedDocumentCount++;
        }
    }
}

/// <summary>
/// A multiclass passive-aggressive learner with one weight row per label, trained on words plus
/// character features.
/// </summary>
public sealed class PassiveAggressiveClassifier : LexicalClassifierBase
{
    private readonly float[][] _weights;

    public PassiveAggressiveClassifier(IReadOnlyList<string> labels) : base(labels)
    {
        _weights = labels.Select(_ => new float[LexicalFeatureExtractor.FeatureDimension]).ToArray();
    }

    public override string Name => "Passive-aggressive word+char";

    public override LexicalPrediction Predict(PreparedDocument document)
    {
        if (TrainedDocumentCount == 0)
        {
            return PredictionFactory.FromRawScores(Labels, document.CatalogScores);
        }

        return PredictionFactory.FromRawScores(Labels, CalculateScores(document.Features.WordsAndCharacters));
    }

    public override void Train(IReadOnlyList<PreparedDocument> reviewedHistory, IReadOnlyList<PreparedDocument> latestFeedback)
    {
        // Three passes over the feedback batch; later passes see the weights updated by earlier
        // ones.
        for (var epoch = 0; epoch < 3; epoch++)
        {
            foreach (var document in latestFeedback)
            {
                var features = document.Features.WordsAndCharacters;
                var trueIndex = LabelIndexes[document.Label];
                var scores = CalculateScores(features);
                // The highest-scoring wrong label is the rival to push down; this needs at least
                // two labels, or First throws.
                int wrongIndex = Enumerable.Range(0, Labels.Length)
                    .Where(index => index != trueIndex)
                    .OrderByDescending(index => scores[index])
                    .First();
                // Hinge loss with a margin of 1: no update once the true label leads the best
                // rival by at least 1.
                var loss = Math.Max(0, 1 - scores[trueIndex] + scores[wrongIndex]);
                if (loss <= 0)
                {
                    continue;
                }

                var squaredNorm = features.Sum(feature => feature.Value * feature.Value);
                // The factor 2 accounts for both rows moving, and the step is capped at 0.5. Loss
                // 1 with squared norm 4 gives 1 / 8 = 0.125.
                var step = Math.Min(0.5, loss / Math.Max(1e-9, 2 * squaredNorm));
                foreach (var feature in features)
                {
                    // The same amount is added to the true row and subtracted from the rival row,
                    // widening the margin from both sides.
                    var update = (float)(step * feature.Value);
                    _weights[trueIndex][feature.Index] += update;
                    _weights[wrongIndex][feature.Index] -= update;
                }
            }
        }

        // Counted once per document, not once per epoch.
        TrainedDocumentCount += latestFeedback.Count;
    }

    private double[] CalculateScores(IReadOnlyList<SparseFeature> features)
    {
        var scores = new double[Labels.Length];
        for (var label = 0; label < Labels.Length; label++)
        {
            foreach (var feature in features)
            {
                scores[label] += _weights[label][feature.Index] * feature.Value;
            }
        }

        return scores;
    }
}

/// <summary>
/// Scores a document by cosine similarity between its IDF-weighted, L2-normalized features and
/// per-label centroids, all fitted from reviewedHistory alone.
/// </summary>
public sealed class TfidfCentroidClassifier : LexicalClassifierBase
{
    private float[] _inverseDocumentFrequency = new float[LexicalFeatureExtractor.FeatureDimension];
    private float[][] _centroids;
    private double[] _centroidNorms;
    private int[] _classCounts;

    public TfidfCentroidClassifier(IReadOnlyList<string> labels) : base(labels)
    {
        _centroids = labels.Select(_ => new float[LexicalFeatureExtractor.FeatureDimension]).ToArray();
        _centroidNorms = new double[labels.Count];
        _classCounts = new int[labels.Count];
    }

    public override string Name => "TF-IDF centroid word+char";

    public override LexicalPrediction Predict(PreparedDocument document)
    {
        if (TrainedDocumentCount == 0)
        {
            return PredictionFactory.FromRawScores(Labels, document.CatalogScores);
        }

        var transformed = Transform(document.Features.WordsAndCharacters);
        var rawScores = new double[Labels.Length];
        for (var label = 0; label < Labels.Length; label++)
        {
            if (_classCounts[label] == 0 || _centroidNorms[label] <= 0)
            {
                rawScores[label] = -1;
                continue;
            }

            foreach (var feature in transformed)
            {
                rawScores[label] += _centroids[label][feature.Index] * feature.Value;
            }

            rawScores[label] /= _centroidNorms[label];
        }

        return PredictionFactory.FromRawScores(Labels, rawScores);
    }

    public override void Train(IReadOnlyList<PreparedDocument> reviewedHistory, IReadOnlyList<PreparedDocument> latestFeedback)
    {
        // Every call discards earlier state and refits from the full reviewed history;
        // latestFeedback is not used.
        _centroids = Labels.Select(_ => new float[LexicalFeatureExtractor.FeatureDimension]).ToArray();
        _centroidNorms = new double[Labels.Length];
        _classCounts = new int[Labels.Length];
        _inverseDocumentFrequency = new float[LexicalFeatureExtractor.FeatureDimension];

        var documentFrequency = new int[LexicalFeatureExtractor.FeatureDimension];
        foreach (var document in reviewedHistory)
        {
            foreach (var feature in document.Features.WordsAndCharacters)
            {
                documentFrequency[feature.Index]++;
            }
        }

        for (var index = 0; index < documentFrequency.Length; index++)
        {
            // Smoothed IDF: with 9 documents, a feature seen in 4 gets log(10/5) + 1 ≈ 1.69, and
            // an unseen one gets log(10) + 1 ≈ 3.30; the +1 keeps even ubiquitous features above
            // zero.
            _inverseDocumentFrequency[index] = (float)(Math.Log((reviewedHistory.Count + 1.0) / (documentFrequency[index] + 1.0)) + 1);
        }

        // Each centroid is the sum of its documents' normalized vectors, so long documents do not
        // outweigh short ones.
        foreach (var document in reviewedHistory)
        {
            var labelIndex = LabelIndexes[document.Label];
            var transformed = Transform(document.Features.WordsAndCharacters);
            foreach (var feature in transformed)
            {
                _centroids[labelIndex][feature.Index] += feature.Value;
            }

            _classCounts[labelIndex]++;
        }

        // The norm covers the whole dense row, so Predict's division yields cosine similarity
        // against a unit-length document vector.
        for (var label = 0; label < Labels.Length; label++)
        {
            double squaredNorm = 0;
            foreach (var value in _centroids[label])
            {
                squaredNorm += value * value;
            }

            _centroidNorms[label] = Math.Sqrt(squaredNorm);
        }

        // Assigned rather than added, because each call refits from scratch.
        TrainedDocumentCount = reviewedHistory.Count;
    }

    /// <summary>
    /// Multiplies each value by its IDF and then scales the vector to unit length; a vector whose
    /// norm is zero is returned unscaled.
    /// </summary>
    private IReadOnlyList<SparseFeature> Transform(IReadOnlyList<SparseFeature> source)
    {
        var weighted = new SparseFeature[source.Count];
        double squaredNorm = 0;
        for (var index = 0; index < source.Count; index++)
        {
            var feature = source[index];
            var value = feature.Value * _inverseDocumentFrequency[feature.Index];
            weighted[index] = feature with { Value = value };
            squaredNorm += value * value;
        }

        var norm = Math.Sqrt(squaredNorm);
        if (norm > 0)
        {
            for (var index = 0; index < weighted.Length; index++)
            {
                weighted[index] = weighted[index] with { Value = (float)(weighted[index].Value / norm) };
            }
        }

        return weighted;
    }
}
