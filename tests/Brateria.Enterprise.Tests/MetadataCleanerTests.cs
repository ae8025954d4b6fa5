using Brateria.Enterprise.Activities.MetadataCleaning;
using Brateria.Enterprise.Activities.MetadataCleaning.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Settings;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Xunit;

namespace Brateria.Enterprise.Tests;

public class MetadataCleanerTests
{
    [Fact]
    public void CleaningAlwaysEmptiesTheAuthorAndTitleOfAWordDocumentInItsAnoCopy()
    {
        var folder = TestPdf.NewFolder();
        var path = Path.Combine(folder, "letter.docx");
        // Disposing the package saves its properties, so the file is complete before the cleaner
        // opens it.
        using (var word = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
        {
            word.AddMainDocumentPart().Document = new Document(new Body(new Paragraph(new Run(new Text("Geachte heer")))));
            word.PackageProperties.Creator = "Jan Jansen";
            word.PackageProperties.Title = "Bezwaar";
        }
        var document = new WorkflowDocument("letter.docx", path);
        var batch = new BaseDocumentProcess { Attachments = { document } };
        batch.AssignableDocumentTypes = document.DocumentTypes;
        batch.CurrentAssignedDocumentTypes = document.DocumentTypes;
        var settings = new MetadataCleaningSettings { Timeout = 60, IsCleanAuthor = CleaningConditions.CleanAlways, IsCleanTitle = CleaningConditions.CleanAlways };

        new MetadataCleaner(new Progress<ProgressMessage>(), 1, CancellationToken.None).Execute(batch, settings, null);

        // The source file is left as it is. The cleaned copy appends "_ano" and the original
        // extension to the whole name, so letter.docx becomes letter.docx_ano.docx.
        var cleaned = Path.Combine(folder, "letter.docx_ano.docx");
        Assert.True(File.Exists(cleaned));
        using var result = WordprocessingDocument.Open(cleaned, false);
        // An emptied property may read back as null or as an empty string; either passes.
        Assert.True(string.IsNullOrEmpty(result.PackageProperties.Creator));
        Assert.True(string.IsNullOrEmpty(result.PackageProperties.Title));
    }
}
