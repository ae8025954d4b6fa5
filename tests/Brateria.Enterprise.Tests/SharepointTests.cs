/*
 * Tests DriveItemMapper.ToDto on a Graph DriveItem built in memory. Plain properties, the parent
 * reference and the file's MIME type are copied. List-item fields become custom fields, limited to
 * the asked names when a name list is given. An item without an Id is refused.
 */
using Brateria.Enterprise.Sharepoint;
using Microsoft.Graph.Models;
using Xunit;

namespace Brateria.Enterprise.Tests;

/// <summary>
/// 019 reaches Microsoft Graph, which cannot be reached here; its mapping of Graph drive items is tested on items made here.
/// </summary>
public class SharepointTests
{
    [Fact]
    public void ADriveItemIsMappedWithItsCreatorsEmailAndTheAskedColumns()
    {
        var item = new DriveItem
        {
            Id = "01ABC", Name = "besluit.pdf", Size = 2048, WebUrl = "https://contoso.sharepoint.com/besluit.pdf",
            CreatedBy = new IdentitySet { User = new Identity { Id = "u1", DisplayName = "An Jansen", AdditionalData = { ["email"] = "an@contoso.nl" } } },
            LastModifiedBy = new IdentitySet { User = new Identity { Id = "u2", DisplayName = "Piet de Vries" } },
            ParentReference = new ItemReference { DriveId = "d1", Id = "01PARENT", Path = "/drive/root:/Inbox", Name = "Inbox" },
            File = new FileObject { MimeType = "application/pdf" },
            ListItem = new ListItem { Fields = new FieldValueSet { AdditionalData = { ["Zaaknummer"] = "Z-42", ["Status"] = "Nieuw" } } },
        };

        var dto = DriveItemMapper.ToDto(item, ["Zaaknummer", "Ontbreekt"]);

        // The item has no Folder facet, so dto.Folder stays null.
        Assert.Equal(("01ABC", "besluit.pdf", 2048L, "application/pdf", null), (dto.Id, dto.Name, dto.Size, dto.File!.MimeType, dto.Folder));
        // The creator's DisplayName in the DTO is the email from its AdditionalData["email"]
        // entry. The modifier has no such entry and keeps its display name.
        Assert.Equal(("an@contoso.nl", "Piet de Vries"), (dto.CreatedBy!.User!.DisplayName, dto.LastModifiedBy!.User!.DisplayName));
        Assert.Equal(("d1", "/drive/root:/Inbox"), (dto.ParentReference!.DriveId, dto.ParentReference.Path));
        // Of the two asked names, only Zaaknummer exists on the list item. Ontbreekt yields no
        // entry, so exactly one custom field remains.
        Assert.Equal("Z-42", Assert.Single(dto.CustomFields, f => f.Key == "Zaaknummer").Value);
        Assert.Single(dto.CustomFields);
        // Without a name list, every field of the list item is copied, which is two here.
        Assert.Equal(2, DriveItemMapper.ToDto(item).CustomFields.Count);
        // An item with no Id throws InvalidOperationException instead of producing a DTO.
        Assert.Throws<InvalidOperationException>(() => DriveItemMapper.ToDto(new DriveItem { Name = "zonder-id" }));
    }
}
