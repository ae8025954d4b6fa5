/*
 * Tests StUF-ZKN export and import against a StufZknLite server started for each test.
 * ExportSettings points the Di02 and EdcLk01 endpoints at that server and fills four content
 * fields. The export test expects one XML upload per document, stored beside the PDF under a
 * folder named by the upload's identification. The import test exports a document first, then
 * reads it back through Lv01 by that identification. The last test asks for an unknown
 * identification and expects an HTTP error with no file written.
 */
using System.Xml;
using Brateria.Enterprise.Activities.Stuf;
using Brateria.Enterprise.Activities.Stuf.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core;
using Brateria.Enterprise.Core.Settings;
using Xunit;

namespace Brateria.Enterprise.Tests;

public class StufTests
{
    private static StufExportSettings ExportSettings(string url)
    {
        var settings = new StufExportSettings { EndPointUrlDi02 = url + "/zkn/Di02", EndPointUrlEdcLk01 = url + "/zkn/EdcLk01" };
        // Single throws if a name is missing from, or repeated in, the content type's FieldLinks,
        // so these four names must match exactly one link each.
        foreach (var (name, value) in new[] { ("Zender.Organisatie", "Brateria"), ("Ontvanger.Organisatie", "Gemeente"), ("ZaakIdentificatie", "ZAAK-0042"), ("Object.Titel", "Besluit op bezwaar") })
            settings.DocumentContentType.FieldLinks.Single(f => f.Name == name).Value = value;
        return settings;
    }

    [Fact]
    public void EachDocumentIsUploadedUnderANewIdentificationAndLinkedToItsCase()
    {
        using var stuf = new StandInServer("StufZknLite", "Stuf");
        var pdf = TestPdf.Write(Path.Combine(TestPdf.NewFolder(), "scan.pdf"), "Besluit op bezwaar");
        var document = new WorkflowDocument("besluit.pdf", pdf);
        var batch = new BaseDocumentProcess { Attachments = { document } };
        batch.AssignableDocumentTypes = document.DocumentTypes;
        batch.CurrentAssignedDocumentTypes = document.DocumentTypes;

        Assert.True(new StufExporter(new Progress<ProgressMessage>(), 1, CancellationToken.None).Execute(batch, ExportSettings(stuf.Url), new FieldPopulator()));

        // The server stores each upload as <id>.xml, with the document under a folder named <id>.
        // The identification is therefore read from the XML file's name.
        var upload = Assert.Single(Directory.GetFiles(stuf.StorePath, "*.xml"));
        var id = Path.GetFileNameWithoutExtension(upload);
        Assert.Equal(File.ReadAllBytes(pdf), File.ReadAllBytes(Path.Combine(stuf.StorePath, id, "besluit.pdf")));
        var xml = new XmlDocument();
        xml.Load(upload);
        // local-name() matches elements whatever namespace they carry, so the XPath needs no
        // namespace manager.
        string Value(string path) => xml.SelectSingleNode(path)!.InnerText;
        // The upload is an Lk01 message. Its sender organisation, object title and related case
        // identification come from the values set in ExportSettings.
        Assert.Equal(("Lk01", "Brateria", "Besluit op bezwaar", "ZAAK-0042"),
            (Value("//*[local-name()='stuurgegevens']/*[local-name()='berichtcode']"), Value("//*[local-name()='zender']/*[local-name()='organisatie']"),
             Value("//*[local-name()='object']/*[local-name()='titel']"), Value("//*[local-name()='gerelateerde']/*[local-name()='identificatie']")));
    }

    [Fact]
    public void AnUploadedDocumentIsReadBackWithItsFileAndItsCase()
    {
        using var stuf = new StandInServer("StufZknLite", "Stuf");
        var folder = TestPdf.NewFolder();
        var pdf = TestPdf.Write(Path.Combine(folder, "scan.pdf"), "Besluit op bezwaar");
        var exported = new BaseDocumentProcess { Attachments = { new WorkflowDocument("besluit.pdf", pdf) } };
        exported.AssignableDocumentTypes = exported.Attachments[0].DocumentTypes;
        exported.CurrentAssignedDocumentTypes = exported.Attachments[0].DocumentTypes;
        new StufExporter(new Progress<ProgressMessage>(), 1, CancellationToken.None).Execute(exported, ExportSettings(stuf.Url), new FieldPopulator());
        var id = Path.GetFileNameWithoutExtension(Assert.Single(Directory.GetFiles(stuf.StorePath, "*.xml")));

        // The fourth argument is the identification found on the server. The fifth names a target
        // file whose extension the import replaces by the document's own: import.tmp becomes
        // import.pdf.
        var document = new StufImporter(new Progress<ProgressMessage>(), 1, CancellationToken.None)
            .ExecuteStufImport(new BaseDocumentProcess(), new StufImportSettings { EndPointUrl = stuf.Url + "/zkn/Lv01" }, id, Path.Combine(folder, "import.tmp"), new FieldPopulator());

        Assert.Equal("besluit.pdf", document.OriginalFileName);
        Assert.Equal(Path.Combine(folder, "import.pdf"), document.Media.Single().FileName);
        Assert.Equal(File.ReadAllBytes(pdf), File.ReadAllBytes(document.Media[0].FileName));
        // The content type and the case identification come back as import fields whose names are
        // prefixed Stuf.
        Assert.Equal(("application/pdf", "ZAAK-0042"), (document.ImportFields.Single(f => f.Name == "StufContentType").Value,
            document.ImportFields.Single(f => f.Name == "StufZaakIdentificatie").Value));
    }

    [Fact]
    public void ADocumentTheServiceDoesNotKnowFailsTheImport()
    {
        using var stuf = new StandInServer("StufZknLite", "Stuf");
        var folder = TestPdf.NewFolder();

        // For an unknown identification the server answers 500, which surfaces as an
        // HttpRequestException carrying that status code.
        var error = Assert.Throws<HttpRequestException>(() => new StufImporter(new Progress<ProgressMessage>(), 1, CancellationToken.None)
            .ExecuteStufImport(new BaseDocumentProcess(), new StufImportSettings { EndPointUrl = stuf.Url + "/zkn/Lv01" }, "unknown", Path.Combine(folder, "import.tmp"), new FieldPopulator()));

        Assert.Equal(System.Net.HttpStatusCode.InternalServerError, error.StatusCode);
        // A failed import leaves the folder empty: neither the target file nor a PDF is written.
        Assert.Empty(Directory.GetFiles(folder));
    }
}
