using Brateria.Enterprise.SelectionListModel;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators;

/// <summary>An evaluated or live prediction with its matching inputs.</summary>
public sealed record SelectionListPreparedPrediction(ModelPrediction Prediction, IReadOnlyCollection<string> Allowed, string Fingerprint, string TextProfile)
{
    /// <summary>
    /// Optional page map that stays null unless an initialiser sets it.
    /// </summary>
    public IReadOnlyDictionary<int, string>? Pages { get; init; }
}
