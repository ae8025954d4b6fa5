namespace Brateria.Enterprise.Portal.Services.SelectionList;

/// <summary>
/// Selection-list scoping context.
/// </summary>
public sealed record ValidationScope(Guid InventoryId, long RootFolderId, long? CollectionId = null);
