/*
 * Creates a Word file with the Open XML SDK and runs MetadataInventory's local reader on it. The
 * test checks that the package's creator and title end up as the author and title of the
 * document's first medium.
 */
using Brateria.Enterprise.Activities.MetadataInventory;
using Brateria.Enterprise.Activities.MetadataInventory.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Settings;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Xunit;

namespace Brateria.Enterprise.Tests;

public class MetadataInventoryTests
{
    [Fact]
    public void TheLocalReaderRecordsTheAuthorAndTitleOfAWordDocument()
    {
        var path = Path.Combine(TestPdf.NewFolder(), "letter.docx");
        using (var word = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
        {
            word.AddMainDocumentPart().Document = new Document(new Body(new Paragraph(new Run(new Text("Geachte heer")))));
            // Creator and Title are core package properties, and the test expects them back as
            // Author and Title.
            word.PackageProperties.Creator = "Jan Jansen";
            word.PackageProperties.Title = "Bezwaar";
        }
        var document = new WorkflowDocument("letter.docx", path);
        var batch = new BaseDocumentProcess { Attachments = { document } };
        // The batch's assignable and assigned types are taken from the document's own
        // DocumentTypes.
        batch.AssignableDocumentTypes = document.DocumentTypes;
        batch.CurrentAssignedDocumentTypes = document.DocumentTypes;
        var settings = new MetadataInventorySettings { InventoryAction = MetadataInventoryActions.MetadataReaderLocal, Timeout = 60 };

        // Execute gets no FieldPopulator. The result is read from the document's first medium, not
        // from a return value.
        new MetadataInventory(new Progress<ProgressMessage>(), 1, CancellationToken.None).Execute(batch, settings, null);

        Assert.Equal(new[] { "Jan Jansen" }, document.Media[0].Metadata.Author);
        Assert.Equal(new[] { "Bezwaar" }, document.Media[0].Metadata.Title);
    }
}
