/*
 * Holds a model root's builder options with their defaults. Validate rejects the whole file if any
 * bound is broken.
 */
namespace Brateria.Enterprise.SelectionListBuilder;

/// <summary>
/// settings.json of a model root. Relative paths resolve against the root.
/// </summary>
public sealed class BuilderSettings
{
    /// <summary>The text extraction profile the root was initialised with.</summary>
    public string TextProfile { get; set; } = "";
    /// <summary>The profile of the latest locator import for training, when it differs.</summary>
    public string? ImportTextProfile { get; set; }
    /// <summary>
    /// Validate requires a finite value above zero, so 0 or a negative value fails.
    /// </summary>
    public double Regularization { get; set; } = 1.0;
    public bool TrainHybrid { get; set; }
    public string MatchingCatalogPath { get; set; } = "matching-catalog.json";
    public bool UseAdditionalSignals { get; set; }
    public string AdditionalSignalsPath { get; set; } = "additional-signals.json";
    public bool AutomaticTrainingGroups { get; set; }
    /// <summary>
    /// Validate requires a finite value strictly between 0 and 1, so both 0 and 1 fail.
    /// </summary>
    public double GroupingSimilarity { get; set; } = 0.8;
    public string? WorkProcessRulesPath { get; set; }
    /// <summary>
    /// Validate's floors for these three counts are 4, 2 and 1, and the defaults 20, 2 and 10 meet
    /// them.
    /// </summary>
    public int MinimumTrainingDocuments { get; set; } = 20;
    public int MinimumLabels { get; set; } = 2;
    public int MinimumNewDocuments { get; set; } = 10;
    public bool AutomaticTraining { get; set; }
    public bool AutomaticActivation { get; set; }
    public int MaximumOperationSeconds { get; set; } = 3600;
    /// <summary>
    /// Both must be finite and strictly between 0 and 1. Their defaults equal AcceptancePolicy's
    /// 0.02 and 0.95.
    /// </summary>
    public double MaximumErrorRate { get; set; } = 0.02;
    public double ConfidenceLevel { get; set; } = 0.95;

    public void Validate()
    {
        // Every failure throws the same InvalidDataException, so the message names no field. The
        // two paths are checked only for blankness, and ImportTextProfile and WorkProcessRulesPath
        // are not checked at all.
        if (string.IsNullOrWhiteSpace(TextProfile) ||
            !double.IsFinite(Regularization) || Regularization <= 0 ||
            !double.IsFinite(GroupingSimilarity) || GroupingSimilarity is <= 0 or >= 1 ||
            MinimumTrainingDocuments < 4 || MinimumLabels < 2 || MinimumNewDocuments < 1 ||
            MaximumOperationSeconds < 1 ||
            !double.IsFinite(MaximumErrorRate) || MaximumErrorRate is <= 0 or >= 1 ||
            !double.IsFinite(ConfidenceLevel) || ConfidenceLevel is <= 0 or >= 1 ||
            string.IsNullOrWhiteSpace(MatchingCatalogPath) || string.IsNullOrWhiteSpace(AdditionalSignalsPath))
            throw new InvalidDataException("Invalid SelectionListBuilder settings.json.");
    }
}
