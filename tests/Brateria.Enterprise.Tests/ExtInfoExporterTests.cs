/*
 * Builds an Excel inventory from the ExtInfo records in a test database. Checks the header row and
 * the single data row the exporter writes for the batch's one recorded document. The workbook path
 * comes from the archive folder and file name settings, with .xlsx added.
 */
using Brateria.Enterprise.Activities.ExtInfoExport;
using Brateria.Enterprise.Activities.ExtInfoExport.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Structures.DbContexts;
using ClosedXML.Excel;
using Xunit;

namespace Brateria.Enterprise.Tests;

public class ExtInfoExporterTests
{
    [Fact]
    public void TheInventoryListsEachRecordedDocumentUnderTheHeaderRow()
    {
        var folder = TestPdf.NewFolder();
        var document = new WorkflowDocument("scan.pdf", TestPdf.Write(Path.Combine(folder, "scan.pdf"), "one", "two"));
        var batch = new BaseDocumentProcess { Attachments = { document } };
        batch.AssignableDocumentTypes = document.DocumentTypes;
        batch.CurrentAssignedDocumentTypes = document.DocumentTypes;
        // Each test gets its own database through the named connection string.
        using var db = new SqlDbContext { ConnString = TestDatabase.NewConnectionString("extinfo") };
        // The stored file name contains a semicolon, which the sheet shows as a comma.
        db.ExtInfos.Add(new ExtInfo { DocumentId = document.DocumentId, ProcessId = batch.ProcessId, FileName = "scan;1.pdf", PageCount1 = 2, DateReceived = DateTime.UtcNow });
        db.SaveChanges();
        var settings = new ExtInfoExportSettings();
        settings.ArchiveXlsSettings.ArchiveFolder = Path.Combine(folder, "out");
        settings.ArchiveXlsSettings.FileName = "Inventaris";

        var file = new ExtInfoExporter(new Progress<ProgressMessage>(), batch.ProcessId, CancellationToken.None) { FieldPop = new FieldPopulator() }
            .CreateExcelFile(batch, settings, db, false, true, 0);

        Assert.Equal(Path.Combine(folder, "out", "Inventaris.xlsx"), file);
        using var workbook = new XLWorkbook(file);
        var sheet = workbook.Worksheet(1);
        // Headers sit in row 2, and row 3 holds the record.
        Assert.Equal(new[] { "ProcessId", "Document nummer", "Bestandsnaam import" }, new[] { 1, 2, 3 }.Select(c => sheet.Cell(2, c).GetString()));
        // Columns 2, 3, 7 and 9 hold the document number padded to five digits, the file name with
        // the semicolon replaced, Nee, and the page count 2.
        Assert.Equal(new[] { "00001", "scan,1.pdf", "Nee", "2" }, new[] { 2, 3, 7, 9 }.Select(c => sheet.Cell(3, c).GetString()));
        // Row 4 is empty because only one record exists.
        Assert.True(sheet.Cell(4, 1).IsEmpty());
    }
}
