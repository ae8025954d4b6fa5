namespace Brateria.Enterprise.ClassBuilderBert;

/// <summary>
/// Decides from a recipe and an inventory whether training should run. A label is mature with at
/// least MinimumExamplesPerType documents. Without an active model, training starts once enough
/// labels are mature (every label, a fixed number, or a fraction of the catalog, by ReadinessMode).
/// With an active model, it runs again when a label matured that the model lacks, or when a block
/// of RetrainingBlockSize new documents is pending.
/// </summary>
public sealed class BertReadinessEvaluator
{
    public BertReadinessDecision Evaluate(BertTrainingRecipe recipe, BertTrainingInventory inventory)
    {
        ArgumentNullException.ThrowIfNull(recipe);
        ArgumentNullException.ThrowIfNull(inventory);
        var minimum = Math.Max(1, recipe.MinimumExamplesPerType);
        var mature = inventory.CatalogLabels
            .Where(label => inventory.MatureCounts.TryGetValue(label, out var count) && count >= minimum)
            .ToArray();
        var required = recipe.ReadinessMode switch
        {
            BertReadinessMode.LegacyPerType => Math.Max(2, inventory.CatalogLabels.Count),
            BertReadinessMode.FixedMinimumLabels => Math.Max(2, recipe.InitialMinimumLabels),
            _ => Math.Max(2, (int)Math.Ceiling(recipe.InitialCatalogFraction * inventory.CatalogLabels.Count))
        };
        var pending = mature.Sum(label => inventory.PendingCounts.TryGetValue(label, out var count) ? count : 0);
        if (mature.Length < required)
        {
            return new BertReadinessDecision(false,
                $"{mature.Length} of {required} required labels have at least {minimum} examples.", mature, required, pending);
        }
        if (!inventory.HasContractValidationState)
        {
            return new BertReadinessDecision(true,
                $"Initial training: {mature.Length} labels have at least {minimum} examples.", mature, required, pending);
        }
        var newLabels = mature.Where(label => !inventory.ActiveLabels.Contains(label, StringComparer.OrdinalIgnoreCase)).ToArray();
        if (recipe.TrainWhenNewLabelMatures && newLabels.Length > 0)
        {
            return new BertReadinessDecision(true,
                $"New mature labels: {string.Join(", ", newLabels)}.", mature, required, pending);
        }
        if (pending >= Math.Max(1, recipe.RetrainingBlockSize))
        {
            return new BertReadinessDecision(true,
                $"{pending} new documents reached the retraining block of {recipe.RetrainingBlockSize}.", mature, required, pending);
        }
        return new BertReadinessDecision(false,
            $"{pending} of {recipe.RetrainingBlockSize} new documents pending for retraining.", mature, required, pending);
    }
}
