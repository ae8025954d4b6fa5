/*
 * Each test builds a one-document batch around a file it writes into a new folder, runs
 * FileConverter.Execute with a convert profile, and then reads the document's media back. Where a
 * PDF is produced, it is opened with PdfPig to check its text or its images. ToPdf sets up PDF
 * output by casting the profile's active type settings to PdfSettings and storing export and
 * cleanup profiles there. Batch points the batch's document types at the document's own list.
 * Other tests check that files are left in place when their format is not selected or when no
 * conversion format is set. They also check that an Abbyy export fails without its engine, that a
 * plain-text mail body keeps angle brackets, and that a keep-format profile survives an XML round
 * trip.
 */
using Brateria.Enterprise.Activities.FileConverter;
using Brateria.Enterprise.Activities.FileConverter.Settings;
using Brateria.Enterprise.Activities.FileConverter.Settings.ConversionSettings;
using Brateria.Enterprise.Activities.ImageCleanup.Settings;
using Brateria.Enterprise.Activities.Recognition.Settings.PdfExportSettings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Settings;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using ImageMagick;
using System.Xml;
using UglyToad.PdfPig;
using Xunit;
using FileConverter = Brateria.Enterprise.Activities.FileConverter.FileConverter;

namespace Brateria.Enterprise.Tests;

#pragma warning disable CA1416 // FileConverter is marked for Windows; its PDF routes run here through the stand-ins.
/// <summary>
/// Every test writes its input into its own folder from TestPdf.NewFolder, so no two tests share
/// files or outputs.
/// </summary>
public class ConversionTests
{
    /// <summary>PDF output for the given formats, with the export and cleanup profiles held by the settings themselves.</summary>
    private static ConvertSettings ToPdf(PdfExportTypes exportType, params SupportedFileFormats[] formats)
    {
        var settings = new ConvertSettings { Id = Guid.NewGuid(), Name = "ToPdf", SelectedFileFormats = formats.ToList() };
        // The cast relies on a new profile's active type settings being PdfSettings; any other
        // type would throw InvalidCastException here.
        var pdf = (PdfSettings)settings.GeneralSettings.ActiveTypeSettings;
        // IsDefault is true only for the Aspose export, so an Abbyy profile is always a
        // non-default one.
        pdf.PdfExportSettingsStored = new PdfExportSettings { PdfExportType = exportType, IsDefault = exportType == PdfExportTypes.Aspose };
        pdf.ImageCleanupSettingsPdf = new CleanupSettings { IsDefault = true };
        return settings;
    }

    private static (BaseDocumentProcess Batch, WorkflowDocument Document) Batch(string file)
    {
        var document = new WorkflowDocument(Path.GetFileName(file), file);
        var batch = new BaseDocumentProcess { Attachments = { document }, StoredSelectedWorkflow = new Workflow() };
        // Both batch properties take the same list instance as the document, so types added to one
        // show in the others.
        batch.AssignableDocumentTypes = document.DocumentTypes;
        batch.CurrentAssignedDocumentTypes = document.DocumentTypes;
        return (batch, document);
    }

    /// <summary>A blank 100 by 100 scan, scan.png in a new folder.</summary>
    private static string ScanPng()
    {
        var png = Path.Combine(TestPdf.NewFolder(), "scan.png");
        using (var image = new MagickImage(MagickColors.White, 100, 100))
        {
            image.Write(png);
        }
        return png;
    }

    [Fact]
    public void AWordDocumentBecomesAPdfWithItsText()
    {
        var docx = Path.Combine(TestPdf.NewFolder(), "contract.docx");
        using (var package = WordprocessingDocument.Create(docx, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
        {
            package.AddMainDocumentPart().Document = new Document(new Body(new Paragraph(new Run(new Text("Contract between parties")))));
        }
        var (batch, document) = Batch(docx);

        new FileConverter(new Progress<ProgressMessage>(), 1, CancellationToken.None).Execute(batch, ToPdf(PdfExportTypes.Aspose, SupportedFileFormats.DOCX), null);

        var medium = Assert.Single(document.Media);
        // The output is named after the source with "_c.pdf" in place of its extension:
        // C:\x\contract.docx gives C:\x\contract_c.pdf, beside the source.
        Assert.Equal(Path.ChangeExtension(docx, null) + "_c.pdf", medium.FileName);
        using var pdf = PdfDocument.Open(medium.FileName);
        Assert.Contains("Contract between parties", pdf.GetPage(1).Text);
    }

    [Fact]
    public void AScannedImageBecomesAOnePagePdf()
    {
        var png = Path.Combine(TestPdf.NewFolder(), "scan.png");
        // 850 by 1100 pixels at the 100 dpi set below makes an 8.5 by 11 inch page.
        using (var image = new MagickImage(MagickColors.White, 850, 1100))
        {
            image.Density = new Density(100, 100);
            image.Write(png);
        }
        var (batch, document) = Batch(png);

        new FileConverter(new Progress<ProgressMessage>(), 1, CancellationToken.None).Execute(batch, ToPdf(PdfExportTypes.Aspose, SupportedFileFormats.PNG), null);

        var medium = Assert.Single(document.Media);
        Assert.Equal(".pdf", Path.GetExtension(medium.FileName));
        using var pdf = PdfDocument.Open(medium.FileName);
        Assert.Single(pdf.GetPage(1).GetImages());
    }

    [Fact]
    public void AnAbbyyPdfExportStopsWithTheEngineErrorWhereNoEngineIsInstalled()
    {
        var png = ScanPng();
        var (batch, _) = Batch(png);

        // The failure surfaces as an AsposeConversionException, whose message carries the engine's
        // text checked below.
        var error = Assert.Throws<AsposeConversionException>(() => new FileConverter(new Progress<ProgressMessage>(), 1, CancellationToken.None)
            .Execute(batch, ToPdf(PdfExportTypes.Abbyy, SupportedFileFormats.PNG), null));

        Assert.Contains("ABBYY FineReader Engine is not installed", error.Message);
    }

    [Fact]
    public void AFileWhoseFormatIsNotSelectedStaysAsItIs()
    {
        var png = ScanPng();
        var (batch, document) = Batch(png);

        // Only DOCX is selected, so the PNG is passed over and its single medium still points at
        // the original file.
        new FileConverter(new Progress<ProgressMessage>(), 1, CancellationToken.None).Execute(batch, ToPdf(PdfExportTypes.Aspose, SupportedFileFormats.DOCX), null);

        Assert.Equal(png, Assert.Single(document.Media).FileName);
    }

    [Fact]
    public void AnImageKeptInItsOwnFormatStaysInPlace()
    {
        var png = ScanPng();
        var (batch, document) = Batch(png);
        var settings = new ConvertSettings { Id = Guid.NewGuid(), Name = "Keep", SelectedFileFormats = [SupportedFileFormats.PNG] };
        // With ConversionFormats.None the file keeps its format; the asserts check it is neither
        // renamed nor removed.
        settings.GeneralSettings.ConversionFormat = ConversionFormats.None;

        new FileConverter(new Progress<ProgressMessage>(), 1, CancellationToken.None).Execute(batch, settings, null);

        var medium = Assert.Single(document.Media);
        Assert.Equal(png, medium.FileName);
        Assert.True(File.Exists(png));
    }

    [Fact]
    public void APlainTextMailBodyKeepsAnAddressInAngleBracketsInItsPdf()
    {
        var message = new Aspose.Email.MailMessage("billing@supplier.test", "inbox@brateria.test", "Question", "Please reply to <support@example.com> before Friday.");
        var destFile = Path.Combine(TestPdf.NewFolder(), "body.pdf");

        var pdfFile = new FileConverter(new Progress<ProgressMessage>(), 1, CancellationToken.None).ConvertHtmlBody(message, destFile, null, true);

        using var pdf = PdfDocument.Open(pdfFile);
        Assert.Contains("<support@example.com>", pdf.GetPage(1).Text);
    }

    [Fact]
    public void AProfileThatKeepsFilesInTheirFormatIsSavedAndLoadsBack()
    {
        var settings = new ConvertSettings { Id = Guid.NewGuid(), Name = "Keep", SelectedFileFormats = [SupportedFileFormats.PNG] };
        settings.GeneralSettings.ConversionFormat = ConversionFormats.None;

        var xml = new XmlDocument();
        // SaveToXml only builds the element; appending it makes it the document element that
        // LoadFromXml reads.
        xml.AppendChild(settings.SaveToXml(xml));
        var loaded = (ConvertSettings)new ConvertSettings().LoadFromXml(xml.DocumentElement!, false);

        Assert.Equal(ConversionFormats.None, loaded.GeneralSettings.ConversionFormat);
        // A loaded None profile has no active type settings, unlike the new profile that ToPdf
        // casts.
        Assert.Null(loaded.GeneralSettings.ActiveTypeSettings);
    }
}
