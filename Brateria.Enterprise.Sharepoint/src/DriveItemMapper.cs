/*
 * Converts a Microsoft Graph drive item into a DriveItemDto by copying its scalar metadata. Nested
 * DTOs for the creator, last modifier, parent, file and folder are built only when the source has
 * them. ToDto throws when the id or name is missing. GetUserName supplies each identity's display
 * name and prefers an email entry in the identity's additional data. List-item fields go into
 * CustomFields, either filtered by the caller's keys or copied in full.
 */
using Brateria.Enterprise.Sharepoint.Models;

namespace Brateria.Enterprise.Sharepoint;

public static class DriveItemMapper
{
    public static DriveItemDto ToDto(Microsoft.Graph.Models.DriveItem item, IEnumerable<string>? customFields = null)
    {
        ArgumentNullException.ThrowIfNull(item);

        // A missing Id or Name throws InvalidOperationException instead of producing a partial
        // DTO, while the other scalar fields may stay null.
        var dto = new DriveItemDto
        {
            Id = item.Id ?? throw new InvalidOperationException("The SharePoint drive item does not have an id."),
            Name = item.Name ?? throw new InvalidOperationException("The SharePoint drive item does not have a name."),
            ETag = item.ETag,
            CTag = item.CTag,
            CreatedDateTime = item.CreatedDateTime,
            LastModifiedDateTime = item.LastModifiedDateTime,
            Size = item.Size,
            WebUrl = item.WebUrl
        };

        if (item.CreatedBy?.User is { } createdBy)
        {
            dto.CreatedBy = new IdentitySetDto
            {
                User = new IdentityDto
                {
                    Id = createdBy.Id,
                    DisplayName = GetUserName(createdBy)
                }
            };
        }

        if (item.LastModifiedBy?.User is { } lastModifiedBy)
        {
            dto.LastModifiedBy = new IdentitySetDto
            {
                User = new IdentityDto
                {
                    Id = lastModifiedBy.Id,
                    DisplayName = GetUserName(lastModifiedBy)
                }
            };
        }

        if (item.ParentReference is { } parentReference)
        {
            dto.ParentReference = new ItemReferenceDto
            {
                DriveId = parentReference.DriveId,
                Id = parentReference.Id,
                Path = parentReference.Path,
                Name = parentReference.Name
            };
        }

        if (item.File is { } file)
        {
            dto.File = new FileDto
            {
                MimeType = file.MimeType
            };
        }

        if (item.Folder is { } folder)
        {
            dto.Folder = new FolderDto
            {
                ChildCount = folder.ChildCount
            };
        }

        // The keys are materialized once so the caller's sequence is enumerated a single time, and
        // a null or empty key list means every field is copied. For example, keys ["Title",
        // "Dept"] with only Title present in the fields yield one entry, and absent keys are
        // skipped silently.
        var customFieldKeys = customFields?.ToArray();
        if (item.ListItem?.Fields?.AdditionalData is { } additionalData)
        {
            if (customFieldKeys is { Length: > 0 })
            {
                foreach (var customFieldKey in customFieldKeys)
                {
                    if (additionalData.TryGetValue(customFieldKey, out var value))
                    {
                        dto.CustomFields[customFieldKey] = value;
                    }
                }
            }
            else
            {
                foreach (var (key, value) in additionalData)
                {
                    dto.CustomFields[key] = value;
                }
            }
        }

        return dto;
    }

    /// <summary>
    /// Returns the string form of a non-null "email" entry in the identity's additional data,
    /// otherwise DisplayName, which may itself be null.
    /// </summary>
    private static string? GetUserName(Microsoft.Graph.Models.Identity user)
    {
        if (user.AdditionalData is not null &&
            user.AdditionalData.TryGetValue("email", out var emailObj) &&
            emailObj is not null)
        {
            return emailObj.ToString()!;
        }

        return user.DisplayName;
    }
}
