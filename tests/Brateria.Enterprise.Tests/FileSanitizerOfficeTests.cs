/*
 * Builds a Word document with one paragraph of text and one embedded OLE object, runs the low
 * sanitation mode on it, and checks that the object is gone while the text stays. The cleaned copy
 * is written next to the source with _san added to its name.
 */
using Brateria.Enterprise.Common;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Vml.Office;
using DocumentFormat.OpenXml.Wordprocessing;
using Xunit;

namespace Brateria.Enterprise.Tests;

public class FileSanitizerOfficeTests
{
    [Fact]
    public void AWordDocumentLosesItsEmbeddedObjectAndKeepsItsText()
    {
        var folder = TestPdf.NewFolder();
        var docx = Path.Combine(folder, "contract.docx");
        using (var package = WordprocessingDocument.Create(docx, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
        {
            var main = package.AddMainDocumentPart();
            // The embedded part holds three bytes of content; the OleObject below refers to it
            // through its relationship id.
            var embedded = main.AddEmbeddedObjectPart("application/vnd.openxmlformats-officedocument.oleObject");
            embedded.FeedData(new MemoryStream(new byte[] { 1, 2, 3 }));
            var ole = new OleObject { ProgId = "Package", Type = OleValues.Embed, ShapeId = "_x0000_i1025", Id = main.GetIdOfPart(embedded) };
            main.Document = new Document(new Body(
                new Paragraph(new Run(new Text("Contract text"))),
                new Paragraph(new Run(new EmbeddedObject(ole)))));
        }

        // Even the Low mode strips the embedded object from this Word document.
        var clean = new FileSanitizer(null, 1, FileSanitizer.SanitationModes.Low).SanitizeDocument(docx);

        Assert.Equal(Path.Combine(folder, "contract_san.docx"), clean);
        using var result = WordprocessingDocument.Open(clean, false);
        Assert.Empty(result.MainDocumentPart!.Document.Descendants<EmbeddedObject>());
        // After sanitizing, the body text is exactly the first paragraph's text.
        Assert.Equal("Contract text", result.MainDocumentPart.Document.Body!.InnerText);
    }
}
