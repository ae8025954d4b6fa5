/*
 * Mutable builder progress: the last trained and attempted dataset and recipe identifiers, version
 * pointers and applied training hashes.
 */
namespace Brateria.Enterprise.SelectionListBuilder;

public sealed class BuilderState
{
    public string? LastTrainingDatasetId { get; set; }
    public string? LastAutomaticAttemptDatasetId { get; set; }
    public string? LastTrainingRecipeId { get; set; }
    public string? LastAutomaticAttemptRecipeId { get; set; }
    public string? LastVersion { get; set; }
    public string? ActiveVersion { get; set; }
    public string? PreviousActiveVersion { get; set; }
    /// <summary>
    /// Starts empty rather than null. Both proposal flags below start true.
    /// </summary>
    public List<string> AppliedTrainingHashes { get; set; } = [];
    public bool ActiveProposalsOnly { get; set; } = true;
    public bool PreviousProposalsOnly { get; set; } = true;
}
