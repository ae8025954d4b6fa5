/*
 * Loads a logistic re-ranker from hybrid.json and re-scores the SVM's best eight labels with it.
 * The constructor checks the parameters against the model id, the class list, the catalog hash and
 * the additional-signals configuration shipped beside them. Evidence and Enrich attach
 * catalog-matching and additional-signal evidence for the pages. Rank then takes the SVM labels
 * and scores with that evidence and builds one feature row per shortlisted label in
 * Parameters.Features order. It standardises each row, applies Coef and Intercept, turns the
 * result into a logistic probability, and sorts rows by it, with the SVM rank breaking ties.
 */
using System.Text.Json;

namespace Brateria.Enterprise.SelectionListModel;

/// <summary>
/// The hybrid ranking of the SVM shortlist: labels and logistic scores best first, with the raw
/// feature vector of each label in the same order.
/// </summary>
public sealed record HybridRanking(string[] Labels, double[] Scores, string[] TopThree, double[][] Features);

/// <summary>
/// hybrid.json ("catalog-svm-top8-logistic-v1"): re-ranks the eight best SVM labels with a
/// logistic model over SVM and catalog-matching features of each label. Features are
/// standardised with Mean and Scale before Coef is applied.
/// </summary>
public sealed class HybridRanker
{
    public const string Algorithm = "catalog-svm-top8-logistic-v1";
    /// <summary>
    /// Take(Shortlist) scores every label when there are eight or fewer; Rank still requires at
    /// least two.
    /// </summary>
    private const int Shortlist = 8;

    /// <summary>
    /// The constructor rejects any feature name outside this set, and each name here has a case in
    /// Rank's switch, so a new name needs both.
    /// </summary>
    private static readonly HashSet<string> KnownFeatures = new(StringComparer.Ordinal)
    {
        "svm_score", "svm_rank", "svm_gap", "catalog_present", "catalog_reciprocal_rank", "catalog_raw", "catalog_positive",
        "catalog_unique", "catalog_content", "catalog_required", "catalog_margin", "additional_support", "additional_oppose",
        "additional_structured",
    };

    public HybridParameters Parameters { get; }
    public ModelCatalogMatcher Matcher { get; }
    public AdditionalSignals? Signals { get; }
    public bool AutomaticGroupingApplied => Parameters.TrainingGrouping is not null;
    public TrainingLabelSupport[] TrainingSupport { get; }

    public HybridRanker(byte[] hybridBytes, byte[] matchingCatalogBytes, string modelId, string[] classes,
        byte[]? additionalSignalsBytes, ModelValidationContext? validationContext)
    {
        Parameters = JsonSerializer.Deserialize<HybridParameters>(hybridBytes, ModelJson.Options) ?? throw new InvalidDataException("INVALID_HYBRID");
        // A matcher supplied by the validation context for these catalog bytes is used when
        // present; otherwise one is built from the bytes.
        Matcher = validationContext?.GetCatalogMatcher(matchingCatalogBytes) ?? new ModelCatalogMatcher(matchingCatalogBytes);
        Signals = additionalSignalsBytes is null ? null : new AdditionalSignals(additionalSignalsBytes, matchingCatalogBytes);
        var p = Parameters;
        var count = p.Features.Length;
        // Classes must match in the same order, features must be non-empty, known and distinct,
        // and Mean, Scale and Coef must each have one finite value per feature. Scale must be
        // positive because Rank divides by it.
        if (p.Schema != 1 || p.ModelId != modelId || p.Algorithm != Algorithm || p.CatalogAlgorithm != ModelCatalogMatcher.Algorithm ||
            !StringComparer.OrdinalIgnoreCase.Equals(p.CatalogSha256, Matcher.CatalogHash) || !p.Classes.SequenceEqual(classes, StringComparer.Ordinal) ||
            count == 0 || p.Features.Any(f => !KnownFeatures.Contains(f)) || p.Features.Distinct().Count() != count ||
            p.Mean.Length != count || p.Scale.Length != count || p.Coef.Length != count ||
            !double.IsFinite(p.Intercept) || p.Mean.Concat(p.Coef).Any(v => !double.IsFinite(v)) || p.Scale.Any(v => !double.IsFinite(v) || v <= 0))
            throw new InvalidDataException("INVALID_HYBRID");
        // The signals the model was trained with must be exactly the ones shipped beside it.
        if (p.AdditionalSignalsSha256 != Signals?.ConfigurationHash || p.AdditionalSignalsMode != Signals?.Mode)
            throw new InvalidDataException("ADDITIONAL_SIGNALS_MISMATCH");
        // Gives one entry per class in classes order; a class absent from Counts or Families gets
        // that dictionary's default value.
        TrainingSupport = classes.Select(c => new TrainingLabelSupport(c, p.Counts.GetValueOrDefault(c), p.Families.GetValueOrDefault(c))).ToArray();
    }

    public CatalogEvidence Evidence(IReadOnlyDictionary<int, string> pages) => Enrich(Matcher.Match(pages), pages);

    /// <summary>
    /// Without additional signals the evidence comes back unchanged; otherwise a copy with
    /// AdditionalSignals replaced is returned.
    /// </summary>
    public CatalogEvidence Enrich(CatalogEvidence evidence, IReadOnlyDictionary<int, string> pages) =>
        Signals is null ? evidence : evidence with { AdditionalSignals = Signals.Match(pages) };

    public CatalogEvidence EnrichWithDiagnostics(CatalogEvidence evidence, IReadOnlyDictionary<int, string> pages) =>
        Signals is null ? evidence : evidence with { AdditionalSignals = Signals.MatchWithDiagnostics(pages) };

    public HybridRanking Rank(string[] labels, double[] scores, CatalogEvidence? evidence)
    {
        if (labels.Length != scores.Length || labels.Length < 2) throw new InvalidDataException("INVALID_HYBRID_INPUT");
        // Ties keep the lower index, as in the SVM ranking.
        var order = Enumerable.Range(0, scores.Length).OrderByDescending(i => scores[i]).ThenBy(i => i).Take(Shortlist).ToArray();
        // Null evidence leaves both lookups empty, so every catalog and additional feature becomes
        // 0; a label repeated among the candidates makes ToDictionary throw.
        var catalog = (evidence?.Candidates ?? []).ToDictionary(c => c.Label, StringComparer.Ordinal);
        var additional = (evidence?.AdditionalSignals?.Candidates ?? []).ToDictionary(c => c.Label, StringComparer.Ordinal);
        // Additional-signal features stay 0 unless the mode is "features", even when the evidence
        // carries them.
        var useSignals = Signals?.Mode == "features";
        // svm_gap is measured from the best SVM score, so the leading label has a gap of 0.
        var top = scores[order[0]];
        var rows = order.Select((index, rank) =>
        {
            catalog.TryGetValue(labels[index], out var c);
            additional.TryGetValue(labels[index], out var a);
            // Values come out in Parameters.Features order, the same index order as Mean, Scale
            // and Coef. svm_rank is 1-based. catalog_margin is non-zero only for the label at
            // catalog rank 1, where c being set implies evidence is not null.
            var features = Parameters.Features.Select(name => name switch
            {
                "svm_score" => scores[index],
                "svm_rank" => rank + 1,
                "svm_gap" => top - scores[index],
                "catalog_present" => c is null ? 0 : 1,
                "catalog_reciprocal_rank" => c is null ? 0 : 1.0 / c.Rank,
                "catalog_raw" => c?.Raw ?? 0,
                "catalog_positive" => c?.Positive ?? 0,
                "catalog_unique" => c?.Unique ?? 0,
                "catalog_content" => c?.Content ?? 0,
                "catalog_required" => c is { Required: true } ? 1 : 0,
                "catalog_margin" => c is { Rank: 1 } ? evidence!.Margin : 0,
                "additional_support" => useSignals ? a?.Support ?? 0 : 0,
                "additional_oppose" => useSignals ? a?.Oppose ?? 0 : 0,
                "additional_structured" => useSignals ? a?.StructuredSupport ?? 0 : 0,
                _ => throw new InvalidDataException("INVALID_HYBRID"),
            }).ToArray();
            var z = Parameters.Intercept;
            // Each feature is standardised before weighting: with Coef 2, Mean 0.5, Scale 0.25 and
            // value 1, it adds 2 × (0.5 / 0.25) = 4 to z.
            for (var i = 0; i < features.Length; i++) z += Parameters.Coef[i] * ((features[i] - Parameters.Mean[i]) / Parameters.Scale[i]);
            // Clamping z keeps Math.Exp finite; z = 0 gives 0.5. Rank is the 0-based shortlist
            // position and breaks equal scores in favour of the better SVM rank.
            return (Label: labels[index], Rank: rank, Score: 1.0 / (1.0 + Math.Exp(-Math.Clamp(z, -500, 500))), Features: features);
        }).OrderByDescending(r => r.Score).ThenBy(r => r.Rank).ToArray();
        // TopThree holds the first three reordered labels, or only two when Rank was given two.
        return new HybridRanking(rows.Select(r => r.Label).ToArray(), rows.Select(r => r.Score).ToArray(),
            rows.Take(3).Select(r => r.Label).ToArray(), rows.Select(r => r.Features).ToArray());
    }
}
