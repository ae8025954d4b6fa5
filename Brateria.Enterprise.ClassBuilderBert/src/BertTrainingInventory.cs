namespace Brateria.Enterprise.ClassBuilderBert;

/// <summary>
/// Document counts per catalog label (all, and not yet trained on), the labels the active model
/// was trained with, and whether a model with a valid contract is active.
/// </summary>
public sealed record BertTrainingInventory(
    IReadOnlyList<string> CatalogLabels,
    IReadOnlyDictionary<string, int> MatureCounts,
    IReadOnlyDictionary<string, int> PendingCounts,
    IReadOnlyList<string> ActiveLabels,
    bool HasContractValidationState);
