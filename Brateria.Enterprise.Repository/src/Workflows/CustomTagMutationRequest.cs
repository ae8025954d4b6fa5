/*
 * Carries the custom tags to assign or remove and the ids they apply to. Any mutation other than
 * Remove becomes Assign, and the target type sends the ids to either the document list or the
 * folder list.
 */
using System.Data.Common;

namespace Brateria.Enterprise.Repository.Workflows;

public sealed record CustomTagMutationRequest
{
    public InventoryTagTargetType TargetType { get; init; }
    public InventoryTagMutation Mutation { get; init; }
    public required IReadOnlyCollection<long> TargetIds { get; init; }
    public required IReadOnlyCollection<long> CustomTagIds { get; init; }
    public string? AssignedBy { get; init; }
    /// <summary>Mutation, TargetType and TargetIds as the repository reads them.</summary>
    public CustomTagMutationAction Action => Mutation == InventoryTagMutation.Remove ? CustomTagMutationAction.Remove : CustomTagMutationAction.Assign;
    /// <summary>
    /// If the target type is neither Document nor DocumentFolder, both this list and FolderIds come
    /// back empty.
    /// </summary>
    public IReadOnlyCollection<long> DocumentIds => TargetType == InventoryTagTargetType.Document ? TargetIds : [];
    public IReadOnlyCollection<long> FolderIds => TargetType == InventoryTagTargetType.DocumentFolder ? TargetIds : [];
    public bool ConfirmLargeBatch { get; init; }
}
