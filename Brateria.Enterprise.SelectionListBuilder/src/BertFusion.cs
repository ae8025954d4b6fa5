using Brateria.Enterprise.SelectionListModel;

namespace Brateria.Enterprise.SelectionListBuilder;

/// <summary>
/// Weighted reciprocal-rank fusion: each label scores (1 - BertWeight) / (RankConstant + SVM rank)
/// plus BertWeight / (RankConstant + BERT rank).
/// </summary>
public sealed record BertFusionRecipe(double BertWeight, int RankConstant);

/// <summary>
/// The SVM and BERT scores of one document, in the order of Labels. BERT scores count only for
/// BertActiveLabels and only when BERT is available and not "unknown".
/// </summary>
public sealed record BertFusionEvidence(string[] Labels, double[] SvmScores, double[] BertScores, bool BertUnknown)
{
    public bool SvmAvailable { get; init; }
    public bool BertAvailable { get; init; }
    public string[] BertActiveLabels { get; init; } = [];
}

/// <summary>
/// Fused scores in Labels order; Order lists label indexes best first.
/// </summary>
public sealed record BertFusionRanking(string[] Labels, double[] Scores, int[] Order, string SvmTop, string? BertTop, bool BertUnknown);

/// <summary>
/// The exact SelectionList model and BERT classifier a fusion policy belongs to. PairId covers the
/// models, catalog, text profiles and labels, not the recipe or datasets.
/// </summary>
public sealed record BertFusionBinding(
    string SvmManifestHash,
    string BertModelIdentity,
    string CatalogHash,
    string SvmTextProfile,
    string BertTextProfile,
    string[] Labels,
    BertFusionRecipe Recipe,
    string DevelopmentDatasetId)
{
    /// <summary>"svm" or "hybrid".</summary>
    public string SourceMethod { get; init; } = "svm";
    public string[] BertActiveLabels { get; init; } = [];
    /// <summary>The classifier's identity (the content hash of its files) and the SVM manifest hash under the names the diagnostics use.</summary>
    public string ModelId => BertModelIdentity;
    public string BertFilesSha256 => BertModelIdentity;
    public string SvmManifestSha256 => SvmManifestHash;

    public string PairId => ModelJson.Hash(string.Join("\n", "bert-fusion-pair-v1", SvmManifestHash, BertModelIdentity, CatalogHash,
        SvmTextProfile, BertTextProfile, SourceMethod, string.Join("\t", Labels), string.Join("\t", BertActiveLabels.Order(StringComparer.Ordinal))));

    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(SvmManifestHash) || string.IsNullOrWhiteSpace(BertModelIdentity) || string.IsNullOrWhiteSpace(CatalogHash) ||
            Labels is null || Labels.Length < 2 || Labels.Distinct(StringComparer.Ordinal).Count() != Labels.Length ||
            Recipe is null || !double.IsFinite(Recipe.BertWeight) || Recipe.BertWeight is < 0 or > 1 || Recipe.RankConstant < 1 ||
            SourceMethod is not ("svm" or "hybrid"))
            throw new InvalidDataException("Invalid model pair for fusion.");
        BertFusion.ValidateCoverage(Labels, BertActiveLabels);
    }
}

/// <summary>
/// One labelled evaluation document of a model pair.
/// </summary>
public sealed record FusionObservation(string Id, string BertTextHash, string? GroupId, string Expected, BertFusionEvidence Evidence);

/// <summary>
/// Base (recipe weight 0) against combined ranking on one set of observations.
/// </summary>
public sealed record FusionDevelopmentComparison(
    int Rows,
    int Groups,
    int BaseCorrect,
    int CombinedCorrect,
    int Improved,
    int Worsened,
    double BaseMacroF1,
    double CombinedMacroF1,
    double GroupBalancedGain);

/// <summary>
/// The development selection, its confirmation on the holdout half, and the verdict.
/// </summary>
public sealed record FusionDevelopmentEvidence(
    FusionDevelopmentComparison Selection,
    FusionDevelopmentComparison Confirmation,
    bool Approved,
    string Reason);

/// <summary>
/// The independent validation of a calibrated fusion policy.
/// </summary>
public sealed record FusionValidationReport(
    int Observations,
    int IndependentObservations,
    int Accepted,
    int Errors,
    double ErrorUpperBound,
    bool Certified,
    int BaseCorrect,
    int BertCorrect,
    int CombinedCorrect,
    int Improved,
    int Worsened);

/// <summary>
/// The fusion policy of one model pair, stored under models/fusion/&lt;PairId&gt; as candidate,
/// active and previous JSON.
/// </summary>
public sealed class BertFusionPolicy
{
    public int Schema { get; set; } = 1;
    public string VersionId { get; set; } = "unfitted";
    public BertFusionBinding Binding { get; set; } = null!;
    /// <summary>Proposals-only policies never accept automatically.</summary>
    public bool ProposalsOnly { get; set; } = true;
    public string? CalibrationDatasetId { get; set; }
    public string? TestDatasetId { get; set; }
    public string[] DevelopmentIds { get; set; } = [];
    public string[] CalibrationIds { get; set; } = [];
    public string[] UsedGroups { get; set; } = [];
    public string[] BertDocumentHashes { get; set; } = [];
    public FusionDevelopmentEvidence? DevelopmentEvidence { get; set; }
    public AcceptancePolicy Acceptance { get; set; } = new();

    public static string Folder(string root, string pairId) => Path.Combine(BuilderPaths.RequiredRoot(root), "models", "fusion", pairId);

    /// <summary>
    /// An uncalibrated, proposals-only policy that ranks with the binding's own recipe.
    /// </summary>
    public static BertFusionPolicy Suggestions(BertFusionBinding binding) => new() { Binding = binding, Acceptance = new() { Reason = "NOT_CALIBRATED" } };

    /// <summary>
    /// The active policy of this pair, or suggestions with the binding's recipe when none is
    /// active.
    /// </summary>
    public static BertFusionPolicy Load(string root, BertFusionBinding binding)
    {
        var active = Path.Combine(Folder(root, binding.PairId), "active.json");
        if (!File.Exists(active)) return Suggestions(binding);
        var policy = ModelJson.Read<BertFusionPolicy>(active);
        policy.Validate(binding);
        return policy;
    }

    public void Validate(BertFusionBinding binding)
    {
        if (Schema != 1 || Binding is null || Acceptance is null || string.IsNullOrWhiteSpace(VersionId))
            throw new InvalidDataException("Invalid fusion policy.");
        Binding.Validate();
        if (Binding.PairId != binding.PairId || !Binding.Labels.SequenceEqual(binding.Labels, StringComparer.Ordinal))
            throw new InvalidDataException("The fusion policy belongs to another model pair.");
        if (Acceptance.Calibrated && (Acceptance.MinimumScore is null || Acceptance.MinimumMargin is null || Acceptance.CalibrationDatasetId != CalibrationDatasetId))
            throw new InvalidDataException("The fusion policy calibration is inconsistent.");
        if (Acceptance.Certified && (!Acceptance.Calibrated || !Acceptance.FreshTest || Acceptance.TestDatasetId is null || Acceptance.TestDatasetId != TestDatasetId))
            throw new InvalidDataException("The fusion policy certificate is inconsistent.");
    }
}

public static class BertFusion
{
    /// <summary>
    /// Every BERT-active label must be a label of the pair, once.
    /// </summary>
    public static void ValidateCoverage(IReadOnlyList<string> labels, IReadOnlyList<string> bertActiveLabels)
    {
        if (bertActiveLabels is null || bertActiveLabels.Count == 0 ||
            bertActiveLabels.Distinct(StringComparer.Ordinal).Count() != bertActiveLabels.Count ||
            bertActiveLabels.Any(label => !labels.Contains(label, StringComparer.Ordinal)))
            throw new InvalidDataException("The classifier's active labels must be process keys of the SelectionList model.");
    }

    public static BertFusionRanking Rank(BertFusionEvidence evidence, BertFusionRecipe recipe)
    {
        var labels = evidence.Labels;
        if (labels.Length < 2 || evidence.SvmScores.Length != labels.Length || evidence.BertScores.Length != labels.Length)
            throw new InvalidDataException("Invalid fusion evidence.");
        var svmOrder = Enumerable.Range(0, labels.Length).OrderByDescending(i => evidence.SvmScores[i]).ThenBy(i => i).ToArray();
        var svmRank = new int[labels.Length];
        for (var r = 0; r < svmOrder.Length; r++) svmRank[svmOrder[r]] = r + 1;
        var active = evidence.BertActiveLabels.ToHashSet(StringComparer.Ordinal);
        var useBert = evidence.BertAvailable && !evidence.BertUnknown;
        var bertOrder = Enumerable.Range(0, labels.Length).Where(i => active.Contains(labels[i]))
            .OrderByDescending(i => evidence.BertScores[i]).ThenBy(i => i).ToArray();
        var bertRank = new int[labels.Length];
        for (var r = 0; r < bertOrder.Length; r++) bertRank[bertOrder[r]] = r + 1;
        var k = (double)recipe.RankConstant;
        var scores = Enumerable.Range(0, labels.Length).Select(i =>
            ((1 - recipe.BertWeight) / (k + svmRank[i])) +
            (useBert && bertRank[i] > 0 ? recipe.BertWeight / (k + bertRank[i]) : 0)).ToArray();
        // Ties keep the SVM order.
        var order = Enumerable.Range(0, labels.Length).OrderByDescending(i => scores[i]).ThenBy(i => svmRank[i]).ToArray();
        return new BertFusionRanking(labels, scores, order, labels[svmOrder[0]],
            evidence.BertAvailable && bertOrder.Length > 0 ? labels[bertOrder[0]] : null, evidence.BertUnknown);
    }

    /// <summary>
    /// The fused prediction. Automatic acceptance needs it enabled, a certified policy for these
    /// datasets and text profiles, both models available, BERT not unknown, and score and margin at
    /// or above the calibrated minimums; the first failing check is the reason.
    /// </summary>
    public static ModelPrediction Decide(BertFusionEvidence evidence, BertFusionBinding binding, string versionId, AcceptancePolicy acceptance,
        string? calibrationDatasetId, string? testDatasetId, bool enableAutomaticAcceptance, string svmTextProfile, string bertTextProfile)
    {
        var ranking = Rank(evidence, binding.Recipe);
        var best = ranking.Scores[ranking.Order[0]];
        var margin = best - ranking.Scores[ranking.Order[1]];
        var reason = !enableAutomaticAcceptance ? "REVIEW_ONLY"
            : svmTextProfile != binding.SvmTextProfile || bertTextProfile != binding.BertTextProfile ? "TEXT_PROFILE_MISMATCH"
            : !acceptance.Certified || acceptance.CalibrationDatasetId != calibrationDatasetId || acceptance.TestDatasetId != testDatasetId ? acceptance.Reason
            : !evidence.SvmAvailable || !evidence.BertAvailable || evidence.BertUnknown ? "FUSION_EVIDENCE_INCOMPLETE"
            : margin <= 0 || best < acceptance.MinimumScore || margin < acceptance.MinimumMargin ? "BELOW_ACCEPTANCE_THRESHOLD"
            : "CERTIFIED_FUSION_MATCH";
        var accepted = reason == "CERTIFIED_FUSION_MATCH";
        var top = ranking.Labels[ranking.Order[0]];
        return new ModelPrediction(accepted ? top : null, ranking.Order.Take(3).Select(i => ranking.Labels[i]).ToArray(), ranking.Scores,
            best, margin, accepted ? "AutoMatch" : "Review", reason, binding.PairId, versionId)
        {
            Method = "fusion",
            ScoreLabels = ranking.Labels,
        };
    }
}
