namespace Brateria.Enterprise.Sharepoint.Models;

/// <summary>
/// A SharePoint drive item (file or folder) as DriveItemMapper copies it from Microsoft Graph, free of the Graph SDK types.
/// </summary>
public class DriveItemDto
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? ETag { get; set; }
    public string? CTag { get; set; }
    public DateTimeOffset? CreatedDateTime { get; set; }
    public DateTimeOffset? LastModifiedDateTime { get; set; }
    public long? Size { get; set; }
    public string? WebUrl { get; set; }
    public IdentitySetDto? CreatedBy { get; set; }
    public IdentitySetDto? LastModifiedBy { get; set; }
    public ItemReferenceDto? ParentReference { get; set; }
    /// <summary>
    /// Set for a file, null for a folder.
    /// </summary>
    public FileDto? File { get; set; }
    /// <summary>
    /// Set for a folder, null for a file.
    /// </summary>
    public FolderDto? Folder { get; set; }
    /// <summary>
    /// The list item's column values, by column name.
    /// </summary>
    public Dictionary<string, object?> CustomFields { get; } = new();
}

public class IdentitySetDto
{
    public IdentityDto? User { get; set; }
}

public class IdentityDto
{
    public string? Id { get; set; }
    public string? DisplayName { get; set; }
}

public class ItemReferenceDto
{
    public string? DriveId { get; set; }
    public string? Id { get; set; }
    public string? Path { get; set; }
    public string? Name { get; set; }
}

public class FileDto
{
    public string? MimeType { get; set; }
}

public class FolderDto
{
    public int? ChildCount { get; set; }
}
