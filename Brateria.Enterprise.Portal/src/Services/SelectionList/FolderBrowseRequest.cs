namespace Brateria.Enterprise.Portal.Services.SelectionList;

/// <summary>
/// Request parameters used by Portal folder-browser selection-list reads.
/// </summary>
public sealed record FolderBrowseRequest(Guid InventoryId, long? FolderId = null, long? CollectionId = null, string Search = "", int Page = 1)
{
    /// <summary>
    /// Not a record parameter, so every request shares this page length.
    /// </summary>
    public const int PageSize = 25;
}
