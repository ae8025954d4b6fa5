/*
 * Tests the metadata-cleaning activity on a Word document and on a PDF. The Word test runs the
 * full MetadataCleaner over a one-document batch and opens the "_ano" copy written next to the
 * source. The PDF test reaches the non-public AsposeMetadataCleaner by reflection and calls its
 * Clean method directly with EXIF cleaning on. Each test works in its own new folder from
 * TestPdf.NewFolder.
 */
using Brateria.Enterprise.Activities.MetadataCleaning;
using Brateria.Enterprise.Activities.MetadataCleaning.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Settings;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using UglyToad.PdfPig;
using Xunit;

namespace Brateria.Enterprise.Tests;

public class MetadataCleanerTests
{
    [Fact]
    public void CleaningAlwaysEmptiesTheAuthorAndTitleOfAWordDocumentInItsAnoCopy()
    {
        var folder = TestPdf.NewFolder();
        var path = Path.Combine(folder, "letter.docx");
        // The using block closes the package, so its parts and properties are on disk before the
        // cleaner opens the file.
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
        // CleanAlways on both fields asks for author and title to be emptied whatever they hold;
        // the timeout is 60.
        var settings = new MetadataCleaningSettings { Timeout = 60, IsCleanAuthor = CleaningConditions.CleanAlways, IsCleanTitle = CleaningConditions.CleanAlways };

        new MetadataCleaner(new Progress<ProgressMessage>(), 1, CancellationToken.None).Execute(batch, settings, null);

        // The expected copy name is the whole source name, then "_ano", then the original
        // extension: "letter.docx" gives "letter.docx_ano.docx".
        var cleaned = Path.Combine(folder, "letter.docx_ano.docx");
        Assert.True(File.Exists(cleaned));
        using var result = WordprocessingDocument.Open(cleaned, false);
        Assert.True(string.IsNullOrEmpty(result.PackageProperties.Creator));
        Assert.True(string.IsNullOrEmpty(result.PackageProperties.Title));
    }

    [Fact]
    public void ExifCleaningWithoutAnInventoryLeavesAnImageWithoutExifAsItIs()
    {
        // One page showing a 4x4 grey RGB image, stored unfiltered: it carries no EXIF.
        var pixels = new string('x', 48);
        // The image stream holds 48 bytes because 4 x 4 pixels x 3 RGB components at 8 bits each
        // is 48, which matches its /Length 48.
        var objects = new[]
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Contents 4 0 R /Resources << /XObject << /Im1 5 0 R >> >> >>",
            "<< /Length 30 >>\nstream\nq 100 0 0 100 72 600 cm /Im1 Do Q\nendstream",
            $"<< /Type /XObject /Subtype /Image /Width 4 /Height 4 /ColorSpace /DeviceRGB /BitsPerComponent 8 /Length 48 >>\nstream\n{pixels}\nendstream",
        };
        var folder = TestPdf.NewFolder();
        // The references "2 0 R" to "5 0 R" rely on the objects being numbered 1 to 5 in array
        // order.
        var path = TestPdf.WriteObjects(Path.Combine(folder, "scan.pdf"), objects);
        var cleaned = Path.Combine(folder, "scan.pdf_");
        // The type is not public, so it is looked up by its full name and made with its non-public
        // constructor, which the true argument allows.
        var cleaner = Activator.CreateInstance(typeof(MetadataCleaner).Assembly.GetType("Brateria.Enterprise.Activities.MetadataCleaning.MetadataCleaners.AsposeMetadataCleaner")!, true)!;

        // No list of images: no inventory ran before, so the cleaner scans every image itself.
        cleaner.GetType().GetMethod("Clean")!.Invoke(cleaner, new object?[] { path, cleaned, "scan.pdf", false, new MetadataCleaningSettings { IsCleanExifOnImages = true }, new List<string>(), new List<string>(), null });

        using var result = PdfDocument.Open(cleaned);
        var image = result.GetPage(1).GetImages().Single();
        // The image dictionary still has no Filter entry, so the unfiltered image was written back
        // as it was rather than re-encoded.
        Assert.False(image.ImageDictionary.Data.ContainsKey("Filter"));
    }
}
