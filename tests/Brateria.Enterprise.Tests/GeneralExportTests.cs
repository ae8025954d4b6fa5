/*
 * Runs the general exporter on batches of one-page PDFs and checks the text and XML files it
 * writes. Output is either one file per document or one for the whole batch, with field values
 * filled from placeholders, and table separation turns pipe-separated alternatives into rows. It
 * also checks that XML settings reject a field name that is not a valid XML name. NewBatch builds
 * the batches the exporting tests use.
 */
using System.Xml;
using Brateria.Enterprise.Activities.ExportGeneral;
using Brateria.Enterprise.Activities.ExportGeneral.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core;
using Brateria.Enterprise.Core.Settings;
using Xunit;

namespace Brateria.Enterprise.Tests;

public class GeneralExportTests
{
    [Fact]
    public void ASeparateTextExportWritesOneCsvFilePerDocumentWithItsFieldValues()
    {
        var folder = TestPdf.NewFolder();
        var batch = NewBatch(folder, "scan.pdf", "letter.pdf");
        // Separate writes one file per document. The file name placeholder takes each document's
        // original name without extension, so scan.pdf becomes scan.csv.
        var settings = new ExportSettings
        {
            ExportContentType = ExportSettings.ExportContentTypes.Separate,
            ExportFolder = Path.Combine(folder, "out"),
            ExportFileName = "{CEOriginalFileNameNoExtension}",
        };
        // The cast works without any export type being set, so text is the default format of new
        // settings.
        var text = (ExportTypeSettingsText)settings.ExportTypeSettings;
        text.IsIncludeHeaderRow = true;
        text.Separator = ";";
        // CEDocumentIndex counts documents from 1 in attachment order: scan.pdf gets 1 and
        // letter.pdf gets 2.
        settings.DocumentContentType.FieldLinks.AddRange([new FieldLink("File", "{CEOriginalFileName}"), new FieldLink("Index", "{CEDocumentIndex}")]);

        Assert.True(new GeneralExporter(new Progress<ProgressMessage>(), batch.ProcessId, CancellationToken.None).Execute(batch, settings, new FieldPopulator()));

        var nl = Environment.NewLine;
        Assert.Equal(new[] { "letter.csv", "scan.csv" }, Directory.GetFiles(Path.Combine(folder, "out")).Select(Path.GetFileName).Order());
        // Each file has the header row, then its single data row, and ends with a line break.
        Assert.Equal($"File;Index{nl}scan.pdf;1{nl}", File.ReadAllText(Path.Combine(folder, "out", "scan.csv")));
        Assert.Equal($"File;Index{nl}letter.pdf;2{nl}", File.ReadAllText(Path.Combine(folder, "out", "letter.csv")));
    }

    [Fact]
    public void ACombinedXmlExportWritesOneFileWithADocumentElementForEachDocument()
    {
        var folder = TestPdf.NewFolder();
        var batch = NewBatch(folder, "scan.pdf", "letter.pdf");
        // Combined writes the whole batch to one file, named batch.xml from ExportFileName.
        var settings = new ExportSettings
        {
            GeneralExportType = ExportSettings.GeneralExportFormats.Xml,
            ExportContentType = ExportSettings.ExportContentTypes.Combined,
            ExportFolder = Path.Combine(folder, "out"),
            ExportFileName = "batch",
        };
        settings.DocumentContentType.FieldLinks.Add(new FieldLink("File", "{CEOriginalFileName}"));

        new GeneralExporter(new Progress<ProgressMessage>(), batch.ProcessId, CancellationToken.None).Execute(batch, settings, new FieldPopulator());

        var file = Path.Combine(folder, "out", "batch.xml");
        Assert.Equal(new[] { file }, Directory.GetFiles(Path.Combine(folder, "out")));
        // The written path is also recorded as the ExportName of the batch's single batch
        // structure.
        Assert.Equal(file, Assert.Single(batch.BatchStructures).ExportName);
        var xml = new XmlDocument();
        xml.Load(file);
        // One document element per attachment, in attachment order, each with its field under
        // fields.
        Assert.Equal(new[] { "scan.pdf", "letter.pdf" }, xml.SelectNodes("/export/documents/document/fields/File")!.Cast<XmlNode>().Select(n => n.InnerText));
    }

    [Fact]
    public void XmlExportSettingsReportAFieldNameThatIsNoXmlName()
    {
        var settings = new ExportSettings { GeneralExportType = ExportSettings.GeneralExportFormats.Xml, ExportFolder = "out", ExportFileName = "batch" };
        settings.DocumentContentType.FieldLinks.Add(new FieldLink("Invoice No", "{CEOriginalFileName}"));

        // Validate returns exactly one result here, because the space in Invoice No makes it an
        // invalid XML element name.
        var result = Assert.Single(settings.Validate());

        Assert.StartsWith("Field Invoice No is not a valid xml name", result.ErrString);
    }

    [Fact]
    public void TableSeparationWritesARowForEachAlternativeOfAField()
    {
        var folder = TestPdf.NewFolder();
        var batch = NewBatch(folder, "scan.pdf");
        var settings = new ExportSettings { ExportFolder = Path.Combine(folder, "out"), ExportFileName = "rows" };
        ((ExportTypeSettingsText)settings.ExportTypeSettings).IsTableSeparation = true;
        // Amount holds three pipe-separated alternatives, so the single-valued File field is
        // repeated on each of the three rows, joined by the default comma.
        settings.DocumentContentType.FieldLinks.AddRange([new FieldLink("File", "{CEOriginalFileName}"), new FieldLink("Amount", "a|b|c")]);

        new GeneralExporter(new Progress<ProgressMessage>(), batch.ProcessId, CancellationToken.None).Execute(batch, settings, new FieldPopulator());

        var nl = Environment.NewLine;
        // The file ends with an extra empty line after the last row.
        Assert.Equal($"scan.pdf,a{nl}scan.pdf,b{nl}scan.pdf,c{nl}{nl}", File.ReadAllText(Path.Combine(folder, "out", "rows.csv")));
    }

    [Fact]
    public void TableSeparationWritesBothRowsOfFieldsWithTwoAlternatives()
    {
        var folder = TestPdf.NewFolder();
        var batch = NewBatch(folder, "scan.pdf");
        var settings = new ExportSettings { ExportFolder = Path.Combine(folder, "out"), ExportFileName = "rows" };
        ((ExportTypeSettingsText)settings.ExportTypeSettings).IsTableSeparation = true;
        // Alternatives are paired by position, giving the rows 10,2 and 20,4 rather than every
        // combination of the two fields.
        settings.DocumentContentType.FieldLinks.AddRange([new FieldLink("Amount", "10|20"), new FieldLink("Vat", "2|4")]);

        new GeneralExporter(new Progress<ProgressMessage>(), batch.ProcessId, CancellationToken.None).Execute(batch, settings, new FieldPopulator());

        var nl = Environment.NewLine;
        Assert.Equal($"10,2{nl}20,4{nl}{nl}", File.ReadAllText(Path.Combine(folder, "out", "rows.csv")));
    }

    /// <summary>A batch of one-page PDFs that share one assigned document type, as the importer leaves them.</summary>
    internal static BaseDocumentProcess NewBatch(string folder, params string[] names)
    {
        // All documents share this one DocumentType instance, which is also the batch's assignable
        // and current type.
        var type = new DocumentType("Unclassified");
        var batch = new BaseDocumentProcess();
        foreach (var name in names)
        {
            // Each one-page PDF carries its own file name as its text.
            batch.Attachments.Add(new WorkflowDocument(name, TestPdf.Write(Path.Combine(folder, name), name)) { DocumentTypes = [type] });
        }
        batch.AssignableDocumentTypes = [type];
        batch.CurrentAssignedDocumentTypes = [type];
        return batch;
    }
}
