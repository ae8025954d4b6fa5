/*
 * Converts each medium of a workflow document into the target format configured for its source
 * type (PDF, TIF, JPEG, delimited text or a script), using Aspose libraries for office, CAD, HTML,
 * XML and PDF input and ImageMagick for raster images. Execute walks the export documents, calls
 * ConvertFile for each medium and replaces the media with the files produced. ConvertFile picks a
 * converter by extension. Most converters write a PDF first and hand it to ConvertPdf, which may
 * call ConvertImage, so one source passes through several temporary files whose paths each step
 * returns. ConvertFile also stores the project id that ProcessScript needs later.
 */
#nullable enable

using System.Diagnostics;
using System.Reflection;
using System.Runtime.Versioning;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Xsl;
using Aspose.Pdf;
using Aspose.Pdf.Devices;
using Aspose.Pdf.Facades;
using Aspose.Pdf.Optimization;
using Aspose.Words;
using Aspose.Words.Drawing;
using ImageMagick;
using Brateria.Enterprise.Abbyy.Abstractions;
using Brateria.Enterprise.Activities.FileConverter.Settings;
using Brateria.Enterprise.Activities.ImageCleanup;
using Brateria.Enterprise.Activities.ImageCleanup.Settings;
using Brateria.Enterprise.Activities.Recognition.Engines;
using Brateria.Enterprise.Activities.Recognition.Settings;
using Brateria.Enterprise.Activities.Recognition.Settings.PdfExportSettings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Exceptions;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Scripting;
using Brateria.Enterprise.Scripting.Objects;
using Document = Aspose.Pdf.Document;
using Encoding = System.Text.Encoding;
using PdfSettings = Brateria.Enterprise.Activities.FileConverter.Settings.ConversionSettings.PdfSettings;
using ConversionSettings = Brateria.Enterprise.Activities.FileConverter.Settings.ConversionSettings;
using CompressionSettings = Brateria.Enterprise.Activities.FileConverter.Settings.CompressionSettings;

namespace Brateria.Enterprise.Activities.FileConverter;

/// <summary>
/// The platform attribute lets the .NET platform-compatibility analyzer warn wherever this class is
/// used from code that is not restricted to Windows.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class FileConverter : IActivity, IDisposable
{
    /// <summary>
    /// Every status, warning and error goes through this sink. The same instance is handed to the
    /// sanitizer, the blank-page detector, each ImageCleaner, the Abbyy export service and the
    /// script logging callbacks.
    /// </summary>
    private readonly IProgress<ProgressMessage> _progress;
    /// <summary>
    /// Checked before each medium in Execute, before each page in the Aspose cleanup loop of
    /// ConvertPdf and after each processed image stream. It is also passed on to cleaners, the
    /// blank-page detector, the export service and scripts.
    /// </summary>
    private readonly CancellationToken _ct;
    private readonly int _processId;
    /// <summary>
    /// Not readonly: each public ConvertFile call overwrites it with the settings' project id.
    /// ProcessScript uses it to find the loaded script assembly, and ProcessScript is reached only
    /// through ConvertFile, which sets it first.
    /// </summary>
    private Guid _projectId;
    /// <summary>
    /// One sanitizer per converter, built with the constructor's sanitation mode. Word, PowerPoint,
    /// Excel and HTML sources pass through it at most once per medium before they are opened; email
    /// HTML bodies pass through it on every call.
    /// </summary>
    private readonly FileSanitizer _fileSanitizer;

    /// <summary>
    /// Shorthand that fixes the sanitation mode at None. A call with exactly these three arguments
    /// binds here rather than to the overload with the optional parameter.
    /// </summary>
    public FileConverter(IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
        : this(progress, processId, ct, FileSanitizer.SanitationModes.None)
    {
    }

    /// <summary>
    /// Lock object for ConvertAbbyyPdfSingle, so exports started from one instance run one at a
    /// time even when conversions on that instance overlap.
    /// </summary>
    private readonly object _lockThread = new();

    /// <summary>
    /// Both constructors end here. The sanitizer is created at once and shares the progress sink
    /// and process id with this instance.
    /// </summary>
    public FileConverter(
        IProgress<ProgressMessage> progress,
        int processId,
        CancellationToken ct,
        FileSanitizer.SanitationModes sanitationMode =
            FileSanitizer.SanitationModes.None)
    {
        _progress = progress;
        _ct = ct;
        _processId = processId;
        _fileSanitizer =
            new FileSanitizer(progress, processId, sanitationMode, false);
    }

    /// <summary>
    /// Reports whether a file would go through the Abbyy PDF export. The extension is upper-cased,
    /// its dot removed and TIFF/JPEG shortened, so "scan.tiff" is looked up as TIF and "photo.jpeg"
    /// as JPG. Enum.Parse throws for an extension that is not a SupportedFileFormats name. The
    /// right-hand test, with its casts to PdfSettings and PdfExportSettings, is evaluated only when
    /// the conversion format is Pdf.
    /// </summary>
    public bool IsAbbyyConversion(ConvertSettings settings, string sFile)
    {
        var extension = Path.GetExtension(sFile).Replace(".", "").ToUpper()
                            .Replace("TIFF", "TIF").Replace("JPEG", "JPG");
        var converterSettings = settings.GetConvertTypeSettings(
            System.Enum.Parse<SupportedFileFormats>(extension));

        return converterSettings.ConversionFormat ==
               ConversionFormats.Pdf && ((converterSettings.ActiveTypeSettings
                as PdfSettings).PdfExportSettings as PdfExportSettings).PdfExportType ==
               PdfExportTypes.Abbyy;
    }

    /// <summary>
    /// Runs the conversion over the current export documents and returns false only when
    /// cancellation was requested, true otherwise. The profile is expected to be a ConvertSettings.
    /// Each document's media are rebuilt from the converted files, documents left without media are
    /// removed, and the engine is unloaded on both exit paths.
    /// </summary>
    public bool Execute(IDocumentProcess docProcess, SettingsProfile baseSettings, IFieldPopulator pop)
    {
        var settings = baseSettings as ConvertSettings;

        var docs = docProcess.CurrentExportDocuments;
        foreach (var doc in docs)
        {
            try
            {
                // Collects the output media for this document. Each produced path becomes a new
                // Medium that takes over the source medium's OCR results (through
                // ObjectCopier.Clone), validation pages, flags, page count, removed pages and
                // file-name history.
                var generated = new List<Medium>();
                foreach (var m in doc.Media)
                {
                    // Cancellation is checked only between media. The generated list is dropped,
                    // so this document keeps its original media, while documents already processed
                    // keep their new ones.
                    if (_ct.IsCancellationRequested)
                    {
                        AbbyyEngine.UnloadEngine();
                        return false;
                    }

                    var sMedia = m.FileName;

                    try
                    {
                        // One source can yield several outputs, for example one PDF per worksheet
                        // or one JPEG per page. Each output gets its own Medium carrying the same
                        // metadata.
                        generated.AddRange(ConvertFile(m, docProcess, settings, doc)
                                       .Select(p => new Medium(p)
                                       {
                                           OcrResults = ObjectCopier
                                                      .Clone(m.OcrResults),
                                           ValidationPages = m.ValidationPages,
                                           IsGenerated = m.IsGenerated,
                                           IsOriginalPdfTagged = m.IsOriginalPdfTagged,
                                           IsPdfRegenerated = m.IsPdfRegenerated,
                                           RecognitionExportType = m.RecognitionExportType,
                                           IsForceHighQualityValidationImages = m
                                              .IsForceHighQualityValidationImages,
                                           IsPreventPdfGeneration = m.IsPreventPdfGeneration,
                                           IsForceStandardTextExtraction = m
                                              .IsForceStandardTextExtraction,
                                           OcrResultsExportFile = m.OcrResultsExportFile,
                                           PageCount = m.PageCount,
                                           removedPages = m.RemovedPages,
                                           FileNameUnmodified = m.FileNameUnmodified,
                                           FileNameUnredacted = m.FileNameUnredacted,
                                           IsSanitized = m.IsSanitized
                                       }));
                    }
                    catch (EmptyDocumentException)
                    {
                        // An all-blank medium contributes no output, so it simply disappears from
                        // the document's media. This is reported and not treated as an error.
                        _progress.Report(
                            new ProgressMessage(
                                $"Medium '{m.FileName}' only contained blank pages and will be removed"));
                    }

                    // With working-folder optimisation, the source file is deleted once it is
                    // converted, unless some generated medium of this document has the same path
                    // ignoring case, as happens when a file passes through unconverted. Errors
                    // while checking or deleting are ignored and do not change the conversion
                    // result.
                    if (docProcess.OptimizeWorkingFolder)
                    {
                        try
                        {
                            if (!generated.Any(p =>
                                                   p.FileName.Equals(sMedia,
                                                                     StringComparison
                                                                        .InvariantCultureIgnoreCase)) &&
                                File.Exists(sMedia))
                            {
                                File.Delete(sMedia);
                            }
                        }
                        catch (Exception)
                        {
                            // ignored
                        }
                    }
                }

                // The document's media are replaced as a whole. If nothing survived, the document
                // is removed from the process, and the steps below still run for it.
                doc.Media = generated;
                if (!doc.Media.Any())
                {
                    docProcess.RemoveDocument(doc, true);
                }

                // ConvertFile sets this flag from the Excel result. It is cleared before
                // SeparateMedia, so the separation runs once each time the flag is set.
                if (doc.ExecuteSeparateChildren)
                {
                    doc.ExecuteSeparateChildren = false;
                    doc.SeparateMedia();
                }

                // data stays empty unless the condition below adds one entry per medium, each
                // pairing index i with itself and the medium at that index. GenerateChildren is
                // called for every document either way.
                var data = new List<SeparationData>();
                if (doc.Media.Count > 1 && Path.GetExtension(doc.Media[0].FileName)
                                              .StartsWith("jp",
                                                          StringComparison
                                                             .InvariantCultureIgnoreCase))
                {
                    for (var i = 0; i < doc.Media.Count; i++)
                    {
                        data.Add(new(i, i, doc.Media[i], false));
                    }
                }

                doc.GenerateChildren(data, true);
            }
            catch (Exception e)
            {
                // With IgnoreErrorDocuments, a failing document is marked as Error with the
                // exception message and processing moves on, but only if the process holds at
                // least one other export document. A sole document, or any failure without that
                // setting, rethrows and ends Execute.
                if (docProcess.ISelectedWorkflow.IgnoreErrorDocuments)
                {
                    if (docProcess.AllExportDocuments.Any(p => p != doc))
                    {
                        doc.DocumentState.State = DocumentState.DocumentStates.Error;
                        doc.DocumentState.Note = e.Message;
                        _progress.Report(
                            new ProgressMessage(
                                $"Error processing file: {doc.Media[0].FileName}. File will be ignored from further processing. Message: {e.Message}",
                                docProcess.ProcessId, ProgressTypes.Error));
                    }
                    else
                    {
                        throw;
                    }
                }
                else
                {
                    throw;
                }
            }
        }

        // The engine is unloaded once after all documents, not after each one.
        AbbyyEngine.UnloadEngine();

        return true;
    }

    /// <summary>
    /// Converts a document readable by Aspose.Words into the configured target. The source
    /// extension selects the per-type settings; Enum.Parse runs outside the try, so an unknown
    /// extension is not wrapped. With None the source is copied. Otherwise the document is saved as
    /// a PDF next to destFile and, depending on settings, handed to ConvertPdf, whose result list
    /// replaces the one built here.
    /// </summary>
    private List<string> ConvertAsposeWords(string srcFile, string destFile,
                                            ConvertSettings conv,
                                            WorkflowDocument wfd, Medium medium,
                                            IDocumentProcess docProcess)
    {
        var extension = Path.GetExtension(srcFile).ToUpper().Replace(".", "");
        var convertTypeSettings = conv.GetConvertTypeSettings(
            System.Enum.Parse<SupportedFileFormats>(extension));

        var tempFiles = new List<string>();

        try
        {
            Aspose.Words.Document? wDoc = null;

            // Plain text is loaded directly and is not sanitised.
            if (Path.GetExtension(srcFile).ToUpper().Equals(".TXT"))
            {
                wDoc = new Aspose.Words.Document(srcFile);
                // If the loaded text contains either of these characters, the file is read again
                // as UTF-8 and written to a sibling named "<source>NoBom.txt" with Encoding.UTF8,
                // which writes a byte order mark. That copy is loaded instead.
                if (wDoc.GetText().Contains("Ã") || wDoc.GetText().Contains("±"))
                {
                    var bom = new UTF8Encoding(false);
                    string sContents = File.ReadAllText(srcFile, bom);
                    File.WriteAllText($"{srcFile}NoBom.txt", sContents, Encoding.UTF8);
                    wDoc = new Aspose.Words.Document($"{srcFile}NoBom.txt");
                }
            }
            else
            {
                // Sanitize content before word content is used
                var outputFileName = srcFile;
                // Sanitising happens at most once per medium: the flag is set here, so a later
                // converter on the same medium opens the file as given. The sanitised copy is used
                // only for loading; the None branch below still copies the original source.
                if (!medium.IsSanitized)
                {
                    outputFileName = _fileSanitizer.SanitizeDocument(srcFile);
                    medium.IsSanitized = true;
                }

                wDoc = new Aspose.Words.Document(outputFileName);
            }

            switch (convertTypeSettings.ConversionFormat)
            {
            case ConversionFormats.None:
                if (File.Exists(destFile))
                {
                    File.Delete(destFile);
                }

                File.Copy(srcFile, destFile);
                tempFiles.Add(destFile);
                break;
            default:
                // An empty or blank title is replaced by the workflow document's original file
                // name without extension, so "Q3 report.docx" gives the title "Q3 report".
                if (string.IsNullOrWhiteSpace(wDoc!.BuiltInDocumentProperties.Title))
                {
                    wDoc.BuiltInDocumentProperties.Title =
                        Path.GetFileNameWithoutExtension(wfd.OriginalFileName);
                }

                // Images inside the PDF are JPEG-compressed, and are downsampled to the cleanup
                // settings' lower DPI limit when that limit is positive; a limit of 0 keeps the
                // library's default resolution. These values come from conv.ActiveSettings, while
                // the compliance below comes from the per-type settings.
                var options = new Aspose.Words.Saving.PdfSaveOptions
                {
                    ImageCompression = Aspose.Words.Saving.PdfImageCompression.Jpeg
                };
                if ((conv.ActiveSettings.ActiveTypeSettings.ImageCleanupSettings as
                         CleanupSettings).ResampleDpiLowerLimit > 0)
                {
                    options.DownsampleOptions.Resolution =
                        (conv.ActiveSettings.ActiveTypeSettings.ImageCleanupSettings as
                             CleanupSettings).ResampleDpiLowerLimit;
                }

                options.UseHighQualityRendering = true;

                if (Path.GetExtension(srcFile)
                        .Equals(".txt", StringComparison.InvariantCultureIgnoreCase))
                {
                    // For plain text sources, use narrow margins of 0.2 inch
                    foreach (Aspose.Words.Section section in wDoc.Sections)
                    {
                        var pageSetup = section.PageSetup;
                        // Page setup is measured in points, so 0.2 inch × 72 = 14.4 points on each
                        // side.
                        pageSetup.TopMargin = 14.4;
                        pageSetup.RightMargin = 14.4;
                        pageSetup.BottomMargin = 14.4;
                        pageSetup.LeftMargin = 14.4;
                    }
                }

                var pdfSettings = convertTypeSettings.ActiveTypeSettings as PdfSettings;

                // At most one of the three compliance checks can match because they test the same
                // value. PDF/UA-1 also exports the document structure tree, and any other value
                // leaves compliance at the library default.
                if (pdfSettings != null &&
                    pdfSettings.PdfComplianceFormat == PdfComplianceFormats.PdfA1a)
                {
                    options.Compliance = Aspose.Words.Saving.PdfCompliance.PdfA1a;
                }

                if (pdfSettings != null &&
                    pdfSettings.PdfComplianceFormat == PdfComplianceFormats.PdfA1b)
                {
                    options.Compliance = Aspose.Words.Saving.PdfCompliance.PdfA1b;
                }

                if (pdfSettings != null &&
                    pdfSettings.PdfComplianceFormat == PdfComplianceFormats.PdfUA1)
                {
                    options.Compliance = Aspose.Words.Saving.PdfCompliance.PdfUa1;
                    options.ExportDocumentStructure = true;
                }

                // The PDF is always written under the .pdf extension, while destFile itself is
                // listed. For a PDF target the two are the same path; for TIF or JPEG the PDF is
                // only an intermediate.
                wDoc.Save(Path.ChangeExtension(destFile, ".pdf"), options);
                tempFiles.Add(destFile);

                if (convertTypeSettings.ConversionFormat == ConversionFormats.Pdf)
                {
                    // For a PDF target the saved PDF is reprocessed in place (source and
                    // destination identical, source not temporary) only when the export type is
                    // Abbyy with non-default export settings, or when image cleanup is configured.
                    // Otherwise the Words output stands as it is.
                    if ((!pdfSettings.PdfExportSettings.IsDefault &&
                         (pdfSettings.PdfExportSettings as PdfExportSettings).PdfExportType ==
                         PdfExportTypes.Abbyy) ||
                        !pdfSettings.ImageCleanupSettings.IsDefault)
                    {
                        tempFiles = ConvertPdf(destFile, destFile, convertTypeSettings,
                                               false, wfd, medium, docProcess);
                    }
                }

                // For TIF or JPEG the intermediate PDF is rendered to images. It is flagged as
                // temporary, so ConvertPdf deletes it unless it appears among its outputs.
                if (convertTypeSettings.ConversionFormat == ConversionFormats.Tif ||
                    convertTypeSettings.ConversionFormat == ConversionFormats.Jpeg)
                {
                    tempFiles = ConvertPdf(Path.ChangeExtension(destFile, ".pdf"), destFile,
                                           convertTypeSettings, true,
                                           wfd, medium, docProcess);
                }

                break;
            }

            return tempFiles;
        }
        catch (Exception ex)
        {
            // Every failure, nested ConvertPdf failures included, is rewrapped. The message says
            // TIF only for a TIF target and PDF for every other format.
            if (convertTypeSettings.ConversionFormat !=
                ConversionFormats.Tif)
            {
                throw new AsposeConversionException(
                    $"Error converting '{srcFile}' using ConvertWord (PDF) -- Message: {ex.Message}",
                    srcFile);
            }

            throw new AsposeConversionException(
                $"Error converting '{srcFile}' using ConvertWord (TIF) -- Message: {ex.Message}",
                srcFile);
        }
    }

    /// <summary>
    /// Renders a CAD drawing to a PDF page sized to A4 in pixels, then applies the same PDF, TIF
    /// and JPEG post-processing as the Words converter. With None the source is copied unchanged.
    /// </summary>
    private List<string> ConvertAsposeCad(string srcFile, string destFile,
                                          ConvertSettings conv,
                                          WorkflowDocument wfd, Medium medium,
                                          IDocumentProcess docProcess)
    {
        var extension = Path.GetExtension(srcFile).ToUpper().Replace(".", "");
        var convertTypeSettings = conv.GetConvertTypeSettings(
            System.Enum.Parse<SupportedFileFormats>(extension));

        var tempFiles = new List<string>();

        try
        {
            switch (convertTypeSettings.ConversionFormat)
            {
            case ConversionFormats.None:
                if (File.Exists(destFile))
                {
                    File.Delete(destFile);
                }

                File.Copy(srcFile, destFile);
                tempFiles.Add(destFile);
                break;
            default:
                var pdfSettings = convertTypeSettings.ActiveTypeSettings as PdfSettings;

                using (var cad = (Aspose.CAD.FileFormats.Cad.CadImage)Aspose.CAD.Image.Load(srcFile))
                {
                    // Rendering defaults to 300 DPI. Only a non-default cleanup profile with a
                    // positive lower DPI limit overrides it.
                    var dpi = 300;

                    if (convertTypeSettings.ActiveTypeSettings.ImageCleanupSettings is CleanupSettings
                        {
                            IsDefault: false
                        } cleanupSettings && cleanupSettings.ResampleDpiLowerLimit > 0)
                    {
                        dpi = cleanupSettings.ResampleDpiLowerLimit;
                    }

                    // 8.27 × 11.69 inches is A4. At 300 DPI this gives about 2481 × 3507 pixels,
                    // with the cast dropping any fraction.
                    var width = (int)(8.27 * dpi);
                    var height = (int)(11.69 * dpi);

                    _progress.Report(
                        new ProgressMessage(
                            $"Converting DWG with dimensions {width}x{height} pixels ({dpi} DPI)",
                            _processId, ProgressTypes.Obsolete));

                    // Set rasterization options for graphics rendering
                    var pdfOptions = new Aspose.CAD.ImageOptions.PdfOptions
                    {
                        VectorRasterizationOptions = new Aspose.CAD.ImageOptions.CadRasterizationOptions
                        {
                            AutomaticLayoutsScaling = false,
                            NoScaling = false, PageWidth = width, PageHeight = height,
                            DrawType = Aspose.CAD.FileFormats.Cad.CadDrawTypeMode.UseObjectColor,
                            BackgroundColor = Aspose.CAD.Color.White, GraphicsOptions =
                                                               new()
                                                               {
                                                                   TextRenderingHint =
                                                                       Aspose
                                                                          .CAD
                                                                          .TextRenderingHint
                                                                          .AntiAlias,
                                                                   SmoothingMode =
                                                                       Aspose
                                                                          .CAD
                                                                          .SmoothingMode
                                                                          .AntiAlias,
                                                                   InterpolationMode =
                                                                       Aspose
                                                                          .CAD
                                                                          .InterpolationMode
                                                                          .HighQualityBicubic
                                                               }
                        }
                    };

                    // Save Output
                    cad.Save(Path.ChangeExtension(destFile, ".pdf"), pdfOptions);
                    // As in the Words converter, destFile is listed while the drawing itself was
                    // saved under its .pdf sibling. The CadImage is disposed before any
                    // post-processing opens that PDF.
                    tempFiles.Add(destFile);
                }

                // The post-processing conditions match the Words converter: an in-place ConvertPdf
                // for an Abbyy export with non-default settings or for configured cleanup, and
                // rendering to images for TIF or JPEG.
                if (convertTypeSettings.ConversionFormat == ConversionFormats.Pdf)
                {
                    if ((!pdfSettings.PdfExportSettings.IsDefault &&
                         (pdfSettings.PdfExportSettings as PdfExportSettings).PdfExportType ==
                         PdfExportTypes.Abbyy) ||
                        !pdfSettings.ImageCleanupSettings.IsDefault)
                    {
                        tempFiles = ConvertPdf(destFile, destFile, convertTypeSettings,
                                               false, wfd, medium, docProcess);
                    }
                }

                if (convertTypeSettings.ConversionFormat == ConversionFormats.Tif ||
                    convertTypeSettings.ConversionFormat == ConversionFormats.Jpeg)
                {
                    tempFiles = ConvertPdf(Path.ChangeExtension(destFile, ".pdf"), destFile,
                                           convertTypeSettings, true,
                                           wfd, medium, docProcess);
                }

                break;
            }

            return tempFiles;
        }
        catch (Exception ex)
        {
            if (convertTypeSettings.ConversionFormat !=
                ConversionFormats.Tif)
            {
                throw new AsposeConversionException(
                    $"Error converting '{srcFile}' using ConvertCad (PDF) -- Message: {ex.Message}",
                    srcFile);
            }

            throw new AsposeConversionException(
                $"Error converting '{srcFile}' using ConvertWord (TIF) -- Message: {ex.Message}",
                srcFile);
        }
    }

    /// <summary>
    /// Converts a presentation with Aspose.Slides to PDF, sanitising the file at most once per
    /// medium first. It then post-processes like the other Office converters, with a special case
    /// for PDF/A-1a.
    /// </summary>
    private List<string> ConvertAsposeSlides(string srcFile, string destFile,
                                             ConvertSettings conv,
                                             WorkflowDocument wfd, Medium medium,
                                             IDocumentProcess docProcess)
    {
        var extension = Path.GetExtension(srcFile).ToUpper().Replace(".", "");
        var convertTypeSettings = conv.GetConvertTypeSettings(
            System.Enum.Parse<SupportedFileFormats>(extension));

        var tempFiles = new List<string>();

        try
        {
            switch (convertTypeSettings.ConversionFormat)
            {
            case ConversionFormats.None:
                if (File.Exists(destFile))
                {
                    File.Delete(destFile);
                }

                File.Copy(srcFile, destFile);
                tempFiles.Add(destFile);
                break;
            default:
                Aspose.Slides.Presentation? pp = null;

                // Sanitize file before opening
                var outputFileName = srcFile;
                if (!medium.IsSanitized)
                {
                    outputFileName = _fileSanitizer.SanitizePresentation(srcFile);
                    medium.IsSanitized = true;
                }

                pp = new Aspose.Slides.Presentation(outputFileName);

                if (string.IsNullOrWhiteSpace(pp.DocumentProperties.Title))
                {
                    pp.DocumentProperties.Title =
                        Path.GetFileNameWithoutExtension(wfd.OriginalFileName);
                }

                var pdfOptions = new Aspose.Slides.Export.PdfOptions();

                // JPEG quality defaults to 100 and otherwise comes from the compression settings'
                // MaxQuality. The byte cast keeps only the low eight bits, so values are expected
                // in the range 0–100.
                var quality = 100;
                if (convertTypeSettings.ActiveTypeSettings.CompressionSettings != null)
                {
                    quality = (convertTypeSettings.ActiveTypeSettings.CompressionSettings as
                                   CompressionSettings.BaseCompressionSettings).MaxQuality;
                }

                pdfOptions.JpegQuality = (byte)quality;
                pdfOptions.SaveMetafilesAsPng = true;
                pdfOptions.TextCompression = Aspose.Slides.Export.PdfTextCompression.Flate;
                var pdfSettings = convertTypeSettings.ActiveTypeSettings as PdfSettings;

                // Compliance is set on the Slides save options only for PDF/A-1b and PDF/UA.
                // PDF/A-1a is handled afterwards by ConvertPdf.
                if (pdfSettings?.PdfComplianceFormat == PdfComplianceFormats.PdfA1b)
                {
                    pdfOptions.Compliance = Aspose.Slides.Export.PdfCompliance.PdfA1b;
                }

                if (pdfSettings?.PdfComplianceFormat == PdfComplianceFormats.PdfUA1)
                {
                    pdfOptions.Compliance = Aspose.Slides.Export.PdfCompliance.PdfUa;
                }

                pp.Save(Path.ChangeExtension(destFile, ".pdf"),
                        Aspose.Slides.Export.SaveFormat.Pdf, pdfOptions);
                tempFiles.Add(destFile);

                // For PDF/A-1a the saved file goes through ConvertPdf in place with the source
                // marked temporary. ConvertPdf's Aspose branch applies the compliance conversion,
                // and because its output is the same path, the file is not deleted. Otherwise a
                // PDF target is reprocessed when its export settings are non-default and the
                // format is not PDF/UA-1, or when cleanup is configured.
                if (pdfSettings?.PdfComplianceFormat == PdfComplianceFormats.PdfA1a)
                {
                    tempFiles = ConvertPdf(destFile, destFile, convertTypeSettings, true,
                                           wfd, medium, docProcess);
                }
                else if (convertTypeSettings.ConversionFormat == ConversionFormats.Pdf &&
                         ((!pdfSettings.PdfExportSettings.IsDefault &&
                           pdfSettings.PdfComplianceFormat !=
                           PdfComplianceFormats.PdfUA1) ||
                          !pdfSettings.ImageCleanupSettings.IsDefault))
                {
                    tempFiles = ConvertPdf(destFile, destFile, convertTypeSettings,
                                           false, wfd, medium, docProcess);
                }

                if (convertTypeSettings.ConversionFormat == ConversionFormats.Tif ||
                    convertTypeSettings.ConversionFormat == ConversionFormats.Jpeg)
                {
                    tempFiles = ConvertPdf(Path.ChangeExtension(destFile, ".pdf"), destFile,
                                           convertTypeSettings, true,
                                           wfd, medium, docProcess);
                }

                // The presentation is disposed only after all post-processing on this path has
                // finished.
                pp.Dispose();
                break;
            }

            return tempFiles;
        }
        catch (Exception ex)
        {
            if (convertTypeSettings.ConversionFormat !=
                ConversionFormats.Tif)
            {
                throw new AsposeConversionException(
                    $"Error converting '{srcFile}' using ConvertPowerpoint (PDF) -- Message: {ex.Message}",
                    srcFile);
            }

            throw new AsposeConversionException(
                $"Error converting '{srcFile}' using ConvertPowerpoint (TIF) -- Message: {ex.Message}",
                srcFile);
        }
    }

    /// <summary>
    /// Converts a workbook into one PDF per visible, non-empty worksheet, or into a single merged
    /// PDF, then post-processes each file. Returns the produced paths and whether they should
    /// become separate child documents. A CSV target never reaches this method, because ConvertFile
    /// routes it to ConvertXlsToTxt.
    /// </summary>
    private (List<string> excelFiles, bool generateDocs) ConvertAsposeCells(string srcFile,
        string destFile,
        ConvertSettings conv, WorkflowDocument wfd, Medium medium, IDocumentProcess docProcess)
    {
        var extension = Path.GetExtension(srcFile).ToUpper().Replace(".", "");
        var convertTypeSettings = conv.GetConvertTypeSettings(
            System.Enum.Parse<SupportedFileFormats>(extension));

        // Null when the target is not PDF. The later comparisons with ActiveTypeSettings are
        // reference checks that hold when the active settings are this same PdfSettings instance.
        var pdfSettings = convertTypeSettings.ActiveTypeSettings as PdfSettings;

        try
        {
            var tempFiles = new List<string>();

            switch (convertTypeSettings.ConversionFormat)
            {
            case ConversionFormats.None:
                if (File.Exists(destFile))
                {
                    File.Delete(destFile);
                }

                File.Copy(srcFile, destFile);
                tempFiles.Add(destFile);
                break;
            default:
                Aspose.Cells.Workbook? wb = null;

                // Sanitize file for malicious content
                var outputFileName = srcFile;
                // Sanitised at most once per medium, as in the other Office converters.
                if (!medium.IsSanitized)
                {
                    outputFileName = _fileSanitizer.SanitizeWorkbook(srcFile);
                    medium.IsSanitized = true;
                }

                wb = new Aspose.Cells.Workbook(outputFileName);

                if (string.IsNullOrWhiteSpace(wb.BuiltInDocumentProperties.Title))
                {
                    wb.BuiltInDocumentProperties.Title =
                        Path.GetFileNameWithoutExtension(wfd.OriginalFileName);
                }

                var save = new Aspose.Cells.PdfSaveOptions();
                var quality = 100;
                if (convertTypeSettings.ActiveTypeSettings.CompressionSettings != null)
                {
                    quality = (convertTypeSettings.ActiveTypeSettings.CompressionSettings as
                                   CompressionSettings.BaseCompressionSettings).MaxQuality;
                }

                // Embedded images are resampled to the cleanup profile's lower DPI limit when it
                // is positive, else to 300 DPI. The quality is MaxQuality from the compression
                // settings, or 100 when there are none.
                var dpi = (convertTypeSettings.ActiveTypeSettings.ImageCleanupSettings as
                               CleanupSettings).ResampleDpiLowerLimit > 0
                        ? (convertTypeSettings.ActiveTypeSettings.ImageCleanupSettings as
                               CleanupSettings).ResampleDpiLowerLimit
                        : 300;
                save.SetImageResample(dpi, quality);

                if (convertTypeSettings.ActiveTypeSettings == pdfSettings &&
                    pdfSettings.PdfComplianceFormat == PdfComplianceFormats.PdfA1b)
                {
                    save.Compliance = Aspose.Cells.Rendering.PdfCompliance.PdfA1b;
                }

                // A PDF/UA-1 request is saved with PDF/A-1a compliance plus the structure tree.
                // PDF/A-1a itself is left to ConvertPdf after saving.
                if (convertTypeSettings.ActiveTypeSettings == pdfSettings &&
                    pdfSettings.PdfComplianceFormat == PdfComplianceFormats.PdfUA1)
                {
                    save.Compliance = Aspose.Cells.Rendering.PdfCompliance.PdfA1a;
                    save.ExportDocumentStructure = true;
                }

                // Find visible worksheets
                var sWorkbook = "||";
                var firstSheet = "";
                var firstSheetdIndex = 0;
                for (var i = 0; i < wb.Worksheets.Count; i++)
                {
                    if (wb.Worksheets[i].IsVisible == true)
                    {
                        sWorkbook += wb.Worksheets[i].Name + "||";
                        wb.Worksheets[i].IsVisible = string.IsNullOrEmpty(firstSheet);
                        if (string.IsNullOrEmpty(firstSheet))
                        {
                            firstSheet = wb.Worksheets[i].Name;
                            firstSheetdIndex = i;
                        }
                    }
                }

                // Second pass: each originally visible sheet is shown in turn and the previously
                // shown one hidden, so every save renders only the current sheet. Continuing the
                // example, A is already current at index 0; at index 2, C is shown, A is hidden
                // and C becomes current. Sheets hidden from the start, such as B, are never
                // exported.
                for (var i = 0; i < wb.Worksheets.Count; i++)
                {
                    if (sWorkbook.Contains("||" + wb.Worksheets[i].Name + "||"))
                    {
                        var sheet = wb.Worksheets[i];

                        // Make only the current sheet visible
                        sheet.IsVisible = true;
                        if (wb.Worksheets[i].Name != firstSheet)
                        {
                            wb.Worksheets[firstSheetdIndex].IsVisible = false;

                            firstSheet = sheet.Name;
                            firstSheetdIndex = i;
                        }

                        #region Remove blank PDF pages

                        // A sheet with no data rows and no shapes is skipped when its display
                        // range is missing or empty, unless it is the last sheet and nothing was
                        // produced so far; a workbook of empty sheets therefore still yields one
                        // file. The visibility swap above has already run, so a skipped sheet is
                        // hidden on the next iteration.
                        if (sheet.Cells.MaxDataRow == -1 && sheet.Shapes.Count == 0)
                        {
                            var rangeFrom001 = sheet.Cells.MaxDisplayRange;
                            // skip empty sheets unless really nothing was converted 
                            if (rangeFrom001 == null || !rangeFrom001.Cast<object>().Any())
                            {
                                if (i < wb.Worksheets.Count - 1 || tempFiles.Any())
                                {
                                    continue;
                                }
                            }
                        }

                        #endregion

                        if (convertTypeSettings.ActiveTypeSettings.ExcelAutofitColumns)
                        {
                            sheet.AutoFitColumns();
                        }

                        // Every scaling mode fits the sheet to one page wide; FitToPagesTall 0
                        // leaves the number of pages in height open.
                        if (convertTypeSettings.ActiveTypeSettings.ExcelScalingFormat !=
                            ConversionSettings.ScalingFormats.Disabled)
                        {
                            sheet.PageSetup.FitToPagesWide = 1;
                            sheet.PageSetup.FitToPagesTall = 0;

                            // The adaptive mode starts from A4 portrait, after optionally deleting
                            // blank columns, and measures the page scale the renderer would need.
                            // Below 0.75 it switches to landscape and below 0.5 to A3 landscape;
                            // both thresholds compare the scale measured in A4 portrait. Example:
                            // 0.6 gives A4 landscape, 0.4 gives A3 landscape.
                            if (convertTypeSettings.ActiveTypeSettings.ExcelScalingFormat ==
                                ConversionSettings.ScalingFormats.AdaptiveA3Landscape)
                            {
                                sheet.PageSetup.PaperSize = Aspose.Cells.PaperSizeType.PaperA4;
                                if (convertTypeSettings.ActiveTypeSettings
                                        .ExcelDeleteBlankColumns)
                                {
                                    sheet.Cells.DeleteBlankColumns();
                                }

                                sheet.PageSetup.Orientation = Aspose.Cells.PageOrientationType.Portrait;

                                #region Scaling code

                                var renderer = new Aspose.Cells.Rendering.SheetRender(sheet,
                                    new Aspose.Cells.Rendering.ImageOrPrintOptions());
                                var scale = renderer.PageScale;
                                if (scale < 0.75)
                                {
                                    sheet.PageSetup.Orientation = Aspose.Cells.PageOrientationType.Landscape;

                                    if (scale < 0.5)
                                    {
                                        sheet.PageSetup.PaperSize = Aspose.Cells.PaperSizeType.PaperA3;
                                        sheet.PageSetup.Orientation = Aspose.Cells.PageOrientationType.Landscape;

                                        // ExcelThrowErrorBelowA3Scale is a percentage, and 0
                                        // disables the check. The sheet is measured again on A3
                                        // landscape: with a limit of 30, a new scale of 0.25 (25
                                        // %) throws.
                                        if (convertTypeSettings.ActiveTypeSettings
                                                .ExcelThrowErrorBelowA3Scale != 0 &&
                                            (renderer =
                                                 new Aspose.Cells.Rendering.SheetRender(sheet,
                                                     new Aspose.Cells.Rendering
                                                        .ImageOrPrintOptions())).PageScale *
                                            100 < convertTypeSettings.ActiveTypeSettings
                                               .ExcelThrowErrorBelowA3Scale)
                                        {
                                            throw new Exception(
                                                "Excel conversion exceeds min allowed scaling on A3 papersize: " +
                                                (renderer.PageScale * 100) + "%");
                                        }
                                    }
                                }

                                #endregion
                            }
                            else
                            {
                                // Other scaling modes use the paper size from
                                // ScalingFormatAsposeCells, always in landscape.
                                sheet.PageSetup.PaperSize =
                                    convertTypeSettings.ActiveTypeSettings
                                       .ScalingFormatAsposeCells;
                                sheet.PageSetup.Orientation = Aspose.Cells.PageOrientationType.Landscape;
                            }
                        }

                        // When the workbook has more than one worksheet (hidden ones count), each
                        // file name gains the sheet name and index, so "book_c.pdf" with sheet
                        // "Sales" at index 2 becomes "book_c_Sales_2.pdf". A single-sheet workbook
                        // writes destFile itself.
                        var sSheetFile = "";
                        if (wb.Worksheets.Count > 1)
                        {
                            sSheetFile =
                                destFile.Replace(Path.GetFileName(destFile),
                                                 Path
                                                    .GetFileNameWithoutExtension(
                                                         destFile) +
                                                 "_" + sheet.Name + "_" + i +
                                                 Path.GetExtension(destFile));
                        }
                        else
                        {
                            sSheetFile = destFile;
                        }

                        // Only the current sheet is visible, so this saves that sheet alone, under
                        // the .pdf sibling of sSheetFile.
                        wb.Save(Path.ChangeExtension(sSheetFile, ".pdf"), save);

                        var deleteSheet = false;
                        using (var pdfDoc = new Document(Path.ChangeExtension(sSheetFile,
                                                  ".pdf")))
                        {
                            // The page limit is checked before blank pages are removed; a limit of
                            // 0 or less disables it.
                            if (convertTypeSettings.ActiveTypeSettings
                                    .ExcelThrowErrorOnMaxPages > 0 &&
                                pdfDoc.Pages.Count >
                                convertTypeSettings.ActiveTypeSettings
                                   .ExcelThrowErrorOnMaxPages)
                            {
                                throw new Exception(
                                    "Excel conversion exceeds max allowed amount of pdf pages");
                            }

                            // Pages reported blank by the detector are deleted from the back, so
                            // earlier deletions do not shift later indexes. PageIndex is
                            // zero-based and Pages is one-based, so indexes 4 and 1 delete page 5
                            // and then page 2.
                            var bpf = new Removal.BlankPageDetectorPdf(_progress, _processId,
                                _ct);
                            var alternatives = bpf.Execute(
                                    new WorkflowDocument(Path.ChangeExtension(sSheetFile,
                                                             ".pdf"),
                                                         new Medium(Path
                                                                   .ChangeExtension(sSheetFile,
                                                                              ".pdf"))))
                               .OrderByDescending(p => p.PageIndex);

                            foreach (var alternative in alternatives)
                            {
                                pdfDoc.Pages.Delete(alternative.PageIndex + 1);
                            }

                            // The cleaned PDF is saved even when no page is left. An empty result
                            // is deleted only after the using block has released the file, and it
                            // is not listed.
                            deleteSheet = pdfDoc.Pages.Count == 0;
                            pdfDoc.Save(Path.ChangeExtension(sSheetFile, ".pdf"));

                            if (!deleteSheet)
                            {
                                tempFiles.Add(sSheetFile);
                            }
                        }

                        if (deleteSheet)
                        {
                            File.Delete(Path.ChangeExtension(sSheetFile, ".pdf"));
                        }
                    }
                }

                // The workbook is disposed on the success path once every sheet has been saved.
                wb.Dispose();
                break;
            }

            // Merging appends the pages of every further sheet PDF to the first one. The result is
            // saved under the source name with ".pdf" ("book.xlsx" becomes "book.pdf"), and
            // tempFiles then holds only that name with the target extension. The appended documents
            // are disposed only after the merged file is saved.
            var unchangedFiles = new List<Document>();
            if (convertTypeSettings.ActiveTypeSettings.ExcelMergeSheets)
            {
                // tempFiles[0] requires at least one sheet PDF to exist when merging is on. The
                // separate sheet PDFs are not deleted here.
                using (Document doc = new(Path.ChangeExtension(tempFiles[0], ".pdf")))
                {
                    for (int i = 1; i < tempFiles.Count; i++)
                    {
                        var current = new Document(Path.ChangeExtension(tempFiles[i], ".pdf"));
                        doc.Pages.Add(current.Pages);

                        unchangedFiles.Add(current);
                    }

                    doc.Save(Path.ChangeExtension(srcFile, ".pdf"));
                    tempFiles.Clear();

                    tempFiles.Add(Path.ChangeExtension(srcFile, Path.GetExtension(destFile)));
                }

                unchangedFiles.ForEach(p => p.Dispose());
            }

            // files collects the final outputs. Each entry of tempFiles is post-processed
            // according to the target and the compliance format.
            List<string> files = new();

            foreach (var tempFile in tempFiles)
            {
                // PDF/A-1a outputs come only from ConvertPdf, run in place with the source marked
                // temporary, as for presentations.
                if (convertTypeSettings.ActiveTypeSettings == pdfSettings &&
                    pdfSettings.PdfComplianceFormat == PdfComplianceFormats.PdfA1a)
                {
                    files.AddRange(ConvertPdf(tempFile, tempFile, convertTypeSettings,
                                              true, wfd, medium, docProcess));
                }
                else if (convertTypeSettings.ConversionFormat == ConversionFormats.Pdf &&
                         pdfSettings.PdfComplianceFormat !=
                         PdfComplianceFormats.PdfUA1)
                {
                    if (!pdfSettings.PdfExportSettings.IsDefault ||
                        !pdfSettings.ImageCleanupSettings.IsDefault)
                    {
                        files.AddRange(ConvertPdf(tempFile, tempFile,
                                                  convertTypeSettings, false, wfd,
                                                  medium, docProcess));
                    }
                }

                // For TIF or JPEG, the sheet's .pdf sibling is rendered to images and deleted
                // afterwards unless it is among the outputs.
                if (convertTypeSettings.ConversionFormat == ConversionFormats.Tif ||
                    convertTypeSettings.ConversionFormat == ConversionFormats.Jpeg)
                {
                    files.AddRange(ConvertPdf(Path.ChangeExtension(tempFile, ".pdf"), tempFile,
                                              convertTypeSettings, true,
                                              wfd, medium, docProcess));
                }

                // A plain PDF result is added here unless the target is PDF/A-1a or Abbyy export,
                // whose outputs come from ConvertPdf above, or ConvertPdf already returned it.
                if (convertTypeSettings.ConversionFormat == ConversionFormats.Pdf &&
                    pdfSettings.PdfComplianceFormat !=
                    PdfComplianceFormats.PdfA1a &&
                    (pdfSettings.PdfExportSettings as PdfExportSettings).PdfExportType !=
                    PdfExportTypes.Abbyy &&
                    !files.Contains(tempFile))
                {
                    files.Add(tempFile);
                }
            }

            // Child documents are requested only when more than one file resulted and
            // ExcelCreateSubDocuments is on. ConvertFile copies this value into the document's
            // ExecuteSeparateChildren flag.
            return (files, files.Count > 1 && convertTypeSettings.ActiveTypeSettings.ExcelCreateSubDocuments);
        }
        catch (Exception ex)
        {
            if (convertTypeSettings.ConversionFormat !=
                ConversionFormats.Tif)
            {
                throw new AsposeConversionException(
                    $"Error converting '{srcFile}' using ConvertExcel (PDF) -- Message: {ex.Message}",
                    srcFile);
            }

            throw new AsposeConversionException(
                $"Error converting '{srcFile}' using ConvertExcel (TIF) -- Message: {ex.Message}",
                srcFile);
        }
    }

    /// <summary>
    /// A page counts as blank only when it has neither content operators nor annotations.
    /// </summary>
    private bool IsPageBlank(Page page)
    {
        return !(page.Contents.Count > 0 || page.Annotations.Count > 0);
    }

    /// <summary>
    /// Decides which PDF settings apply to a PDF source, then runs ConvertPdf with them.
    /// hasOnlyPdfConvert is true when none of the four PDF formats is selected, and
    /// hasAllPdfConvert when all four are. If the protected, signed and text variants all equal the
    /// PDF settings and the selection is all or none, the PDF settings are used directly. Otherwise
    /// the file is classified by probing.
    /// </summary>
    private List<string> ConvertAsposePdfInitial(string srcFile, string destFile,
                                                 ConvertSettings conv,
                                                 WorkflowDocument doc,
                                                 Medium medium,
                                                 IDocumentProcess docProcess)
    {
        List<string> tempFiles = new();

        ConvertTypeSettings? convertTypeSettings = null;
        var pdfEncrypted = conv.GetConvertTypeSettings(SupportedFileFormats.PDFProtected);
        var pdfSigned = conv.GetConvertTypeSettings(SupportedFileFormats.PDFSigned);
        var pdfTextImages = conv.GetConvertTypeSettings(SupportedFileFormats.PDFText);
        var pdfSettings = conv.GetConvertTypeSettings(SupportedFileFormats.PDF);

        var hasOnlyPdfConvert =
            !conv.SelectedFileFormats.Contains(SupportedFileFormats
                                                  .PDFText) &&
            !conv.SelectedFileFormats.Contains(SupportedFileFormats
                                                  .PDFSigned) &&
            !conv.SelectedFileFormats.Contains(SupportedFileFormats
                                                  .PDFProtected) &&
            !conv.SelectedFileFormats.Contains(SupportedFileFormats
                                                  .PDF);
        var hasAllPdfConvert =
            conv.SelectedFileFormats.Contains(SupportedFileFormats
                                                 .PDFText) &&
            conv.SelectedFileFormats.Contains(SupportedFileFormats.PDFSigned) &&
            conv.SelectedFileFormats.Contains(SupportedFileFormats
                                                 .PDFProtected) &&
            conv.SelectedFileFormats.Contains(SupportedFileFormats.PDF);

        var allPdfConvertUsingSameSettings = pdfEncrypted.Equals(pdfSettings) &&
                                             pdfSigned.Equals(pdfSettings) &&
                                             pdfTextImages.Equals(pdfSettings);

        if (!allPdfConvertUsingSameSettings || !(hasAllPdfConvert || hasOnlyPdfConvert))
        {
            // The probing order sets precedence: encrypted first, then signed, then
            // image-and-text, then plain PDF, each only if that format is selected and no earlier
            // rule matched. Example: with PDF and PDFSigned selected and different settings, a
            // signed but unencrypted file gets the PDFSigned settings.
            if (conv.SelectedFileFormats.Contains(SupportedFileFormats
                                                     .PDFProtected) &&
                PdfAnalyzer.IsPdfEncrypted(srcFile))
            {
                convertTypeSettings =
                    conv.GetConvertTypeSettings(SupportedFileFormats.PDFProtected);
            }

            if (conv.SelectedFileFormats.Contains(SupportedFileFormats
                                                     .PDFSigned) &&
                convertTypeSettings == null && PdfAnalyzer.IsPdfSigned(srcFile))
            {
                convertTypeSettings = conv.GetConvertTypeSettings(SupportedFileFormats.PDFSigned);
            }

            if (conv.SelectedFileFormats.Contains(SupportedFileFormats
                                                     .PDFText) &&
                convertTypeSettings == null && PdfAnalyzer.IsPdfImageAndText(srcFile))
            {
                convertTypeSettings =
                    conv.GetConvertTypeSettings(SupportedFileFormats.PDFText);
            }

            if (conv.SelectedFileFormats.Contains(SupportedFileFormats.PDF) &&
                convertTypeSettings == null)
            {
                convertTypeSettings = conv.GetConvertTypeSettings(SupportedFileFormats.PDF);
            }

            // No selected format applies, so the source is returned unchanged and nothing is
            // converted.
            if (convertTypeSettings == null)
            {
                tempFiles.Add(srcFile);
                return tempFiles;
            }
        }
        else
        {
            // the case when convert pdf is running with already defaulted settings
            convertTypeSettings = conv.GetConvertTypeSettings(SupportedFileFormats.PDF);

            // An all-or-none selection with identical settings still requires PDF itself to be
            // selected. With nothing selected, the source passes through unchanged.
            if (!conv.SelectedFileFormats.Contains(SupportedFileFormats.PDF))
            {
                tempFiles.Add(srcFile);
                return tempFiles;
            }
        }

        // Every medium of the document is marked as not generated before the conversion. The
        // private ConvertFile overload sets the flag again afterwards.
        foreach (var m in doc.Media)
        {
            m.IsGenerated = false;
        }

        // The original PDF is not marked temporary, so ConvertPdf never deletes it.
        return ConvertPdf(srcFile, destFile, convertTypeSettings, false, doc, medium, docProcess);
    }

    #region external process event handling

    /// <summary>
    /// Each non-empty output line becomes a progress message carrying a ConversionException with
    /// that line and an empty file name.
    /// </summary>
    private void process_OutputDataReceived(object sender, DataReceivedEventArgs e)
    {
        if (!string.IsNullOrEmpty(e.Data))
        {
            _progress.Report(new ProgressMessage(e.Data,
                                                 new ConversionException(e.Data, ""), false));
        }
    }

    /// <summary>
    /// Handles the error stream the same way as standard output.
    /// </summary>
    private void process_ErrorDataReceived(object sender, DataReceivedEventArgs e)
    {
        if (!string.IsNullOrEmpty(e.Data))
        {
            _progress.Report(new ProgressMessage(e.Data,
                                                 new ConversionException(e.Data, ""), false));
        }
    }

    #endregion

    /// <summary>
    /// Converts a PDF, or passes it through, according to one per-type settings object and returns
    /// the produced paths. For TIF and JPEG it renders pages, optionally through ConvertImage for
    /// cleanup and compression. For PDF it cleans, optimises, applies compliance or runs the Abbyy
    /// export. When isSrcTemp is set, the source is deleted at the end unless it is itself among
    /// the outputs, which is how in-place calls keep their file.
    /// </summary>
    private List<string> ConvertPdf(string srcFile, string destFile,
                                    ConvertTypeSettings settings,
                                    bool isSrcTemp,
                                    WorkflowDocument wfd, Medium medium,
                                    IDocumentProcess docProcess)
    {
        var tempFiles = new List<string>();

        // Each branch appends to tempFiles. A conversion format without a case here returns an
        // empty list.
        switch (settings.ConversionFormat)
        {
        case ConversionFormats.None:
            // Copying is skipped when source and destination are the same path, so an in-place
            // call just lists the file.
            if (!destFile.Equals(srcFile))
            {
                if (File.Exists(destFile))
                {
                    File.Delete(destFile);
                }

                File.Copy(srcFile, destFile);
            }

            tempFiles.Add(destFile);
            break;
        case ConversionFormats.Script:
            // The script decides its own output path; destFile is not used in this branch.
            var output = ProcessScript(settings, srcFile, docProcess);

            tempFiles.Add(output);
            break;
        case ConversionFormats.Tif:

            var tifSettings = settings.ActiveTypeSettings as ConversionSettings.TifSettings;
            var cleanupSettings =
                tifSettings.ImageCleanupSettings as CleanupSettings;
            var tifCompressionSettings =
                tifSettings.CompressionSettings as
                    CompressionSettings.TifCompressionSettings;

            #region Aspose pdf to tif

            try
            {
                Document? pdfDocument = null;

                // Each configured password is tried in order, and the first one that opens the
                // file is used. If every password is rejected, the last InvalidPasswordException
                // is rethrown. Any other exception stops the loop at once.
                for (int i = 0; i < settings.ActiveTypeSettings.PdfPassWords.Count; i++)
                {
                    try
                    {
                        pdfDocument = new Document(srcFile,
                                                   settings.ActiveTypeSettings.PdfPassWords[
                                                       i]);
                        break;
                    }
                    catch (Aspose.Pdf.InvalidPasswordException)
                    {
                        if (i == settings.ActiveTypeSettings.PdfPassWords.Count - 1)
                        {
                            throw;
                        }
                    }
                }

                // Pages are rendered at 300 DPI unless a non-default cleanup profile sets a
                // positive lower limit.
                var resolution = new Resolution(cleanupSettings.IsDefault ||
                                                cleanupSettings.ResampleDpiLowerLimit == 0
                                                    ? 300
                                                    : cleanupSettings.ResampleDpiLowerLimit);
                // Blank pages are kept, so the TIFF has one frame for each PDF page.
                var setting = new TiffSettings
                {
                    SkipBlankPages = false
                };
                var imageDevice = new TiffDevice(resolution, setting);

                // With cleanup or compression configured, the pages go to "<source>.temp" first;
                // otherwise the TIFF is written straight to destFile. A failed render is retried
                // once, and a second failure propagates.
                if (!cleanupSettings.IsDefault || !tifCompressionSettings.IsDefault)
                {
                    _progress.Report(
                        new ProgressMessage(
                            $"Converting {Path.GetFileName(srcFile)} to {Path.GetFileName(srcFile + ".temp")}",
                            _processId, ProgressTypes.Obsolete));
                    try
                    {
                        imageDevice.Process(pdfDocument, srcFile + ".temp");
                    }
                    catch (Exception)
                    {
                        imageDevice.Process(pdfDocument, srcFile + ".temp");
                    }

                }
                else
                {
                    _progress.Report(
                        new ProgressMessage(
                            $"Converting {Path.GetFileName(srcFile)} to {Path.GetFileName(destFile)}",
                            _processId, ProgressTypes.Obsolete));
                    imageDevice.Process(pdfDocument, destFile);
                    tempFiles.Add(destFile);
                }
                pdfDocument.Dispose();

                // ConvertImage receives the temp file marked as temporary, so it removes it after
                // writing. A destination of "book_c.tif" therefore yields "book_c_ct.tif".
                if (!cleanupSettings.IsDefault || !tifCompressionSettings.IsDefault)
                {
                    tempFiles.AddRange(ConvertImage(srcFile + ".temp", destFile, settings,
                                                    true,
                                                    wfd, docProcess));
                }
            }
            catch (EmptyDocumentException)
            {
                // An all-blank document is rethrown unchanged so Execute can drop the medium.
                // Every other failure is rewrapped with the TIF tag.
                throw;
            }
            catch (Exception e)
            {
                throw new AsposeConversionException(
                    $"Error converting '{srcFile}' using ConvertPdf (TIF) -- Message: {e.Message}",
                    srcFile);
            }

            #endregion

            break;
        case ConversionFormats.Jpeg:
            var jpgSettings =
                settings.ActiveTypeSettings as ConversionSettings.JpegSettings;
            var jpegCompressionSettings =
                jpgSettings.CompressionSettings as
                    CompressionSettings.JpegCompressionSettings;
            var cleanupSettings2 =
                jpgSettings.ImageCleanupSettings as CleanupSettings;

            #region Aspose pdf to jpeg

            try
            {
                Document? pdfDocument = null;
                for (int i = 0; i < settings.ActiveTypeSettings.PdfPassWords.Count; i++)
                {
                    try
                    {
                        pdfDocument = new Document(srcFile,
                                                   settings.ActiveTypeSettings.PdfPassWords[
                                                       i]);
                        break;
                    }
                    catch (Aspose.Pdf.InvalidPasswordException)
                    {
                        if (i == settings.ActiveTypeSettings.PdfPassWords.Count - 1)
                        {
                            throw;
                        }
                    }
                }

                // Flattening form fields is attempted and any failure ignored; rendering then uses
                // the document as loaded.
                try
                {
                    pdfDocument.Flatten();
                }
                catch (Exception)
                {
                }

                var jpgFiles = new List<string>();
                // Pages are numbered from 1, so a three-page document with destination
                // "book_c.jpg" produces "book_c_1.jpg" to "book_c_3.jpg" in the destination
                // folder.
                for (int i = 1; i <= pdfDocument.Pages.Count; i++)
                {
                    var newName = Path.Combine(Path.GetDirectoryName(destFile),
                                               $"{Path.GetFileNameWithoutExtension(destFile)}_{i}.jpg");

                    using (var stream = new FileStream(newName, FileMode.Create))
                    {
                        // The resolution follows the same 300 DPI rule as for TIF, and the device
                        // quality is the compression settings' MaxQuality.
                        var resolution = new Resolution(cleanupSettings2.IsDefault ||
                                                        cleanupSettings2
                                                           .ResampleDpiLowerLimit == 0
                                                            ? 300
                                                            : cleanupSettings2
                                                               .ResampleDpiLowerLimit);
                        var imageDevice =
                            new JpegDevice(resolution, jpegCompressionSettings.MaxQuality);

                        //  Convert a particular page and save the image to stream
                        if (cleanupSettings2.IsDefault && jpegCompressionSettings.IsDefault)
                        {
                            // In this branch the rendered JPEG is final and is listed. The else
                            // branch keeps the file only as input for the cleanup pass below.
                            _progress.Report(
                                new ProgressMessage(
                                    $"Converting {Path.GetFileName(srcFile)} to {Path.GetFileName(newName)}",
                                    _processId, ProgressTypes.Obsolete));
                            imageDevice.Process(pdfDocument.Pages[i], stream);
                            tempFiles.Add(newName);
                        }
                        else
                        {
                            _progress.Report(
                                new ProgressMessage(
                                    $"Converting {Path.GetFileName(srcFile)} to {Path.GetFileName(newName + ".temp")}",
                                    _processId, ProgressTypes.Obsolete));
                            imageDevice.Process(pdfDocument.Pages[i], stream);
                            jpgFiles.Add(newName);
                        }

                        // The page file is closed and its using block ends before ConvertImage
                        // reads it and later deletes it.
                        stream.Close();
                    }

                    // ConvertImage writes "<page>_ct.jpg", for example "book_c_2_ct.jpg", and
                    // deletes the uncleaned page because it is passed as temporary.
                    if (!cleanupSettings2.IsDefault || !jpegCompressionSettings.IsDefault)
                    {
                        tempFiles.AddRange(ConvertImage(newName, newName, settings, true,
                                                        wfd,
                                                        docProcess));
                    }
                }

                pdfDocument.Dispose();
            }
            catch (EmptyDocumentException)
            {
                // As in the TIF branch, blank-document exceptions pass through untouched.
                throw;
            }
            catch (Exception e)
            {
                throw new AsposeConversionException(
                    $"Error converting '{srcFile}' using ConvertPdf (JPEG) -- Message: {e.Message}",
                    srcFile);
            }

            #endregion

            break;
        case ConversionFormats.Pdf:

            // The export type in these settings selects Aspose or Abbyy processing, and the
            // cleanup profile decides whether pages are rebuilt from images.
            var pdfSettings =
                settings.ActiveTypeSettings as ConversionSettings.PdfSettings;
            var pdfExportSettings =
                pdfSettings.PdfExportSettings as PdfExportSettings;
            var cleanupSettings3 =
                pdfSettings.ImageCleanupSettings as CleanupSettings;

            #region abbyy Recognition and end result (convert)

            try
            {
                // A cleanup profile that uses the CommandLine process takes over completely.
                // ImageCleaner's list-based cleanup produces the outputs, and the export type is
                // not consulted.
                if (!cleanupSettings3.IsDefault &&
                    cleanupSettings3.CleanupProcess ==
                    CleanupProcess.CommandLine)
                {
                    // old method
                    tempFiles.AddRange(
                        new ImageCleaner(_progress, _processId, _ct).PerformCleanup(
                            new List<string>
                            {
                                srcFile
                            }, cleanupSettings3));
                }
                else
                {
                    switch (pdfExportSettings.PdfExportType)
                    {
                    case PdfExportTypes.Aspose:

                        var destinationDocument = (Document)null;
                        // With cleanup configured, a new document is built from cleaned page
                        // images. Otherwise the source is opened and edited directly.
                        if (!cleanupSettings3.IsDefault)
                        {
                            destinationDocument = new Document();
                            using (PdfConverter converter = new PdfConverter())
                            {
                                converter.BindPdf(srcFile);

                                // Pages are converted one at a time to TIFF images held in memory,
                                // and cancellation is checked before each page.
                                for (int pageIndex = 1;
                                     pageIndex <= converter.PageCount;
                                     pageIndex++)
                                {
                                    _ct.ThrowIfCancellationRequested();
                                    // Set the page number to be converted
                                    converter.StartPage = pageIndex;
                                    converter.EndPage = pageIndex;
                                    // Perform the conversion
                                    converter.DoConvert();
                                    MemoryStream ms = new MemoryStream();
                                    converter.GetNextImage(ms, Aspose.Pdf.Drawing.ImageFormat.Tiff);
                                    ms.Position = 0;
                                    // ProcessImageStream applies the cleanup to the page image and
                                    // reports whether the result is 1-bit. The stream position is
                                    // reset before each consumer reads it.
                                    bool isBw = ProcessImageStream(cleanupSettings3,
                                                                   pdfExportSettings, ms,
                                                                   1,
                                                                   converter.PageCount,
                                                                   pageIndex, 0);
                                    ms.Position = 0;
                                    // SkiaSharp decodes the image only to get its pixel size. The
                                    // new page has zero margins and takes the bitmap's width and
                                    // height as its size, so a 2480 × 3508 pixel image gives a
                                    // 2480 × 3508 point page.
                                    using (SkiaSharp.SKBitmap bitmap = SkiaSharp.SKBitmap.Decode(ms))
                                    {
                                        ms.Position = 0;
                                        Page page = destinationDocument.Pages.Add();
                                        page.PageInfo.Margin.Bottom = 0;
                                        page.PageInfo.Margin.Top = 0;
                                        page.PageInfo.Margin.Left = 0;
                                        page.PageInfo.Margin.Right = 0;

                                        Aspose.Pdf.Image nImage = new Aspose.Pdf.Image();
                                        page.Paragraphs.Add(nImage);
                                        // The page image refers to ms, which stays referenced
                                        // until the document is saved.
                                        nImage.ImageStream = ms;
                                        nImage.IsBlackWhite = isBw;
                                        page.PageInfo.Height = bitmap.Height;
                                        page.PageInfo.Width = bitmap.Width;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Without cleanup the source itself is opened, using the same password
                            // loop as the TIF branch.
                            for (int i = 0; i < settings.ActiveTypeSettings.PdfPassWords.Count; i++)
                            {
                                try
                                {
                                    destinationDocument = new Document(srcFile,
                                                       settings.ActiveTypeSettings
                                                          .PdfPassWords[i]);
                                    break;
                                }
                                catch (Aspose.Pdf.InvalidPasswordException)
                                {
                                    if (i == settings.ActiveTypeSettings.PdfPassWords.Count - 1)
                                    {
                                        throw;
                                    }
                                }
                            }

                            // Any form type other than Standard throws, and the catch below wraps
                            // that as a conversion error.
                            if (destinationDocument.Form.Type != Aspose.Pdf.Forms.FormType.Standard)
                            {
                                throw new Exception("XFA based pdfs are not supported");
                            }

                            // Flatten failures are ignored, as in the JPEG branch.
                            try
                            {
                                destinationDocument.Flatten();
                            }
                            catch (Exception)
                            {
                            }

                        }

                        // Resources are optimised only when no compliance target is set and the
                        // document is not already PDF/A. Duplicate content and streams are shared,
                        // unused objects and streams are removed, and images are recompressed at
                        // quality 75.
                        if (pdfSettings.PdfComplianceFormat ==
                            PdfComplianceFormats.None && !destinationDocument.IsPdfaCompliant)
                        {
                            var options = new OptimizationOptions
                            {
                                AllowReusePageContent = true,
                                LinkDuplcateStreams = true,
                                RemoveUnusedObjects = true,
                                RemoveUnusedStreams = true,
                                ImageCompressionOptions =
                               {
                                   ImageQuality = 75, CompressImages = true
                               }
                            };
                            destinationDocument.OptimizeResources(options);
                        }

                        // The compliance conversion logs to "<source>.xml" and deletes offending
                        // objects. A failed validation is only reported with the log text; the
                        // document is still saved.
                        if (pdfSettings.PdfComplianceFormat != PdfComplianceFormats.None)
                        {
                            bool validation = destinationDocument.Convert(
                                Path.ChangeExtension(srcFile, ".xml"),
                                ((pdfSettings.PdfExportSettings as
                                     PdfExportSettings).PdfExportTypeSettings as
                                    PdfExportTypeStandardSettings).PdfComplianceFormatAspose,
                                Aspose.Pdf.ConvertErrorAction.Delete
                            );

                            if (!validation)
                            {
                                _progress.Report(new ProgressMessage(
                                    $"Document {srcFile} could not be converted to {((pdfSettings.PdfExportSettings as PdfExportSettings).PdfExportTypeSettings as PdfExportTypeStandardSettings).PdfComplianceFormatAspose.ToString()}.\r\n\r\nValidation: {System.IO.File.ReadAllText(Path.ChangeExtension(srcFile, ".xml"))}",
                                    _processId, ProgressTypes.Error));
                            }
                        }

                        // The document is decrypted before saving, so a source opened with a
                        // password is written without encryption.
                        destinationDocument.Decrypt();
                        destinationDocument.Save(destFile);
                        destinationDocument.Dispose();
                        tempFiles.Add(destFile);
                        break;

                    case PdfExportTypes.Abbyy:

                        // The Abbyy export works on a Medium. The workflow document's own medium
                        // is used if one has exactly this file name (case-sensitive); otherwise a
                        // new medium and workflow document are wrapped around the file. The
                        // medium's FileName is read after the export and listed.
                        medium = wfd.Media.FirstOrDefault(p =>
                                                              p.FileName.Equals(srcFile));
                        if (medium == null)
                        {
                            medium = new(srcFile);
                            var newWfd = new WorkflowDocument(srcFile, medium);
                            ConvertAbbyyPdfSingle(newWfd.Media[0], pdfExportSettings, newWfd,
                                                  docProcess);
                        }
                        else
                        {
                            ConvertAbbyyPdfSingle(medium, pdfExportSettings, wfd, docProcess);
                        }

                        tempFiles.Add(medium.FileName);
                        break;
                    }
                }
            }
            catch (EmptyDocumentException)
            {
                // Blank-document exceptions are rethrown unchanged. Other errors are wrapped with
                // the PDF tag.
                throw;
            }
            catch (Exception e)
            {
                throw new AsposeConversionException(
                    $"Error converting '{srcFile}' using ConvertPdf(PDF) -- Message: {e.Message}",
                    srcFile);
            }

            #endregion

            break;
        }


        // The temporary source is deleted last, so every branch above could still read it. An
        // in-place call whose output is the source keeps the file.
        if (isSrcTemp && !tempFiles.Contains(srcFile))
        {
            File.Delete(srcFile);
        }

        return tempFiles;
    }

    /// <summary>
    /// Optionally cleans one page image held in a TIFF stream and returns whether the resulting
    /// image has a bit depth of 1. iCnt, iPage and pageCount only shape the progress text.
    /// </summary>
    private bool ProcessImageStream(CleanupSettings cleanupSettings,
                                    PdfExportSettings compPdf,
                                    MemoryStream stream, int iCnt, int pageCount, int iPage,
                                    int iStart)
    {
        bool bw = true;

        var magickReadSettings = new MagickReadSettings
        {
            Format = MagickFormat.Tif
        };

        stream.Position = 0;
        if (!cleanupSettings.IsDefault)
        {
            _progress.Report(
                new ProgressMessage($"P{iCnt}: Starting image cleanup on page {iPage} of {pageCount}",
                                    _processId, ProgressTypes.Obsolete));
            var imgCleaner = new ImageCleaner(_progress, _processId, _ct);
            using (var image = new MagickImage(stream, magickReadSettings))
            {
                // With cleanup configured, the image is cleaned and written back into the same
                // stream as TIFF. Without cleanup, the stream is only read to find the bit depth.
                image.Format = MagickFormat.Tif;
                imgCleaner.PerformCleanup(cleanupSettings, image);

                bw = image.Depth == 1;
                image.Write(stream);
            }
        }
        else
        {
            using (var image = new MagickImage(stream, magickReadSettings))
            {
                bw = image.Depth == 1;
            }
        }

        // Cancellation is checked after each page image, so a cancelled run stops between pages.
        _ct.ThrowIfCancellationRequested();

        return bw;
    }

    /// <summary>
    /// Maps the Abbyy settings stored in the PDF export settings onto the engine's export settings
    /// and runs the export for one medium. The lock serialises exports within one converter
    /// instance, and each call gets a fresh service from AbbyyEngineServiceFactory. The normal and
    /// large-image variants of scenario, quality, resolution and picture formats are mapped
    /// separately.
    /// </summary>
    private void ConvertAbbyyPdfSingle(Medium medium,
                                       PdfExportSettings pdfExportSettings,
                                       WorkflowDocument wfd,
                                       IDocumentProcess docProcess)
    {
        lock (_lockThread)
        {
            var exportTypeSettings =
                pdfExportSettings.PdfExportTypeSettings as PdfExportTypeAbbyySettings;
            var exportSettings = new AbbyyPdfExportSettings
            {
                ColorMode =
                    AbbyyPdfExportSettingsMappings.ToAbbyyColorMode(exportTypeSettings),
                MRCMode = AbbyyPdfExportSettingsMappings.ToAbbyyMrcMode(exportTypeSettings),
                ExportMode =
                    AbbyyPdfExportSettingsMappings.ToAbbyyExportMode(exportTypeSettings),
                Scenario =
                    AbbyyPdfExportSettingsMappings.ToAbbyyScenario(exportTypeSettings.Scenario),
                ScenarioLargeImage = AbbyyPdfExportSettingsMappings.ToAbbyyScenario(
                    exportTypeSettings.ScenarioLargeImage),
                PdfCompliance =
                    AbbyyPdfExportSettingsMappings.ToAbbyyPdfCompliance(exportTypeSettings),
                JpegQuality = exportTypeSettings.JpegQuality,
                JpegQualityLargeImage = exportTypeSettings.JpegQualityLargeImage,
                Resolution = exportTypeSettings.Resolution,
                ResolutionLargeImage = exportTypeSettings.ResolutionLargeImage,
                ColorPictureFormat = AbbyyPdfExportSettingsMappings.ToAbbyyColorPictureFormat(
                    exportTypeSettings.ColorPictureFormat),
                ColorPictureFormatLargeImage =
                    AbbyyPdfExportSettingsMappings.ToAbbyyColorPictureFormat(exportTypeSettings
                                                                                .ColorPictureFormatLargeImage),
                BwPictureFormat = AbbyyPdfExportSettingsMappings.ToAbbyyBwPictureFormat(
                    exportTypeSettings.BwPictureFormat),
                BwPictureFormatLargeImage =
                    AbbyyPdfExportSettingsMappings.ToAbbyyBwPictureFormat(exportTypeSettings
                                                                             .BwPictureFormatLargeImage),
                PreventTextPdfRegeneration =
                    exportTypeSettings.PreventTextPdfRegeneration,
                IsForcePdfRegenerationOnGenerated =
                    exportTypeSettings.IsForcePdfRegenerationOnGenerated,
                IsAlternativeExport = exportTypeSettings.IsAlternativeExport,
                IsAlternativeLargeImage = exportTypeSettings.IsAlternativeLargeImage,
                IsPdfUACompliance = exportTypeSettings.IsPdfUACompliance,
                IsAlternativeOnTagged = exportTypeSettings.IsAlternativeOnTagged
            };

            // The OCR settings are passed through an `as` cast, so a value of any other type
            // arrives as null.
            AbbyyEngineServiceFactory.Create().ExportPdf(
                medium.FileName,
                exportSettings,
                exportTypeSettings.OcrSettings as OcrSettings,
                wfd,
                docProcess,
                _progress,
                _processId,
                _ct);
        }
    }

    // ReSharper disable once InconsistentNaming
    private List<string> ConvertImage(string srcFile, string destFile,
                                      ConvertTypeSettings settings,
                                      bool isSrcTemp, WorkflowDocument wfd,
                                      IDocumentProcess docProcess)
    {
        // Converts a raster image according to one per-type settings object and returns the
        // produced paths. PDF targets get optional cleanup and then an Aspose page or the Abbyy
        // export. JPEG and TIF targets are cleaned and recompressed into a sibling file with a
        // "_ct" suffix. When isSrcTemp is set, the source is deleted after success.
        var tempFiles = new List<string>();

        try
        {
            switch (settings.ConversionFormat)
            {
            case ConversionFormats.None:
                // None moves the image rather than copying it, so srcFile no longer exists
                // afterwards unless both paths are the same.
                if (!destFile.Equals(srcFile))
                {
                    if (File.Exists(destFile))
                    {
                        File.Delete(destFile);
                    }

                    File.Move(srcFile, destFile);
                }
                tempFiles.Add(destFile);
                break;
            case ConversionFormats.Pdf:

                var pdfSettings =
                    settings.ActiveTypeSettings as ConversionSettings.PdfSettings;
                var cleanupSettings =
                    pdfSettings.ImageCleanupSettings as CleanupSettings;
                var pdfExportSettings =
                    pdfSettings.PdfExportSettings as PdfExportSettings;

                // With cleanup configured, srcFile is replaced by the first file ImageCleaner
                // returns, so every step below, including the isSrcTemp deletion, works on that
                // file.
                if (!cleanupSettings.IsDefault)
                {
                    var activities =
                        new ImageCleaner(_progress, _processId, _ct);
                    srcFile = activities.PerformCleanup(new List<string>
                                {
                                    srcFile
                                }, cleanupSettings)
                               .First();
                }

                switch (pdfExportSettings.PdfExportType)
                {
                case PdfExportTypes.Aspose:
                    // bw is always true on this path and is passed through unchanged to
                    // GeneratePdfFromImage.
                    bool bw = true;

                    try
                    {
                        // On success the result is the "<dest>_cp.pdf" path that
                        // GeneratePdfFromImage returns, so a destination of "scan.pdf" becomes
                        // "scan_cp.pdf".
                        destFile = GeneratePdfFromImage(srcFile, destFile,
                                                        pdfSettings, bw);
                    }
                    catch (Exception)
                    {
                        // GeneratePdfFromImage crashes for some reason, it is quite erratic

                        GC.Collect();
                        GC.Collect();
                        GC.WaitForPendingFinalizers();

                        // Fallback after two collections and a wait for finalizers. Each frame is
                        // read on its own, cleaned again if configured, written to
                        // "<source>_<i>.tif" and turned into its own PDF, whose name gains "_cp".
                        // For "scan.tif", frame 0 gives "scan.tif_0.tif" and then
                        // "scan.tif_0_cp.pdf". The frame TIFF is deleted right after.
                        List<string> sMerges = new();
                        {
                            var count =
                                MagickImageInfo.ReadCollection(srcFile)
                                               .Count();
                            for (int i = 0; i < count; i++)
                            {
                                var magickReadSettings = new MagickReadSettings
                                {
                                    FrameIndex = (uint?)Math.Max(0, i), FrameCount = 1
                                };
                                using (var image = new MagickImage(srcFile, magickReadSettings))
                                {
                                    _progress.Report(
                                        new ProgressMessage(
                                            $"Cleaning page {i + 1} of {count}",
                                            _processId,
                                            ProgressTypes.Obsolete));
                                    if (!cleanupSettings.IsDefault)
                                    {
                                        var cleaner =
                                            new ImageCleaner(_progress, _processId, _ct);
                                        cleaner.PerformCleanup(cleanupSettings, image);
                                    }

                                    image.Write(srcFile + "_" + i + ".tif");
                                }

                                sMerges.Add(
                                    GeneratePdfFromImage(srcFile + "_" + i + ".tif",
                                                         srcFile + "_" + i + ".pdf",
                                                         pdfSettings, bw));
                                File.Delete(srcFile + "_" + i + ".tif");
                            }
                        }

                        var documents = new List<Document>();
                        // The merged file also gains "_cp". The appended documents stay open until
                        // the merge is saved; afterwards they are disposed and the per-frame PDFs
                        // deleted.
                        destFile =
                            Path.Combine(Path.GetDirectoryName(destFile),
                                         Path.GetFileNameWithoutExtension(destFile) +
                                         "_cp.pdf");
                        // sMerges[0] must exist, so the fallback needs the image to have at least
                        // one frame.
                        using (Document newDoc = new(sMerges[0]))
                        {
                            for (int i = 1; i < sMerges.Count; i++)
                            {
                                var subDoc = new Document(sMerges[i]);
                                documents.Add(subDoc);
                                newDoc.Pages.Add(subDoc.Pages);
                            }

                            _progress.Report(new ProgressMessage($"Saving merged file",
                                                                 _processId,
                                                                 ProgressTypes.Obsolete));
                            newDoc.Save(destFile);
                        }

                        documents.ForEach(p => p.Dispose());
                        sMerges.ForEach(p => File.Delete(p));
                    }

                    tempFiles.Add(destFile);
                    break;
                case PdfExportTypes.Abbyy:
                    // Uses the same medium lookup and Abbyy export as ConvertPdf; the medium's
                    // FileName after the export is the output.
                    var medium = wfd.Media.FirstOrDefault(p =>
                                                          p.FileName.Equals(srcFile));
                    if (medium == null)
                    {
                        medium = new(srcFile);
                        var newWfd = new WorkflowDocument(srcFile, medium);
                        ConvertAbbyyPdfSingle(newWfd.Media[0], pdfExportSettings, newWfd, docProcess);
                    }
                    else
                    {
                        ConvertAbbyyPdfSingle(medium, pdfExportSettings, wfd, docProcess);
                    }
                    tempFiles.Add(medium.FileName);
                    break;
                }

                break;
            case ConversionFormats.Jpeg:
                var jpegSettings =
                    settings.ActiveTypeSettings as ConversionSettings.JpegSettings;
                // Output goes to "<dest name>_ct.jpg" in the destination folder, replacing any
                // existing file.
                destFile =
                    Path.Combine(Path.GetDirectoryName(destFile),
                                 Path.GetFileNameWithoutExtension(destFile) + "_ct.jpg");

                var jpgCleanupSettings =
                    jpegSettings.ImageCleanupSettings as CleanupSettings;
                var jpegCompressionSettings =
                    jpegSettings.CompressionSettings as
                        CompressionSettings.JpegCompressionSettings;

                // All frames are loaded together. Each is cleaned if configured and, with
                // non-default compression, gets the colour settings when deeper than 1 bit and the
                // mono settings otherwise. Negative quality values are clamped to 0 before the
                // unsigned cast.
                using (var images = new MagickImageCollection(srcFile))
                {
                    var iCount = 1;
                    foreach (var image in images)
                    {
                        _progress.Report(
                            new ProgressMessage($"Performing cleanup on page: {iCount}",
                                                _processId,
                                                ProgressTypes.Obsolete));
                        if (!jpgCleanupSettings.IsDefault)
                        {
                            var cleaner =
                                new ImageCleaner(_progress, _processId, _ct);
                            cleaner.PerformCleanup(jpgCleanupSettings, image);
                        }

                        if (!jpegCompressionSettings.IsDefault)
                        {
                            if (image.Depth > 1)
                            {
                                image.Quality = (uint)Math.Max(0,
                                                               jpegCompressionSettings
                                                                  .CompressionSettingsColor
                                                                  .Quality);
                                image.Settings.Compression = jpegCompressionSettings
                                                           .CompressionSettingsColor
                                                           .CompressionTypeImageMagick;
                            }
                            else
                            {
                                image.Quality = (uint)Math.Max(0,
                                                               jpegCompressionSettings
                                                                  .CompressionSettingsMono
                                                                  .Quality);
                                image.Settings.Compression = jpegCompressionSettings
                                                           .CompressionSettingsMono
                                                           .CompressionTypeImageMagick;
                            }
                        }

                        iCount++;
                    }

                    if (File.Exists(destFile))
                    {
                        File.Delete(destFile);
                    }

                    // The whole collection is written to destFile in one call.
                    images.Write(destFile);
                }

                tempFiles.Add(destFile);
                break;
            case ConversionFormats.Tif:
                #region tif
                var tifSettings =
                    settings.ActiveTypeSettings as ConversionSettings.TifSettings;
                // TIF output goes to "<dest name>_ct.tif", so a destination of "scan.tif" gives
                // "scan_ct.tif".
                destFile =
                    Path.Combine(Path.GetDirectoryName(destFile),
                                 Path.GetFileNameWithoutExtension(destFile) + "_ct.tif");

                var tifCleanupSettings =
                    tifSettings.ImageCleanupSettings as CleanupSettings;
                var tifCompressionSettings =
                    tifSettings.CompressionSettings as
                        CompressionSettings.TifCompressionSettings;

                // Frames are counted first and then read one at a time, so only one decoded frame
                // is held during cleanup.
                var magickInfoArray =
                    MagickImageInfo.ReadCollection(srcFile);
                var pageCount = magickInfoArray.Count();
                var tempTifs = new List<string>();
                for (int i = 0; i < pageCount; i++)
                {
                    var magickReadSettings = new MagickReadSettings
                    {
                        FrameIndex = (uint?)Math.Max(0, i), FrameCount = 1
                    };
                    using (var image = new MagickImage(srcFile, magickReadSettings))
                    {
                        _progress.Report(
                            new ProgressMessage($"Cleaning page {i + 1} of {pageCount}",
                                                _processId,
                                                ProgressTypes.Obsolete));
                        if (!tifCleanupSettings.IsDefault)
                        {
                            new ImageCleaner(_progress, _processId, _ct)
                               .PerformCleanup(tifCleanupSettings, image);
                        }

                        // Compression is chosen per frame: colour settings for a depth above 1,
                        // mono settings for bilevel frames, with negative quality clamped to 0.
                        if (!tifCompressionSettings.IsDefault)
                        {
                            if (image.Depth > 1)
                            {
                                image.Quality = (uint)Math.Max(0,
                                                               tifCompressionSettings
                                                                  .CompressionSettingsColor
                                                                  .Quality);
                                image.Settings.Compression = tifCompressionSettings
                                                           .CompressionSettingsColor
                                                           .CompressionTypeImageMagick;
                            }
                            else
                            {
                                image.Quality = (uint)Math.Max(0,
                                                               tifCompressionSettings
                                                                  .CompressionSettingsMono
                                                                  .Quality);
                                image.Settings.Compression = tifCompressionSettings
                                                           .CompressionSettingsMono
                                                           .CompressionTypeImageMagick;
                            }
                        }

                        // Each processed frame goes to "<source>_<i>.tif". The parts are then
                        // joined into one multi-page TIFF and deleted.
                        image.Write(srcFile + "_" + i + ".tif");
                        tempTifs.Add(srcFile + "_" + i + ".tif");
                    }
                }

                // The images added to the collection are disposed explicitly after writing.
                using (var images = new MagickImageCollection())
                {
                    foreach (var t in tempTifs)
                    {
                        images.Add(new MagickImage(t));
                    }

                    images.Write(destFile);
                    foreach (var p in images)
                    {
                        p.Dispose();
                    }
                }

                foreach (var t in tempTifs)
                {
                    File.Delete(t);
                }

                tempFiles.Add(destFile);
                #endregion
                break;
            }

            // The source, or for PDF targets the cleaned file that replaced it, is deleted only
            // when marked temporary and only after the conversion succeeded.
            if (isSrcTemp)
            {
                File.Delete(srcFile);
            }

            return tempFiles;
        }
        catch (EmptyDocumentException)
        {
            // Blank-document exceptions pass through. Other errors are wrapped with the message
            // and the inner exception text, tagged TIF only for a TIF target.
            throw;
        }
        catch (Exception e)
        {
            if (settings.ConversionFormat !=
                ConversionFormats.Tif)
            {
                throw new AsposeConversionException(
                    $"Error converting '{srcFile}' using ConvertImage (PDF) -- Message: {e.Message} -- Innerexception: {e.InnerException}",
                    srcFile);
            }

            throw new AsposeConversionException(
                $"Error converting '{srcFile}' using ConvertImage (TIF) -- Message: {e.Message} -- Innerexception: {e.InnerException}",
                srcFile);
        }
    }

    /// <summary>
    /// Places one image on a single zero-margin A4 page, portrait or landscape to match the image's
    /// shape, optimises the document and saves it to "&lt;dest name&gt;_cp.pdf", whose path is
    /// returned. For PDF/A-1a, PDF/A-1b and PDF/UA-1, a failed compliance conversion throws a
    /// ConversionException containing the validation log.
    /// </summary>
    private string GeneratePdfFromImage(string srcFile, string destFile,
                                        PdfSettings pdfSettings, bool isBw)
    {
        using (Document doc = new())
        {
            using (Page p = doc.Pages.Add())
            {
                // read the image into a local byte array
                using (FileStream stream =
                       new FileStream(srcFile, FileMode.Open, FileAccess.Read))
                {
                    // The whole file is read into a byte array; ReadExactly throws if the file
                    // ends before the expected length.
                    byte[] imageBytes = new byte[stream.Length];
                    stream.ReadExactly(imageBytes, 0, Convert.ToInt32(stream.Length));

                    using (MemoryStream ms = new(imageBytes))
                    {
                        var magickImage = new MagickImageInfo(srcFile);
                        p.PageInfo.Margin.Bottom = 0;
                        p.PageInfo.Margin.Top = 0;
                        p.PageInfo.Margin.Left = 0;
                        p.PageInfo.Margin.Right = 0;

                        Aspose.Pdf.Image newImage = new Aspose.Pdf.Image();

                        // Pixels divided by DPI give inches, × 25.4 gives millimetres and × 2.834
                        // gives roughly points. A 2480 × 3508 image at 300 DPI is 2480 / 300 ×
                        // 25.4 ≈ 210 mm ≈ 595 points wide and 3508 / 300 × 25.4 ≈ 297 mm ≈ 842
                        // points tall.
                        var widthImg = magickImage.Width / GetDensityInDpi(magickImage.Density, "X") * 25.4;
                        var heightImg = magickImage.Height / GetDensityInDpi(magickImage.Density, "Y") * 25.4;
                        widthImg *= 2.834;
                        heightImg *= 2.834;

                        var pageWidth = 0.0;
                        var pageHeight = 0.0;

                        // An image wider than it is tall gets A4 landscape, with width and height
                        // swapped; every other image gets A4 portrait.
                        if (widthImg > heightImg)
                        {
                            pageHeight = Aspose.Pdf.PageSize.A4.Width;
                            pageWidth = Aspose.Pdf.PageSize.A4.Height;
                        }
                        else
                        {
                            pageHeight = Aspose.Pdf.PageSize.A4.Height;
                            pageWidth = Aspose.Pdf.PageSize.A4.Width;
                        }

                        {
                            doc.PageInfo.Height = pageHeight;
                            doc.PageInfo.Width = pageWidth;
                        }


                        // The computed size is shrunk in proportion, first to the page height and
                        // then to the page width, so that both dimensions fit the chosen page.
                        if (heightImg > pageHeight)
                        {
                            widthImg = (widthImg / heightImg) * pageHeight;
                            heightImg = pageHeight;
                        }

                        if (widthImg > pageWidth)
                        {
                            heightImg = (heightImg / widthImg) * pageWidth;
                            widthImg = pageWidth;
                        }

                        p.PageInfo.Width = pageWidth;
                        p.PageInfo.Height = pageHeight;
                        p.Paragraphs.Add(newImage);
                        newImage.ImageStream = ms;


                        OptimizationOptions options = new()
                        {
                            AllowReusePageContent = true,
                            LinkDuplcateStreams = true,
                            RemoveUnusedObjects = true,
                            RemoveUnusedStreams = true,
                            ImageCompressionOptions =
                           {
                               ImageQuality = 75, CompressImages = true
                           }
                        };
                        doc.OptimizeResources(options);

                        // The output name always gains "_cp", whatever extension destFile had.
                        destFile = Path.Combine(Path.GetDirectoryName(destFile),
                                                Path.GetFileNameWithoutExtension(destFile) +
                                                "_cp.pdf");
                        // Compliance conversions write their log to "<source>.xml" and delete
                        // offending objects. Unlike ConvertPdf, a failed validation here throws.
                        if (pdfSettings.PdfComplianceFormat ==
                            PdfComplianceFormats.PdfA1a)
                        {
                            bool validation = doc.Convert(
                                Path.ChangeExtension(srcFile, ".xml"),
                                PdfFormat.PDF_A_1A,
                                Aspose.Pdf.ConvertErrorAction.Delete
                            );

                            if (!validation)
                            {
                                throw new ConversionException(
                                    $"Document could not be converted to PDF_A/1a.\r\n\r\nValidation: {File.ReadAllText(Path.ChangeExtension(srcFile, ".xml"))}",
                                    srcFile);
                            }
                        }

                        if (pdfSettings.PdfComplianceFormat ==
                            PdfComplianceFormats.PdfA1b)
                        {
                            bool validation = doc.Convert(
                                Path.ChangeExtension(srcFile, ".xml"),
                                PdfFormat.PDF_A_1B,
                                Aspose.Pdf.ConvertErrorAction.Delete
                            );

                            if (!validation)
                            {
                                throw new ConversionException(
                                    $"Document could not be converted to PDF_A/1b.\r\n\r\nValidation: {File.ReadAllText(Path.ChangeExtension(srcFile, ".xml"))}",
                                    srcFile);
                            }
                        }

                        if (pdfSettings.PdfComplianceFormat ==
                            PdfComplianceFormats.PdfUA1)
                        {
                            bool validation = doc.Convert(
                                Path.ChangeExtension(srcFile, ".xml"),
                                PdfFormat.PDF_UA_1,
                                Aspose.Pdf.ConvertErrorAction.Delete
                            );

                            if (!validation)
                            {
                                throw new ConversionException(
                                    $"Document could not be converted to PDF_UA_1.\r\n\r\nValidation: {File.ReadAllText(Path.ChangeExtension(srcFile, ".xml"))}",
                                    srcFile);
                            }
                        }

                        doc.Save(destFile);
                        ms.Close();
                    }
                }
            }
        }

        // After the document is released, two collections and a wait for pending finalizers run
        // before the path is returned.
        GC.Collect();
        GC.Collect();
        GC.WaitForPendingFinalizers();

        return destFile;
    }

    /// <summary>
    /// Reads the X or Y component and the unit of an ImageMagick density object through reflection
    /// and returns dots per inch. A null density, a missing component or a non-positive result
    /// gives 96. Centimetre units are converted, so 118.11 per centimetre × 2.54 ≈ 300 per inch.
    /// </summary>
    private static double GetDensityInDpi(object density, string componentName)
    {
        if (density == null)
        {
            return 96.0;
        }

        Type type = density.GetType();
        var component = type.GetProperty(componentName)?.GetValue(density);
        if (component == null)
            return 96.0;

        double value = Convert.ToDouble(component);
        string? units = type.GetProperty("Units")?.GetValue(density)?.ToString();
        if (units?.Contains("Centimeter", StringComparison.OrdinalIgnoreCase) == true)
            value *= 2.54;

        return value > 0 ? value : 96.0;
    }


    /// <summary>
    /// Renders an email body to PDF and returns the .pdf path. An HTML body is first saved as MHTML
    /// and converted through Aspose.Words with PDF/UA-1. If that result is not accepted, or the
    /// body is plain text, the body is rebuilt as HTML with a header block and converted through
    /// Aspose.Pdf. Errors are reported in full and rethrown wrapped.
    /// </summary>
    public string ConvertHtmlBody(Aspose.Email.MailMessage message, string destFile, ConvertSettings? convSettings,
                                  bool bBodyWithHeader)
    {
        // Missing settings are replaced with a default ConvertSettings; the settings only decide
        // the TIF or PDF tag of error messages.
        convSettings ??= new();
        var generalSettings = convSettings.GeneralSettings;

        try
        {
            var msgLoadOptions = new Aspose.Email.MsgLoadOptions
            {
                PreferredTextEncoding = Encoding.Unicode
            };

            var liMessage = message;

            if (liMessage.IsBodyHtml)
            {
                using (var ms = new MemoryStream())
                {
                    // With bBodyWithHeader, the MHTML includes the header with complete addresses
                    // for the sender and every recipient field; otherwise it contains only the
                    // body.
                    var mtsOption = new Aspose.Email.MhtSaveOptions
                    {
                        MhtFormatOptions =
                            bBodyWithHeader == true
                                ? Aspose.Email.MhtFormatOptions.WriteHeader |
                                  Aspose.Email.MhtFormatOptions.WriteCompleteEmailAddress |
                                  Aspose.Email.MhtFormatOptions.WriteCompleteToEmailAddress |
                                  Aspose.Email.MhtFormatOptions.WriteCompleteFromEmailAddress |
                                  Aspose.Email.MhtFormatOptions.WriteCompleteCcEmailAddress |
                                  Aspose.Email.MhtFormatOptions.WriteCompleteBccEmailAddress
                                : Aspose.Email.MhtFormatOptions.None
                    };
                    // The default CSS is changed from inline-block display to inline display.
                    mtsOption.CssStyles = mtsOption.CssStyles.Replace("display:inline-block;", "display:inline;");
                    mtsOption.CheckBodyContentEncoding = true;
                    // The offset set here is the local UTC offset in effect at the message's date.
                    liMessage.TimeZoneOffset = TimeZoneInfo.Local.GetUtcOffset(liMessage.Date);
                    // The HTML body is sanitised before saving. The message object itself is
                    // changed, so the fallback below works on the sanitised body and sanitises it
                    // again.
                    var santizedMessageBody = _fileSanitizer.SanitizeHtml(liMessage.HtmlBody, false);
                    liMessage.HtmlBody = santizedMessageBody;
                    liMessage.Save(ms, mtsOption);

                    GeneratePdfFromMhtmlStream(ms, PdfComplianceFormats.PdfUA1, destFile, liMessage.Subject);
                    // The MHTML-based PDF is accepted when the message has neither a plain nor an
                    // HTML text body, or when PdfAnalyzer.IsPdfImageAndText returns true for it;
                    // otherwise the body is converted again below. && binds tighter than ||.
                    if (string.IsNullOrWhiteSpace(message.Body) &&
                        string.IsNullOrWhiteSpace(message.GetHtmlBodyText(true)) ||
                        PdfAnalyzer.IsPdfImageAndText(Path.ChangeExtension(destFile, ".pdf")))
                    {
                        return Path.ChangeExtension(destFile, ".pdf");
                    }

                    _progress.Report(
                        new ProgressMessage("Generated email-body PDF has no detectable text (or could not be analysed); regenerating body with a text header.",
                            _processId, ProgressTypes.Obsolete));
                }
            }

            var message1 = liMessage;
            // The sent date is converted to local time and formatted day/month/year with a 24-hour
            // time.
            var sent = message1.Date.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss");
            // Header values, attachment names and a plain-text body are HTML-encoded so angle
            // brackets in names, addresses or text do not become markup.
            var from = System.Web.HttpUtility.HtmlEncode(message1.From?.ToString() ?? "<Empty FROM>");
            var to = System.Web.HttpUtility.HtmlEncode(string.Join(";", message1.To.Select(p => p.ToString())));
            var cc = System.Web.HttpUtility.HtmlEncode(string.Join(";", message1.CC.Select(p => p.ToString())));
            var subject = System.Web.HttpUtility.HtmlEncode(message1.Subject);
            var bodyTitle = "";
            bodyTitle += "<html><body>";
            bodyTitle += $"<b>From: </b>{from}<br />";
            bodyTitle += $"<b>Sent: </b>{sent}<br />";
            bodyTitle += $"<b>To: </b>{to}<br />";
            bodyTitle += $"<b>CC: </b>{cc}<br />";
            bodyTitle += $"<b>Subject: </b>{subject}<br />";
            bodyTitle += $"<b>Attachments: </b>";
            // Only attachments with a content disposition are listed, each followed by "; ".
            foreach (var attachment in message1.Attachments)
            {
                if (attachment.ContentDisposition != null)
                {
                    bodyTitle += System.Web.HttpUtility.HtmlEncode(attachment.Name) + "; ";
                }
            }

            bodyTitle += $"<br /><br /><br />";

            var htmlBody = "";
            // An HTML body is sanitised and inserted after the header with its literal "<body>"
            // tag removed, so the header's own body element encloses it. A plain body is
            // HTML-encoded, and the body and html elements are closed explicitly.
            if (message1.IsBodyHtml)
            {
                string sanitizedHtml = _fileSanitizer.SanitizeHtml(message1.HtmlBody, false);
                htmlBody = bodyTitle + sanitizedHtml.Replace("<body>", "") + "</html>";
            }
            else
            {
                htmlBody = bodyTitle + System.Web.HttpUtility.HtmlEncode(message1.Body) + "</body></html>";
            }

            // Every CRLF becomes a line break, in the header, the sanitised HTML and plain text
            // alike.
            htmlBody = htmlBody.Replace("\r\n", "<br />");

            // This route uses 20-point margins and saves to destFile as given, while the returned
            // path has the .pdf extension.
            var htmlLoadOptions = new Aspose.Pdf.HtmlLoadOptions();
            htmlLoadOptions.PageInfo.Margin.Top = 20;
            htmlLoadOptions.PageInfo.Margin.Right = 20;
            htmlLoadOptions.PageInfo.Margin.Left = 20;
            htmlLoadOptions.PageInfo.Margin.Bottom = 20;

            using (var ms =
                   new MemoryStream(Encoding.UTF8.GetBytes(htmlBody)))
            {
                var doc = new Aspose.Pdf.Document(ms, htmlLoadOptions);
                doc.Save(destFile);
            }

            return Path.ChangeExtension(destFile, ".pdf");
        }
        catch (Exception ex)
        {
            // The full exception, stack trace included, is reported before it is wrapped. The TIF
            // tag depends on the general settings' conversion format.
            _progress.Report(new ProgressMessage($"ConvertHtmlBody failed ({generalSettings.ConversionFormat}): {ex}", _processId,
                                                 ProgressTypes.Error));

            if (generalSettings.ConversionFormat !=
                ConversionFormats.Tif)
            {
                throw new AsposeConversionException(
                    $"Error converting body using ConvertHtmlBody (PDF) -- Message: {ex.Message}", "");
            }

            throw new AsposeConversionException(
                $"Error converting body using ConvertHtmlBody (TIF) -- Message: {ex.Message}", "");
        }
    }

    /// <summary>
    /// Loads MHTML with Aspose.Words, applies the title, compliance, narrow margins and width
    /// adjustments, and saves the PDF next to destFile, returning its path.
    /// </summary>
    private string GeneratePdfFromMhtmlStream(MemoryStream ms, PdfComplianceFormats compliance, string destFile, string title)
    {
        var lo = new Aspose.Words.Loading.LoadOptions
        {
            LoadFormat = Aspose.Words.LoadFormat.Mhtml,
            MswVersion = Aspose.Words.Settings.MsWordVersion.Word2019
        };
        Aspose.Words.Document doc = new Aspose.Words.Document(ms, lo);

        // The subject is always used as the title, even when it is empty.
        doc.BuiltInDocumentProperties.Title = title;
        Aspose.Words.Saving.PdfSaveOptions options = new Aspose.Words.Saving.PdfSaveOptions {UseHighQualityRendering = true};
        Aspose.Words.Saving.PdfSaveOptions saveOptions = options;
        // A PDF/A-1a request is saved as PDF/A-2a and a PDF/A-1b request as PDF/A-2u; PDF/UA-1
        // also adds the structure tree. ConvertHtmlBody always passes PDF/UA-1.
        if (compliance == PdfComplianceFormats.PdfA1a)
        {
            saveOptions.Compliance = Aspose.Words.Saving.PdfCompliance.PdfA2a;
        }

        if (compliance == PdfComplianceFormats.PdfA1b)
        {
            saveOptions.Compliance = Aspose.Words.Saving.PdfCompliance.PdfA2u;
        }

        if (compliance == PdfComplianceFormats.PdfUA1)
        {
            saveOptions.ExportDocumentStructure = true;
            saveOptions.Compliance = Aspose.Words.Saving.PdfCompliance.PdfUa1;
        }

        // Narrow margins for email bodies
        foreach (Aspose.Words.Section section in doc)
        {
            // Margins and header/footer distances are in points; 20 points is about 0.28 inch.
            section.PageSetup.LeftMargin = 20;
            section.PageSetup.RightMargin = 20;
            section.PageSetup.TopMargin = 20;
            section.PageSetup.BottomMargin = 20;
            section.PageSetup.HeaderDistance = 10.0;
            section.PageSetup.FooterDistance = 10.0;
        }

        // Indents are reduced before tables and images are resized.
        EnsureReadableEmailBodyWidth(doc);

        // Coerce tables to fit the page width
        foreach (Aspose.Words.Tables.Table table in doc.GetChildNodes(NodeType.Table, true))
        {
            // Every table, nested ones included, gets a preferred width of 100 % of the available
            // width.
            table.PreferredWidth = Aspose.Words.Tables.PreferredWidth.FromPercent(100.0);
        }

        // Shrink wide images/shapes to page width
        foreach (Shape shape in doc.GetChildNodes(NodeType.Shape, true))
        {
            // Images wider than the first section's page width are reduced to that width minus 40
            // points, and their height is scaled by the same ratio. With a 612-point page and an
            // 800-point image, the ratio is 572 / 800 = 0.715, so a 400-point height becomes 286.
            if (shape.ShapeType == ShapeType.Image &&
                doc.Sections[0].PageSetup.PageWidth < shape.Width)
            {
                var ratio = (doc.Sections[0].PageSetup.PageWidth - 40.0) / shape.Width;
                shape.Width = doc.Sections[0].PageSetup.PageWidth - 40.0;
                shape.Height *= ratio;
            }
        }

        doc.Save(Path.ChangeExtension(destFile, ".pdf"), saveOptions);

        return Path.ChangeExtension(destFile, ".pdf");
    }

    // Scales down paragraph indents whose sum exceeds a third of the usable page width,
    // so email bodies keep a readable text column.
    private static void EnsureReadableEmailBodyWidth(Aspose.Words.Document doc)
    {
        // Worked example: A4 at 595.3 points wide with 20-point margins leaves 555.3 usable points
        // and a budget of 185.1. A left indent of 200 plus a right indent of 50 gives 250, factor
        // 0.74, so the indents become about 148.1 and 37.0, which again sum to 185.1. Sections
        // with no usable width are skipped.
        foreach (Aspose.Words.Section section in doc.Sections)
        {
            var sectionUsableWidth = section.PageSetup.PageWidth -
                                     section.PageSetup.LeftMargin -
                                     section.PageSetup.RightMargin;
            if (sectionUsableWidth <= 0.0)
            {
                continue;
            }

            var footerIndentBudget = sectionUsableWidth / 3.0;
            foreach (Aspose.Words.Paragraph paragraph in section.Body.GetChildNodes(NodeType.Paragraph, true))
            {
                var pf = paragraph.ParagraphFormat;
                // Negative indents count as 0 and are left unchanged; only positive sides are
                // scaled.
                var left = Math.Max(0.0, pf.LeftIndent);
                var right = Math.Max(0.0, pf.RightIndent);
                var total = left + right;
                if (total <= footerIndentBudget)
                {
                    continue;
                }

                var factor = footerIndentBudget / total;
                if (left > 0.0)
                {
                    pf.LeftIndent = left * factor;
                }

                if (right > 0.0)
                {
                    pf.RightIndent = right * factor;
                }
            }
        }
    }

    /// <summary>
    /// Converts an HTML file: it is sanitised at most once per medium, loaded through the tiered
    /// loader, saved as PDF next to destFile and post-processed. ConvertFile passes the source path
    /// with the target extension, so "page.html" leads to "page.pdf" without a "_c" suffix.
    /// </summary>
    private List<string> ConvertHtml(string srcFile, string destFile, ConvertSettings conv,
                                     WorkflowDocument wfd, Medium medium,
                                     IDocumentProcess docProcess)
    {
        var extension = Path.GetExtension(srcFile).ToUpper().Replace(".", "");
        // HTM is treated as HTML, so .htm files use the HTML settings.
        if (extension.Equals("HTM"))
        {
            extension = "HTML";
        }

        var convertTypeSettings = conv.GetConvertTypeSettings(
            System.Enum.Parse<SupportedFileFormats>(extension));
        var pdfSettings = convertTypeSettings.ActiveTypeSettings as PdfSettings;

        var tempFiles = new List<string>();

        try
        {
            var outputFileName = srcFile;
            if (!medium.IsSanitized)
            {
                outputFileName = _fileSanitizer.SanitizeHtml(srcFile, true);
                medium.IsSanitized = true;
            }

            switch (convertTypeSettings.ConversionFormat)
            {
            case ConversionFormats.None:
                if (File.Exists(destFile))
                {
                    File.Delete(destFile);
                }

                // With None, the sanitised file, or the source when it was already sanitised, is
                // moved to destFile.
                File.Move(outputFileName, destFile);
                tempFiles.Add(destFile);
                break;
            default:
                var htmloptions = new Aspose.Pdf.HtmlLoadOptions
                {
                    PageInfo = {Margin = new(20, 20, 20, 20)}
                };

                // Failures of the earlier tiers inside the loader are not reported, because no
                // progress sink is passed.
                using (var doc = TryLoadPdfDocumentWithCssFallback(outputFileName, htmloptions))
                {
                    var xml = Path.ChangeExtension(outputFileName, ".xml");
                    // PDF/A-1a and PDF/A-1b failures throw with the validation log from the ".xml"
                    // sibling. A PDF/UA-1 conversion is attempted, and any exception from it is
                    // ignored.
                    if (pdfSettings?.PdfComplianceFormat ==
                        PdfComplianceFormats.PdfA1a &&
                        !doc.Convert(xml, PdfFormat.PDF_A_1A,
                                     Aspose.Pdf.ConvertErrorAction.Delete))
                    {
                        throw new ConversionException(
                            $"Document could not be converted to PDF_A/1a.\r\n\r\nValidation: {File.ReadAllText(xml)}",
                            srcFile);
                    }

                    if (pdfSettings?.PdfComplianceFormat ==
                        PdfComplianceFormats.PdfA1b &&
                        !doc.Convert(xml, PdfFormat.PDF_A_1B,
                                     Aspose.Pdf.ConvertErrorAction.Delete))
                    {
                        throw new ConversionException(
                            $"Document could not be converted to PDF_A/1b.\r\n\r\nValidation: {File.ReadAllText(xml)}",
                            srcFile);
                    }

                    try
                    {
                        if (pdfSettings?.PdfComplianceFormat ==
                            PdfComplianceFormats.PdfUA1)
                        {
                            doc.Convert(xml, PdfFormat.PDF_UA_1,
                                        Aspose.Pdf.ConvertErrorAction.Delete);
                        }
                    }
                    catch (Exception)
                    {
                    }

                    doc.Save(Path.ChangeExtension(destFile, ".pdf"));
                }

                // The listed path is the .pdf file itself, unlike the Office converters, which
                // list destFile.
                tempFiles.Add(Path.ChangeExtension(destFile, ".pdf"));

                if (convertTypeSettings.ConversionFormat ==
                    ConversionFormats.Pdf)
                {
                    if (!pdfSettings.PdfExportSettings.IsDefault ||
                        !pdfSettings.ImageCleanupSettings.IsDefault)
                    {
                        // For a PDF target, reprocessing runs whenever export or cleanup settings
                        // are non-default, whatever the export type.
                        tempFiles = ConvertPdf(destFile,
                                               destFile,
                                               convertTypeSettings, false, wfd, medium,
                                               docProcess);
                    }
                }

                if (convertTypeSettings.ConversionFormat == ConversionFormats.Tif ||
                    convertTypeSettings.ConversionFormat == ConversionFormats.Jpeg)
                {
                    tempFiles = ConvertPdf(Path.ChangeExtension(destFile, ".pdf"), destFile,
                                           convertTypeSettings, true,
                                           wfd, medium, docProcess);
                }

                break;
            }

            return tempFiles;
        }
        catch (Exception ex)
        {
            if (convertTypeSettings.ConversionFormat !=
                ConversionFormats.Tif)
            {
                throw new AsposeConversionException(
                    $"Error converting '{srcFile}' using ConvertHtml (PDF) -- Message: {ex.Message}",
                    srcFile);
            }

            throw new AsposeConversionException(
                $"Error converting '{srcFile}' using ConvertHtml (TIF) -- Message: {ex.Message}",
                srcFile);
        }
    }

    /// <summary>
    /// Adds a px unit to bare numeric length attributes (width, height, hspace, vspace,
    /// cellpadding, cellspacing) and writes the result to a "_lenfix.html" sibling.
    /// Returns the original path when nothing needed rewriting.
    /// </summary>
    private string NormalizeHtmlLengthAttributes(string path)
    {
        if (!File.Exists(path))
        {
            return path;
        }

        string html = File.ReadAllText(path, Encoding.UTF8);

        // Examples: width=600 becomes width="600px" and height='20' becomes height="20px".
        // width="50%" is left alone, because the digits must be followed directly by the closing
        // quote, and an unquoted number must be followed by whitespace, ">" or "/". x mode ignores
        // the spaces in the pattern, and i makes attribute names case-insensitive.
        var lengthAttributeRegex = new Regex(@"(?ix)
                \b
                (width|height|hspace|vspace|cellpadding|cellspacing)
                \s*=\s*
                (?: "" (?<num>\d+) "" | '  (?<num>\d+) ' | (?<num>\d+)(?=[\s>/]) ) ",
                                             RegexOptions.Compiled);
        bool changed = false;
        var result = lengthAttributeRegex.Replace(html, m =>
        {
            string num = m.Groups["num"].Value;
            if (string.IsNullOrEmpty(num))
            {
                return m.Value;
            }

            changed = true;
            // The replacement always uses double quotes, whatever quoting the match had.
            return $"{m.Groups[1].Value}=\"{num}px\"";
        });

        // When nothing changed, no file is written and the original path flows on.
        if (!changed)
        {
            return path;
        }

        // The rewrite is saved as "<name>_lenfix.html" next to the source (in the temp folder if
        // the path has no directory part) and is left there.
        var normPath = Path.Combine(Path.GetDirectoryName(path) ?? Path.GetTempPath(),
                                    Path.GetFileNameWithoutExtension(path) + "_lenfix.html");
        File.WriteAllText(normPath, result, Encoding.UTF8);
        return normPath;
    }

    /// <summary>
    /// Tiered HTML→PDF loader. Tries raw, then CSS-unit-normalised, then
    /// fully style-stripped. Only throws if every tier fails.
    /// </summary>
    private Document TryLoadPdfDocumentWithCssFallback(string htmlPath, Aspose.Pdf.HtmlLoadOptions htmloptions, IProgress<ProgressMessage>? progress = null, int processId = 0)
    {
        // Tier 0 — attribute rewrite (numeric width/height).
        var normalized = NormalizeHtmlLengthAttributes(htmlPath);

        // Tier 1 — raw attempt.
        try
        {
            // Tier 0 always runs first, so every attempt works on the rewritten file when one was
            // written. Each later tier adds a suffix, for example "mail.html", then
            // "mail_lenfix.html", then "mail_lenfix_cssfix.html", then
            // "mail_lenfix_cssfix_nostyle.html".
            return new Document(normalized, htmloptions);
        }
        catch (Exception ex)
        {
            progress?.Report(new ProgressMessage($"HTML→PDF load failed (raw): {ex.Message}. Retrying with CSS normalization…", processId, ProgressTypes.Error));
        }

        // Tier 2 — CSS-unit normalised copy.
        var cssFixed = NormalizeCssUnits(normalized);
        try
        {
            return new Document(cssFixed, htmloptions);
        }
        catch (Exception ex)
        {
            progress?.Report(new ProgressMessage($"HTML→PDF load failed (normalized): {ex.Message}. Retrying with CSS stripped…", processId, ProgressTypes.Error));
        }

        // Tier 3 — aggressive strip as last resort.
        var stripped = StripAllCss(cssFixed);
        // The last tier has no catch, so its exception reaches the caller, where ConvertHtml wraps
        // it.
        return new Document(stripped, htmloptions);
    }

    // Last-resort pass: remove <style> blocks, style= attrs, and stylesheet links so
    // Aspose.Pdf doesn't choke on CSS.
    private string StripAllCss(string path)
    {
        var html = File.ReadAllText(path, Encoding.UTF8);
        // Style blocks are removed up to the nearest closing tag, across lines and
        // case-insensitively.
        html = Regex.Replace(html, @"(?is)<style[^>]*>.*?</style>", string.Empty);
        // Inline style attributes in single or double quotes are removed together with the
        // whitespace before them.
        html = Regex.Replace(html, @"(?is)\sstyle\s*=\s*(""[^""]*""|'[^']*')", string.Empty);
        // A link tag whose rel is stylesheet, quoted or not, is removed. The backreference
        // requires a closing quote of the same kind as the opening one, if there is one.
        html = Regex.Replace(html, @"(?is)<link[^>]*rel\s*=\s*(" + '"' + @"|')?stylesheet\1?[^>]*>", string.Empty);
        // Written as "<name>_nostyle.html"; the input file is left untouched.
        var noStyle = Path.Combine(Path.GetDirectoryName(path) ?? Path.GetTempPath(), Path.GetFileNameWithoutExtension(path) + "_nostyle.html");
        File.WriteAllText(noStyle, html, Encoding.UTF8);
        return noStyle;
    }

    /// <summary>
    /// Adds a px unit to bare numeric CSS lengths and media-query widths/heights and writes
    /// the result to a "_cssfix.html" sibling.
    /// </summary>
    private string NormalizeCssUnits(string path)
    {
        var html = File.ReadAllText(path, Encoding.UTF8);

        // CSS length properties whose bare numeric values get a px unit.
        const string PropForCss =
            "(?ix) " +
            "( (?<=[:;\\s])" +
            "    (?:width|height|top|left|right|bottom|" +
            "       margin(?:-(?:left|right|top|bottom))?|" +
            "       padding(?:-(?:left|right|top|bottom))?|" +
            "       font-size|line-height|border-radius|" +
            "       max-width|min-width|max-height|min-height)" +
            "   \\s*:\\s*) " +
            "(\\d+)(?=\\s*(?:[;}]|!important)) ";

        // Examples: "width: 300;" becomes "width: 300px;" and "margin-left:12 !important" becomes
        // "margin-left:12px !important". The property must follow ":", ";" or whitespace, and the
        // value must be a whole number followed by ";", "}" or "!important", so "1.5", "10em" and
        // "50%" are left untouched.
        html = Regex.Replace(html, PropForCss, m => $"{m.Groups[1].Value}{m.Groups[2].Value}px");

        // @media (min/max-width|height: N) gets a px unit as well.
        html = Regex.Replace(html, @"(?i)@media[^{}]*\(\s*(min|max)-(width|height)\s*:\s*(\d+)\s*\)",
            m => m.Value.Replace(m.Groups[3].Value, m.Groups[3].Value + "px"));

        // After the @media pass, "(max-width: 600)" reads "(max-width: 600px)"; that pass replaces
        // the number wherever it occurs inside the matched text. The result is always written as
        // "<name>_cssfix.html", whether or not anything changed.
        var norm = Path.Combine(Path.GetDirectoryName(path) ?? Path.GetTempPath(),
                                Path.GetFileNameWithoutExtension(path) + "_cssfix.html");
        File.WriteAllText(norm, html, Encoding.UTF8);
        return norm;
    }

    /// <summary>
    /// Transforms an XML invoice with an XSL stylesheet into HTML, converts that HTML to PDF with
    /// optional compliance, and post-processes it like ConvertHtml. With None the XML is moved.
    /// </summary>
    private List<string> ConvertXmlUblToImage(string srcFile, string destFile, ConvertSettings conv,
                                              WorkflowDocument wfd, Medium medium,
                                              IDocumentProcess docProcess)
    {
        var extension = Path.GetExtension(srcFile).ToUpper().Replace(".", "");
        var convertTypeSettings = conv.GetConvertTypeSettings(
            System.Enum.Parse<SupportedFileFormats>(extension));
        var pdfSettings = convertTypeSettings.ActiveTypeSettings as PdfSettings;

        var tempFiles = new List<string>();

        try
        {
            switch (convertTypeSettings.ConversionFormat)
            {
            case ConversionFormats.None:
                // With None, the XML source is moved, not copied, to destFile unless the paths are
                // the same.
                if (!destFile.Equals(srcFile))
                {
                    if (File.Exists(destFile))
                    {
                        File.Delete(destFile);
                    }

                    File.Move(srcFile, destFile);
                }
                tempFiles.Add(destFile);
                break;
            default:
                var doc = new System.Xml.XmlDocument();
                // A null XmlResolver stops external entities and DTDs from being fetched while the
                // document loads.
                doc.XmlResolver = null;
                doc.Load(srcFile);

                // The root element receives each of these namespace declarations it lacks;
                // declarations already present are kept as they are.
                if (!doc.DocumentElement.HasAttribute("xmlns:qdt"))
                {
                    doc.DocumentElement.SetAttribute("xmlns:qdt",
                                                     "urn:oasis:names:specification:ubl:schema:xsd:QualifiedDatatypes-2");
                }

                if (!doc.DocumentElement.HasAttribute("xmlns:ccts"))
                {
                    doc.DocumentElement.SetAttribute("xmlns:ccts",
                                                     "urn:oasis:names:specification:ubl:schema:xsd:CoreComponentParameters-2");
                }

                if (!doc.DocumentElement.HasAttribute("xmlns:stat"))
                {
                    doc.DocumentElement.SetAttribute("xmlns:stat",
                                                     "urn:oasis:names:specification:ubl:schema:xsd:DocumentStatusCode-1.0");
                }

                if (!doc.DocumentElement.HasAttribute("xmlns:cbc"))
                {
                    doc.DocumentElement.SetAttribute("xmlns:cbc",
                                                     "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2");
                }

                if (!doc.DocumentElement.HasAttribute("xmlns:cac"))
                {
                    doc.DocumentElement.SetAttribute("xmlns:cac",
                                                     "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2");
                }

                if (!doc.DocumentElement.HasAttribute("xmlns:udt"))
                {
                    doc.DocumentElement.SetAttribute("xmlns:udt",
                                                     "urn:un:unece:uncefact:data:draft:UnqualifiedDataTypesSchemaModule:2");
                }

                if (!doc.DocumentElement.HasAttribute("xmlns:cac"))
                {
                    doc.DocumentElement.SetAttribute("xmlns:cac",
                                                     "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2");
                }


                string returnValue = "";

                XmlWriterSettings xr = new XmlWriterSettings();
                XslCompiledTransform xslt = new XslCompiledTransform();

                doc.XmlResolver = null;
                doc.PreserveWhitespace = true;

                Encoding encodingX = Encoding.UTF8;

                xr.Indent = true;
                xr.Encoding = encodingX;

                // The stylesheet is loaded from a folder next to the executing assembly. The
                // location is turned into a file path by unescaping the URI path, so characters
                // such as spaces, encoded as %20, are restored.
                var dllLocation = Assembly.GetExecutingAssembly().Location;
                var settingResource = Path.Combine(Path.GetDirectoryName(Uri.UnescapeDataString(new UriBuilder(new Uri(dllLocation)).Path)), "CraneUBL", "CraneUBL2UN380Invoice-html-NL.xsl");
                using (var reader = new StringReader(doc.InnerXml))
                {
                    using (var xmlReader = XmlReader.Create(reader))
                    {
                        xslt = new XslCompiledTransform();
                        xslt.Load(settingResource);

                        using (var writer = new StringWriter())
                        {
                            using (var result = XmlWriter.Create(writer, xr))
                            {
                                xslt.Transform(xmlReader, result);
                                // A StringWriter declares UTF-16, so the declaration is rewritten
                                // to "utf-8", the body name of Encoding.UTF8.
                                returnValue = writer.ToString().Replace("encoding=\"utf-16\"?>", "encoding=\"" + encodingX.BodyName + "\"?>");
                            }
                        }
                    }
                }

                // A span from the transform output, up to the last "/a>", is removed. Singleline
                // lets the match span lines, and the timeout is Global.RegexTimeout milliseconds.
                returnValue = Regex.Replace(returnValue, @"<span>[^>]*CraneUBL.*/a>", "", RegexOptions.Singleline, System.TimeSpan.FromMilliseconds(Global.RegexTimeout));

                var htmloptions = new Aspose.Pdf.HtmlLoadOptions
                {
                    PageInfo = {Margin = new(20, 20, 20, 20)}
                };
                // The HTML is converted from memory with 20-point margins. All three compliance
                // targets throw on failed validation, with the log in the source's ".xml" sibling.
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(returnValue ?? "")))
                using (var docPdf = new Document(ms, htmloptions))
                {
                    if (pdfSettings?.PdfComplianceFormat ==
                        PdfComplianceFormats.PdfA1a &&
                        !docPdf.Convert(Path.ChangeExtension(srcFile, ".xml"),
                                        PdfFormat.PDF_A_1A,
                                        Aspose.Pdf.ConvertErrorAction.Delete))
                    {
                        throw new ConversionException(
                            $"Document could not be converted to PDF_A/1a.\r\n\r\nValidation: {File.ReadAllText(Path.ChangeExtension(srcFile, ".xml"))}",
                            srcFile);
                    }

                    if (pdfSettings?.PdfComplianceFormat ==
                        PdfComplianceFormats.PdfA1b && !docPdf.Convert(Path.ChangeExtension(srcFile, ".xml"),
                                                                       PdfFormat.PDF_A_1B,
                                                                       Aspose.Pdf.ConvertErrorAction.Delete))
                    {
                        throw new ConversionException(
                            $"Document could not be converted to PDF_A/1b.\r\n\r\nValidation: {File.ReadAllText(Path.ChangeExtension(srcFile, ".xml"))}",
                            srcFile);
                    }

                    if (pdfSettings?.PdfComplianceFormat ==
                        PdfComplianceFormats.PdfUA1 &&
                        !docPdf.Convert(Path.ChangeExtension(srcFile, ".xml"),
                                        PdfFormat.PDF_UA_1,
                                        Aspose.Pdf.ConvertErrorAction.Delete))
                    {
                        throw new ConversionException(
                            $"Document could not be converted to PDF_UA_1.\r\n\r\nValidation: {File.ReadAllText(Path.ChangeExtension(srcFile, ".xml"))}",
                            srcFile);
                    }

                    docPdf.Save(Path.ChangeExtension(destFile, ".pdf"));
                }

                // As in ConvertHtml, the .pdf path is listed, and ConvertPdf's results may replace
                // it.
                tempFiles.Add(Path.ChangeExtension(destFile, ".pdf"));

                if (convertTypeSettings.ConversionFormat ==
                    ConversionFormats.Pdf)
                {
                    if (!pdfSettings.PdfExportSettings.IsDefault ||
                        !pdfSettings.ImageCleanupSettings.IsDefault)
                    {
                        tempFiles = ConvertPdf(destFile,
                                               destFile,
                                               convertTypeSettings, false, wfd, medium,
                                               docProcess);
                    }
                }

                if (convertTypeSettings.ConversionFormat == ConversionFormats.Tif ||
                    convertTypeSettings.ConversionFormat == ConversionFormats.Jpeg)
                {
                    tempFiles = ConvertPdf(Path.ChangeExtension(destFile, ".pdf"), destFile,
                                           convertTypeSettings, true,
                                           wfd, medium, docProcess);
                }

                break;
            }

            return tempFiles;
        }
        catch (Exception ex)
        {
            if (convertTypeSettings.ConversionFormat !=
                ConversionFormats.Tif)
            {
                throw new AsposeConversionException(
                    $"Error converting '{srcFile}' using ConvertHtml (PDF) -- Message: {ex.Message}",
                    srcFile);
            }

            throw new AsposeConversionException(
                $"Error converting '{srcFile}' using ConvertHtml (TIF) -- Message: {ex.Message}",
                srcFile);
        }
    }

    /// <summary>
    /// Public entry point for one file. Returns the produced paths and whether the source went
    /// through the CAD, PowerPoint, Word or Excel converters. Script targets are handled first and
    /// return early; CSV and TXT are re-encoded to a "_cco" copy. The file is then dispatched by
    /// extension family only if its format, or for PDFs any PDF variant, is selected. With nothing
    /// produced, the source path itself is returned.
    /// </summary>
    public (List<string> files, bool generateDocs) ConvertFile(string sFileName,
        ConvertSettings settings,
        WorkflowDocument doc,
        Medium medium, IDocumentProcess docProcess)
    {
        _projectId = settings.ProjectId;
        var tempFiles = new List<string>();
        var isGenerated = false;

        // "Scan.TIFF" becomes TIF and "photo.jpeg" becomes JPG, the same normalisation
        // IsAbbyyConversion uses; HTM becomes HTML below.
        string ext = Path.GetExtension(sFileName).ToUpper().Replace(".", "").Replace("TIFF", "TIF").Replace("JPEG", "JPG");
        if (ext.Equals("HTM"))
        {
            ext = "HTML";
        }

        // Parsing ignores case. An unrecognised extension becomes the value -1, and
        // validFileFormat stays false.
        var validFileFormat = Enum.TryParse(ext, true, out SupportedFileFormats fileFormat);
        if (!validFileFormat)
        {
            fileFormat = (SupportedFileFormats)(-1);
        }

        // ActiveFileFormat is assigned before ActiveSettings is read below.
        settings.ActiveFileFormat = fileFormat;

        string convertExtension = "";
        // The output extension comes from the active conversion format. None keeps the source
        // extension, so "a.docx" keeps ".docx".
        switch (settings.ActiveSettings.ConversionFormat)
        {
        case ConversionFormats.None:
            convertExtension = Path.GetExtension(sFileName);
            break;
        case ConversionFormats.Tif:
            convertExtension = ".tif";
            break;
        case ConversionFormats.Pdf:
            convertExtension = ".pdf";
            break;
        case ConversionFormats.Jpeg:
            convertExtension = ".jpg";
            break;
        case ConversionFormats.Csv:
            convertExtension = ".csv";
            break;
        case ConversionFormats.Script:
            // Script conversion settings supercede generation activity -- no further conversion necessary
            if (fileFormat == SupportedFileFormats.PDF)
            {
                // A PDF with any PDF variant selected goes through the PDF classification.
                // convertExtension is still empty here, so the destination name has no extension,
                // for example "doc_c".
                if (ext.Equals("PDF") &&
                    settings.SelectedFileFormats.Any(p => p.ToString().StartsWith("PDF")))
                {
                    tempFiles.AddRange(ConvertAsposePdfInitial(sFileName,
                                                               Path.Combine(
                                                                   Path.GetDirectoryName(
                                                                       sFileName),
                                                                   Path.GetFileNameWithoutExtension(
                                                                       sFileName) + "_c" +
                                                                   convertExtension),
                                                               settings, doc, medium,
                                                               docProcess));
                }
                else
                {
                    tempFiles.Add(sFileName);
                }
            }
            else
            {
                // Any other source is handed to the script directly.
                var statusFile = ProcessScript(settings.ActiveSettings, sFileName, docProcess);
                tempFiles.Add(statusFile);
            }

            // Script results never count as generated.
            return (tempFiles, false);
        default:
            // Csv is handled above; any other conversion format is rejected here.
            throw new Exception("Unhandled conversion format: " +
                                settings.ActiveSettings.ConversionFormat);
        }

        // Text input is normalised into a new file. The detected encoding is used (UTF-8 without
        // BOM when detection returns null), unless the text contains U+FFFD, in which case
        // ISO-8859-1 is used. Bare LF becomes CRLF only when the text has no CRLF at all.
        // "list.csv" becomes "list_cco.csv", and later names derive from it, for example
        // "list_cco_c.pdf".
        if (ext.Equals("CSV") || ext.Equals("TXT"))
        {
            var encoding = TextEncodingDetector.DetectEncoding(sFileName);
            encoding ??= new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

            {
                var sString1 = File.ReadAllText(sFileName, encoding);
                if (sString1.Contains('�'))
                    sString1 = File.ReadAllText(sFileName, Encoding.GetEncoding("iso-8859-1"));
                if (!sString1.Contains("\r\n")) sString1 = sString1.Replace("\n", "\r\n");
                sFileName = Path.Combine(Path.GetDirectoryName(sFileName),
                    (Path.GetFileNameWithoutExtension(sFileName) + "_cco") + Path.GetExtension(sFileName));
                File.WriteAllText(sFileName, sString1, Encoding.UTF8);
            }
        }

        // A file is converted only when its own format is selected, or when it is a PDF and any
        // format whose name starts with PDF is selected. Otherwise the source passes through
        // unchanged.
        if ((validFileFormat &&
             settings.SelectedFileFormats.Contains(fileFormat)) ||
            (ext.Equals("PDF") && settings.SelectedFileFormats.Any(p =>
                                                                      p.ToString()
                                                                         .StartsWith("PDF"))))
        {
            // The family checks are independent and compare ext with the names in each family
            // enum. CAD, PowerPoint, Word and Excel conversions set isGenerated; PDF and image
            // conversions do not.
            if (Enum.GetNames(typeof(SupportedFileFormatsCad)).Where(p => p.Equals(ext)).Count() >
                0)
            {
                isGenerated = true;
                _progress.Report(new(
                                     "\t\tConvert file (.Cad conversion): " +
                                     Path.GetFileName(sFileName), _processId));
                tempFiles.AddRange(ConvertAsposeCad(sFileName,
                                                    Path.Combine(
                                                        Path.GetDirectoryName(sFileName),
                                                        Path.GetFileNameWithoutExtension(
                                                            sFileName) +
                                                        "_c" + convertExtension),
                                                    settings, doc, medium, docProcess));
            }

            if (Enum.GetNames(typeof(SupportedFileFormatsPowerPoint)).Where(p => p.Equals(ext))
                    .Count() > 0)
            {
                isGenerated = true;
                _progress.Report(new(
                                     "\t\tConvert file (.Slides conversion): " +
                                     Path.GetFileName(sFileName), _processId));
                tempFiles.AddRange(ConvertAsposeSlides(sFileName,
                                                       Path.Combine(
                                                           Path.GetDirectoryName(sFileName),
                                                           Path.GetFileNameWithoutExtension(
                                                               sFileName) +
                                                           "_c" + convertExtension),
                                                       settings, doc, medium, docProcess));
            }

            if (Enum.GetNames(typeof(SupportedFileFormatsWord)).Where(p => p.Equals(ext))
                    .Count() > 0)
            {
                _progress.Report(new(
                                     "\t\tConvert file (.Words conversion): " +
                                     Path.GetFileName(sFileName), _processId));
                isGenerated = true;
                // HTML goes to ConvertHtml with the target extension replacing the source's. XML
                // goes to the invoice transform when XmlUblToImage is set and to Aspose.Words
                // otherwise.
                switch (ext)
                {
                case "HTM":
                case "HTML":
                    tempFiles.AddRange(ConvertHtml(sFileName, Path.ChangeExtension(sFileName, convertExtension),
                                                   settings, doc, medium, docProcess));
                    break;
                case "XML":
                    if (settings.ActiveSettings.ActiveTypeSettings.XmlUblToImage)
                    {
                        tempFiles.AddRange(ConvertXmlUblToImage(sFileName,
                                                                Path
                                                                   .ChangeExtension(
                                                                        sFileName, convertExtension),
                                                                settings, doc, medium,
                                                                docProcess));
                    }
                    else
                    {
                        tempFiles.AddRange(ConvertAsposeWords(sFileName,
                                                              Path.Combine(
                                                                  Path.GetDirectoryName(
                                                                      sFileName),
                                                                  Path
                                                                     .GetFileNameWithoutExtension(
                                                                          sFileName) +
                                                                  "_c" + convertExtension),
                                                              settings, doc, medium,
                                                              docProcess));
                    }

                    break;
                default:
                    tempFiles.AddRange(ConvertAsposeWords(sFileName,
                                                          Path.Combine(
                                                              Path.GetDirectoryName(
                                                                  sFileName),
                                                              Path
                                                                 .GetFileNameWithoutExtension(
                                                                      sFileName) +
                                                              "_c" + convertExtension),
                                                          settings, doc, medium,
                                                          docProcess));

                    break;
                }
            }

            if (Enum.GetNames(typeof(SupportedFileFormatsExcel)).Where(p => p.Equals(ext))
                    .Count() > 0)
            {
                isGenerated = true;
                // For a CSV target, the workbook is exported as text, one file per sheet. The
                // extension is the name of ExcelConversionFormat with a leading dot.
                if ((settings.ActiveSettings.ConversionFormat != ConversionFormats.Csv))
                {
                    _progress.Report(
                        new("\t\tConvert file (.Cells conversion): " +
                            Path.GetFileName(sFileName), _processId));
                    var result = ConvertAsposeCells(sFileName,
                                                    Path.Combine(
                                                        Path.GetDirectoryName(sFileName),
                                                        Path.GetFileNameWithoutExtension(
                                                            sFileName) +
                                                        "_c" + convertExtension),
                                                    settings, doc, medium, docProcess);
                    tempFiles.AddRange(result.excelFiles);
                    // The Excel result decides whether Execute later splits the document into
                    // children.
                    doc.ExecuteSeparateChildren = result.generateDocs;
                }
                else
                {
                    var csvSettings =
                        settings.ActiveSettings.ActiveTypeSettings as ConversionSettings.CsvSettings;
                    convertExtension =
                        "." + csvSettings.ExcelConversionFormat.ToString();
                    _progress.Report(
                        new(
                            "\t\tConvert excel file (.Cells conversion) to txt file: " +
                            Path.GetFileName(sFileName), _processId));
                    tempFiles.AddRange(ConvertXlsToTxt(sFileName,
                                                       Path.Combine(
                                                           Path.GetDirectoryName(
                                                               sFileName),
                                                           Path
                                                              .GetFileNameWithoutExtension(
                                                                   sFileName) +
                                                           "_c" + convertExtension),
                                                       settings, doc, docProcess));
                }
            }

            if (ext.Equals("PDF"))
            {
                _progress.Report(new("\t\tConvert file (.Pdf conversion) " +
                                     Path.GetFileName(sFileName), _processId));

                tempFiles.AddRange(ConvertAsposePdfInitial(sFileName,
                                                           Path.Combine(
                                                               Path.GetDirectoryName(
                                                                   sFileName),
                                                               Path.GetFileNameWithoutExtension(
                                                                   sFileName) + "_c" +
                                                               convertExtension),
                                                           settings, doc, medium, docProcess));
            }

            // Images are converted unless the file name ends with "body.tif", checked
            // case-insensitively.
            if (Enum.GetNames(typeof(SupportedFileFormatsImages)).Where(p => p.Equals(ext))
                    .Count() > 0 && !sFileName.ToLower().EndsWith("body.tif"))
            {
                _progress.Report(
                    new("\t\tConvert file (.Imaging conversion) " +
                        Path.GetFileName(sFileName), _processId));

                ConvertTypeSettings convertTypeSettings =
                    settings.GetConvertTypeSettings((SupportedFileFormats)Enum.Parse(
                                                        typeof(SupportedFileFormats), ext));

                // HEIC to PDF takes two steps. The image is first converted to JPEG with default
                // JPEG settings under a GUID-named destination, which ConvertImage turns into
                // "<guid>_ct.jpg". Each intermediate is then converted to PDF, and the
                // intermediates are deleted. The HEIC source is not marked temporary and stays.
                if (ext.Equals("HEIC") && convertTypeSettings.ConversionFormat ==
                    ConversionFormats.Pdf)
                {
                    ConvertTypeSettings tifSettings =
                        new ConvertTypeSettings
                        {
                            ConversionFormat = ConversionFormats.Jpeg,
                            FileFormat = SupportedFileFormats.HEIC,
                            ActiveTypeSettings = new ConversionSettings.JpegSettings()
                        };

                    var tempTifs = ConvertImage(sFileName,
                                                Path.Combine(Path.GetDirectoryName(sFileName),
                                                             Guid.NewGuid() + ".tif"),
                                                tifSettings, false, doc, docProcess);
                    foreach (string s in tempTifs)
                    {
                        tempFiles.AddRange(ConvertImage(s,
                                                        Path.Combine(
                                                            Path.GetDirectoryName(sFileName),
                                                            Path.GetFileNameWithoutExtension(
                                                                sFileName) + convertExtension),
                                                        convertTypeSettings, false, doc, docProcess));
                    }

                    foreach (string s in tempTifs)
                    {
                        File.Delete(s);
                    }
                }
                else
                {
                    // Other images use "<name><target extension>" without "_c", and ConvertImage
                    // adds "_cp" or "_ct", so "scan.png" converted to PDF gives "scan_cp.pdf".
                    tempFiles.AddRange(ConvertImage(sFileName,
                                                    Path.Combine(Path.GetDirectoryName(sFileName),
                                                                 Path
                                                                    .GetFileNameWithoutExtension(
                                                                         sFileName) +
                                                                 convertExtension),
                                                    convertTypeSettings, false, doc, docProcess));
                }
            }
        }

        // When no converter produced anything, the source path, possibly the re-encoded copy, is
        // returned as the only result.
        if (!tempFiles.Any())
        {
            tempFiles.Add(sFileName);
        }

        // Two collections and a wait for pending finalizers run after every file.
        GC.Collect();
        GC.Collect();
        GC.WaitForPendingFinalizers();

        return (tempFiles, isGenerated);
    }

    /// <summary>
    /// Runs a user conversion script on one file and returns the path with the extension the script
    /// reports. In designer mode the compiled scripting assembly is obtained from ScriptHandler,
    /// blocking until it is ready. Otherwise a loaded assembly whose full name contains the project
    /// id is used. The class is matched by name ignoring case and must derive from
    /// ConversionScriptBase.
    /// </summary>
    private string ProcessScript(ConvertTypeSettings settings, string sFileName, IDocumentProcess docProcess)
    {
        var scriptSettings =
            (settings.ActiveTypeSettings as ConversionSettings.ScriptSettings);
        Type? type = null;

        if (Global.ExecutingAssembly == ExecutingAssembly.Designer)
        {
            var assembly = ScriptHandler.GetCompilationAssembly(_ct).Result;
            type = assembly.ExportedTypes.FirstOrDefault(p => p.Name.Equals(scriptSettings.ScriptClass,
                                                                            StringComparison
                                                                               .InvariantCultureIgnoreCase));
        }
        else
        {
            // The project id is formatted with Guid.ToString(), the hyphenated lower-case form,
            // before the substring test.
            var assembly = 
                (AppDomain.CurrentDomain.GetAssemblies()
                   .FirstOrDefault(p => p.FullName.Contains(_projectId.ToString()))) ?? throw new Exception("ScriptHandler assembly was not loaded");

            type = assembly.ExportedTypes.FirstOrDefault(p => p.Name.Equals(scriptSettings.ScriptClass,
                                                                            StringComparison
                                                                               .InvariantCultureIgnoreCase));
        }

        if (type is null)
        {
            throw new Exception(
                "Script conversion '" + scriptSettings.ScriptClass +
                "' has no corresponding class in scripting solution");
        }

        var scriptObject = (ConversionScriptBase)Activator.CreateInstance(type);
        // Script logging goes to the progress sink: LogInfo with the Obsolete type and LogMsg with
        // Normal.
        scriptObject.LogInfo = s => { _progress.Report(new(s, _processId, ProgressTypes.Obsolete)); };
        scriptObject.LogMsg = s => { _progress.Report(new(s, _processId, ProgressTypes.Normal)); };
        scriptObject.CancellationToken = _ct;
        // Each run gets a new SCProcess initialised with the current document process.
        scriptObject.Batch = new SCProcess();
        scriptObject.Batch.Initialize(docProcess);

        // The script is told to write "<name>_sc<source ext>" and returns the actual extension.
        // "a.pdf" with a script returning "txt" yields "a_sc.txt", because a missing dot is added.
        var destFile = Path.Combine(Path.GetDirectoryName(sFileName),
                                    Path.GetFileNameWithoutExtension(sFileName) + "_sc" +
                                    Path.GetExtension(sFileName));
        var scriptedOutputExtension =
            scriptObject!.ConvertFile(sFileName, destFile);

        if (!scriptedOutputExtension.StartsWith("."))
            scriptedOutputExtension = "." + scriptedOutputExtension;

        return Path.ChangeExtension(destFile, scriptedOutputExtension);
    }

    /// <summary>
    /// Exports every worksheet of a workbook or CSV file as delimited text, one file per sheet.
    /// With several sheets the names follow the PDF sheet files, "&lt;dest
    /// name&gt;_&lt;sheet&gt;_&lt;index&gt;&lt;ext&gt;". Unlike the PDF route, empty sheets are not
    /// skipped. All errors are wrapped.
    /// </summary>
    public List<string> ConvertXlsToTxt(string srcFile, string destFile, ConvertSettings conv,
                                        WorkflowDocument wfd, IDocumentProcess docProcess)
    {
        var extension = Path.GetExtension(srcFile).ToUpper().Replace(".", "");
        var convertTypeSettings = conv.GetConvertTypeSettings(
            System.Enum.Parse<SupportedFileFormats>(extension));

        try
        {
            var tempFiles = new List<string>();

            Aspose.Cells.Workbook? wb = null;

            // CSV input is loaded as UTF-8, the encoding ConvertFile uses for its "_cco" copy.
            if (Path.GetExtension(srcFile).ToLower().Equals(".csv"))
            {
                var txtLoadOptions = new Aspose.Cells.TxtLoadOptions
                    {Encoding = System.Text.Encoding.UTF8};
                wb = new Aspose.Cells.Workbook(srcFile, txtLoadOptions);
            }
            else
            {
                wb = new Aspose.Cells.Workbook(srcFile);
            }

            var saveOptions = new Aspose.Cells.TxtSaveOptions
            {
                SeparatorString = (convertTypeSettings.ActiveTypeSettings as
                                       ConversionSettings.CsvSettings).ExcelTxtSeparator
            };

            // If a workbook has more than 1 worksheets, set the visiblility of all the
            // worksheets other than the first one to false explicitely
            for (int i = 1; i < wb.Worksheets.Count; i++)
            {
                // Every sheet after the first is hidden before the loop, so only the first is
                // visible for the first save.
                wb.Worksheets[i].SetVisible(false, true);
            }

            // Iterate over the worksheets
            for (int i = 0; i < wb.Worksheets.Count; i++)
            {
                // Get the worksheet 
                var sheet = wb.Worksheets[i];

                var sWBOutputFile = "";
                if (wb.Worksheets.Count > 1)
                {
                    sWBOutputFile = destFile.Replace(Path.GetFileName(destFile),
                                                     Path.GetFileNameWithoutExtension(
                                                         destFile) + "_" + sheet.Name +
                                                     "_" + i + Path.GetExtension(destFile));
                }
                else
                {
                    sWBOutputFile = destFile;
                }

                // The current sheet is made the active one before saving.
                wb.Worksheets.ActiveSheetIndex = i;
                wb.Save(sWBOutputFile, saveOptions);

                // Setting visibility of the current worksheet to false
                //so that next worksheet becomes visible and get processed
                if (i < wb.Worksheets.Count - 1)
                {
                    // The next sheet is shown before the current one is hidden, so at least one
                    // sheet is visible at every step.
                    wb.Worksheets[i + 1].SetVisible(true, false);
                    wb.Worksheets[i].SetVisible(false, false);
                }

                tempFiles.Add(sWBOutputFile);
            }

            return tempFiles;
        }
        catch (Exception e)
        {
            throw new AsposeConversionException(
                "Error converting file '" + srcFile + "' to txt. Message: " + e.Message,
                srcFile);
        }
    }

    /// <summary>
    /// Guesses an extension for a file of unknown type. PDF is tested first, then the format
    /// ImageMagick reports, matched by prefix so that variants such as PNG32 or TIFF64 map to .png
    /// or .tif. Anything else, or a failure to read the image, gives ".unk". The PDF probe is
    /// outside the try, so its exceptions reach the caller.
    /// </summary>
    public string IdentifyUnknownFileType(string sFile)
    {
        using (var f = new PdfFileInfo(sFile))
        {
            if (f.IsPdfFile)
            {
                return ".pdf";
            }
        }

        try
        {
            var image = new MagickImageInfo(sFile);

            if (image.Format.ToString().ToLower().StartsWith("png"))
            {
                return ".png";
            }

            if (image.Format.ToString().ToLower().StartsWith("bmp"))
            {
                return ".bmp";
            }

            if (image.Format.ToString().ToLower().StartsWith("jp"))
            {
                return ".jpg";
            }

            if (image.Format.ToString().ToLower().StartsWith("gif"))
            {
                return ".gif";
            }

            if (image.Format.ToString().ToLower().StartsWith("tif"))
            {
                return ".tif";
            }
        }
        catch (Exception)
        {
        }

        return ".unk";
    }

    /// <summary>
    /// Converts one medium and returns its output paths, or null when the medium has no file name.
    /// The medium stays generated if an Office or CAD converter ran, or if it was already generated
    /// and its file is a PDF. For PDFs that reach ConvertPdf, ConvertAsposePdfInitial has already
    /// reset the flag on the document's media before it is read here.
    /// </summary>
    private List<string> ConvertFile(Medium medium, IDocumentProcess docProcess,
                                     ConvertSettings settings, WorkflowDocument doc)
    {
        if (string.IsNullOrEmpty(medium.FileName))
        {
            return null;
        }

        var (files, generateDocs) = ConvertFile(medium.FileName, settings, doc, medium, docProcess);

        medium.IsGenerated = generateDocs || (medium.IsGenerated &&
                                              Path.GetExtension(medium.FileName)
                                                  .ToLower()
                                                  .Equals(".pdf"));
        return files;
    }

    /// <summary>
    /// Dispose does no work; Execute unloads the engine itself.
    /// </summary>
    public void Dispose()
    {
    }

    /// <summary>
    /// Renders every page of a PDF into one LZW-compressed TIFF at 200 DPI. The PDF is opened
    /// without a password.
    /// </summary>
    public void GenerateDocViewerTiff(string srcPdf, string destFile)
    {
        using (var doc = new Document(srcPdf))
        {
            // Instantiate Resolution object
            var resolution = new Resolution(200);
            // Create TiffSettings object
            var tiffSettings = new TiffSettings {Compression = CompressionType.LZW};

            // Instantiate TiffDevice device
            var tiffDevice = new TiffDevice(resolution, tiffSettings);

            // Convert the document and save the image to file
            tiffDevice.Process(doc, destFile);
        }
    }

    /// <summary>
    /// Renders one page as a JPEG at 200 DPI and quality 50. iPage is one-based in both branches:
    /// Aspose page collections start at 1, and for other files frame iPage − 1 is read, with values
    /// below 1 reading the first frame.
    /// </summary>
    public void GenerateDocViewerJpeg(string srcFile, string destFile, int iPage)
    {
        if (Path.GetExtension(srcFile).ToLower().Equals(".pdf"))
        {
            using (var doc = new Document(srcFile))
            {
                var imageDevice = new JpegDevice(new(200), 50);
                imageDevice.Process(doc.Pages[iPage], destFile);
            }

            return;
        }

        var magickReadSettings = new MagickReadSettings
        {
            FrameIndex = (uint?)Math.Max(0, iPage - 1), FrameCount = 1
        };
        using (var image = new MagickImage(srcFile, magickReadSettings))
        {
            image.Quality = 50;
            // Resample sets both axes to 200 DPI, scaling the pixels from the image's stored
            // density.
            image.Resample(200, 200);

            image.Settings.Compression = CompressionMethod.JPEG;

            image.Write(destFile);
        }
    }

    /// <summary>
    /// Opens the PDF without a password and returns its page count.
    /// </summary>
    public int GetPdfPageCount(string srcFile)
    {
        using (Document doc = new(srcFile))
        {
            return doc.Pages.Count;
        }
    }
}
