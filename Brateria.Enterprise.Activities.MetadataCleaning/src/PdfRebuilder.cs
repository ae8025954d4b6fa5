/*
 * Produces a rebuilt copy of a PDF with annotations and embedded files stripped, by one of two
 * paths chosen by the text layer mode. In the default path Foxit extracts the pages into a new
 * file, keeping the structure tree when asked, and retries without it if any later step fails. In
 * the OCR path Aspose renders each page to a PNG image and lays an invisible text layer from a
 * stored OCR result over it. Both paths then delete annotations and embedded files with Aspose,
 * scan the saved bytes for leftover link or annotation markers, and check that Foxit and Aspose
 * both open the file with the source page count. The returned result reports source and output
 * counts side by side.
 */
using System.Text.RegularExpressions;
using Aspose.Pdf;
using foxit.common;
using foxit.common.fxcrt;
using foxit.pdf;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using PageRange = foxit.common.Range;
using Path = System.IO.Path;
using Resolution = Aspose.Pdf.Devices.Resolution;

namespace Brateria.Enterprise.Activities.MetadataCleaning;

/// <summary>
/// Rebuilds a PDF into a minimal, conservative output document.
///
/// Source annotations and attached files are counted, but the rebuilt PDF
/// intentionally contains neither.
/// </summary>
public sealed class PdfRebuilder
{
    /// <summary>
    /// Bit OR'd into the Foxit extract options only when a structure tree is requested; otherwise
    /// the options stay zero.
    /// </summary>
    private const int ExtractPagesOptionStructureTree = 0x0002;

    /// <summary>
    /// Matches "/Annots" followed by "[" whose next non-space character is not "]". For example,
    /// "/Annots [12 0 R]" matches but "/Annots [ ]" does not, so empty annotation arrays are
    /// tolerated.
    /// </summary>
    private static readonly Regex _nonEmptyAnnotsRegex = new(
        @"/Annots\s*\[(?!\s*\])",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Any one of these markers anywhere in the raw file text counts as residual. The match is
    /// case-insensitive and allows optional whitespace between the key and the name.
    /// </summary>
    private static readonly Regex _residualInteractiveRegex = new(
        @"/Subtype\s*/Link|/Type\s*/Annot|/S\s*/URI|/URI\(|/Subtype\s*/Text|/Subtype\s*/FileAttachment|/Subtype\s*/Popup",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public PdfRebuilderResult Rebuild(Medium medium, string outputFilePath)
    {
        return Rebuild(medium, outputFilePath, new PdfRebuilderOptions());
    }

    /// <summary>
    /// This overload passes the medium through, which the OCR text layer mode needs to find its OCR
    /// results.
    /// </summary>
    public PdfRebuilderResult Rebuild(Medium medium, string outputFilePath, PdfRebuilderOptions options)
    {
        ArgumentNullException.ThrowIfNull(medium);
        ArgumentException.ThrowIfNullOrWhiteSpace(medium.FileName);

        return RebuildInternal(medium.FileName, outputFilePath, options, medium);
    }

    public PdfRebuilderResult Rebuild(string inputFilePath, string outputFilePath)
    {
        return Rebuild(inputFilePath, outputFilePath, new PdfRebuilderOptions());
    }

    /// <summary>
    /// No medium is passed, so choosing the OCR text layer mode with this overload throws in
    /// ResolveOcrResult.
    /// </summary>
    public PdfRebuilderResult Rebuild(string inputFilePath, string outputFilePath, PdfRebuilderOptions options)
    {
        return RebuildInternal(inputFilePath, outputFilePath, options, medium: null);
    }

    private PdfRebuilderResult RebuildInternal(
        string inputFilePath,
        string outputFilePath,
        PdfRebuilderOptions options,
        Medium? medium)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(inputFilePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputFilePath);
        ArgumentNullException.ThrowIfNull(options);

        if (!File.Exists(inputFilePath))
        {
            throw new FileNotFoundException("Input PDF file was not found.", inputFilePath);
        }

        // For a bare file name the directory part is empty, so no directory is created and the
        // file is written relative to the current directory.
        var outputDirectory = Path.GetDirectoryName(outputFilePath);
        if (!string.IsNullOrWhiteSpace(outputDirectory))
        {
            Directory.CreateDirectory(outputDirectory);
        }

        // The Foxit engine must be initialized before any PDFDoc is constructed.
        FoxitInitializer.InitializeEngine();

        using var sourceDoc = new PDFDoc(inputFilePath);
        sourceDoc.Load(null);

        var sourcePageCount = sourceDoc.GetPageCount();
        // Throws before any PDF is written, although the output directory may already have been
        // created.
        if (sourcePageCount == 0)
        {
            throw new InvalidOperationException("The source PDF contains no pages to rebuild.");
        }

        // Counted through Aspose by reopening the file, separately from the Foxit document.
        var sourceAnnotationCount = CountAsposeAnnotations(inputFilePath);
        var sourceWasTagged = sourceDoc.IsTaggedPDF();
        // A tag tree is requested only when the text layer mode is the enum's default value, the
        // option allows it and the source is tagged. Only in that case can the fallback retry
        // below run.
        var structureTreeWasRequested = options.TextLayerMode == default
                                        && options.PreserveStructureTree
                                        && sourceWasTagged;
        // OCR selection happens before any PDF is written, so a missing or incomplete OCR result
        // throws without producing output.
        OcrResult? selectedOcrResult = options.TextLayerMode == PdfRebuilderTextLayerMode.RebuildFromMediumOcrResult
            ? ResolveOcrResult(medium, options, sourcePageCount)
            : null;

        if (options.TextLayerMode == PdfRebuilderTextLayerMode.RebuildFromMediumOcrResult)
        {
            // The null-forgiving operator holds because ResolveOcrResult throws instead of
            // returning null.
            RebuildFromRenderedPages(inputFilePath, outputFilePath, selectedOcrResult!, sourcePageCount, options);
            ValidateReadable(outputFilePath, sourcePageCount);

            // Reopened with Foxit only to report the output page count and whether the output is
            // tagged.
            using var rebuiltDocument = new PDFDoc(outputFilePath);
            rebuiltDocument.Load(null);

            var outputAnnotationCount = CountAsposeAnnotations(outputFilePath);
            var outputAttachmentCount = CountEmbeddedFiles(outputFilePath);

            // The structure tree flags are always false on this path, since the page content is
            // replaced by rendered images.
            return new PdfRebuilderResult
            {
                SourcePageCount = sourcePageCount,
                OutputPageCount = rebuiltDocument.GetPageCount(),
                SourceAnnotationCount = sourceAnnotationCount,
                OutputAnnotationCount = outputAnnotationCount,
                SourceEmbeddedFileCount = CountEmbeddedFiles(inputFilePath),
                OutputEmbeddedFileCount = outputAttachmentCount,
                SourceWasTagged = sourceWasTagged,
                OutputIsTagged = rebuiltDocument.IsTaggedPDF(),
                StructureTreeWasRequested = false,
                StructureTreeWasRetained = false,
                TextLayerMode = options.TextLayerMode,
                OcrTextLayerWasApplied = true,
                SelectedOcrProfileId = selectedOcrResult?.ProfileId
            };
        }

        var extractOptions = 0;
        if (structureTreeWasRequested)
        {
            extractOptions |= ExtractPagesOptionStructureTree;
        }

        if (File.Exists(outputFilePath))
        {
            File.Delete(outputFilePath);
        }

        var structureTreeWasRetained = false;

        try
        {
            ExtractPages(sourceDoc, outputFilePath, sourcePageCount, extractOptions);
            StripInteractiveArtifacts(outputFilePath);
            ValidateReadable(outputFilePath, sourcePageCount);
            // Set only after extraction, stripping and validation all succeed. When the catch path
            // runs, it stays false.
            structureTreeWasRetained = structureTreeWasRequested;
        }
        catch when (structureTreeWasRequested)
        {
            if (File.Exists(outputFilePath))
            {
                File.Delete(outputFilePath);
            }

            // Some otherwise valid PDFs can have malformed source structure
            // entries. The requested conservative fallback is to keep all pages
            // and content while discarding only the reconstructed tag tree.
            ExtractPages(sourceDoc, outputFilePath, sourcePageCount, 0);
            StripInteractiveArtifacts(outputFilePath);
            ValidateReadable(outputFilePath, sourcePageCount);
        }

        // The counts are read from the final file, whichever attempt produced it.
        using var outputDocument = new PDFDoc(outputFilePath);
        outputDocument.Load(null);

        var outputPageCount = outputDocument.GetPageCount();
        var outputAnnotations = CountAsposeAnnotations(outputFilePath);
        var outputEmbeddedFiles = CountEmbeddedFiles(outputFilePath);

        return new PdfRebuilderResult
        {
            SourcePageCount = sourcePageCount,
            OutputPageCount = outputPageCount,
            SourceAnnotationCount = sourceAnnotationCount,
            OutputAnnotationCount = outputAnnotations,
            SourceEmbeddedFileCount = CountEmbeddedFiles(inputFilePath),
            OutputEmbeddedFileCount = outputEmbeddedFiles,
            SourceWasTagged = sourceWasTagged,
            OutputIsTagged = outputDocument.IsTaggedPDF(),
            StructureTreeWasRequested = structureTreeWasRequested,
            StructureTreeWasRetained = structureTreeWasRetained && outputDocument.IsTaggedPDF(),
            TextLayerMode = options.TextLayerMode,
            OcrTextLayerWasApplied = false
        };
    }

    private static void ExtractPages(PDFDoc sourceDoc, string outputFilePath, int sourcePageCount, int extractOptions)
    {
        // No pages are added to the range. The page count check in ValidateReadable afterwards
        // confirms how many pages arrived.
        var pageRange = new PageRange();

        // With a null pause callback, the extraction is driven synchronously by
        // ContinueProgressive, and the progressive object is disposed when this method returns.
        using var progressive = sourceDoc.StartExtractPages(outputFilePath, extractOptions, pageRange, (PauseCallback?)null);
        ContinueProgressive(progressive, "extract PDF pages");
    }

    /// <summary>
    /// Calls Continue until the state is no longer e_ToBeContinued. Any end state other than
    /// e_Finished, or a null progressive, throws with the operation name in the message.
    /// </summary>
    private static void ContinueProgressive(Progressive? progressive, string operationName)
    {
        if (progressive is null)
        {
            throw new InvalidOperationException($"Foxit did not start the progressive operation to {operationName}.");
        }

        Progressive.State state;
        do
        {
            state = progressive.Continue();
        }
        while (state == Progressive.State.e_ToBeContinued);

        if (state != Progressive.State.e_Finished)
        {
            throw new InvalidOperationException($"Foxit failed to {operationName}.");
        }
    }

    /// <summary>
    /// Deletes every page annotation and all embedded files, drops unused objects and streams,
    /// saves over the same path, then rescans the saved bytes. Only that final scan decides
    /// success.
    /// </summary>
    private static void StripInteractiveArtifacts(string filePath)
    {
        using var doc = new Aspose.Pdf.Document(filePath);
        for (var pageNumber = 1; pageNumber <= doc.Pages.Count; pageNumber++)
        {
            var page = doc.Pages[pageNumber];
            // Aspose collections are 1-based. Walking from Count down to 1 keeps the remaining
            // lower indices valid as each deletion shrinks the collection.
            for (var annotationIndex = page.Annotations.Count; annotationIndex > 0; annotationIndex--)
            {
                var annotation = page.Annotations[annotationIndex];
                try
                {
                    // Tries Delete first and then Remove. If both throw, the annotation is left,
                    // and the byte scan after saving will reject the file.
                    page.Annotations.Delete(annotation);
                }
                catch
                {
                    try
                    {
                        page.Annotations.Remove(annotation);
                    }
                    catch
                    {
                        // Validation below is the final authority; continue
                        // trying remaining annotations if one cannot be removed.
                    }
                }
            }
        }

        doc.EmbeddedFiles.Delete();
        // Removing unused objects after the deletions keeps orphaned annotation and attachment
        // objects from staying in the saved file, where the byte scan would find them.
        doc.OptimizeResources(new Aspose.Pdf.Optimization.OptimizationOptions
        {
            RemoveUnusedObjects = true,
            RemoveUnusedStreams = true
        });
        doc.Save(filePath);

        // Throws when the saved file still contains a mailto link, a non-empty /Annots array or
        // one of the interactive markers.
        ValidateNoInteractiveArtifacts(filePath);
    }

    /// <summary>
    /// Builds a new document with one image-only page per source page, overlays the OCR words as
    /// invisible text, saves it, then runs the same stripping and validation as the default path.
    /// </summary>
    private static void RebuildFromRenderedPages(
        string inputFilePath,
        string outputFilePath,
        OcrResult ocrResult,
        int expectedPageCount,
        PdfRebuilderOptions options)
    {
        using var sourceDocument = new Aspose.Pdf.Document(inputFilePath);
        using var rebuiltDocument = new Aspose.Pdf.Document();
        var renderedStreams = new List<MemoryStream>();

        try
        {
            // Preserve the source page sizes rather than normalizing every
            // page to the default media box.
            rebuiltDocument.PageInfo.Margin = new MarginInfo(0, 0, 0, 0);

            // Each rebuilt page gets zero margins and the displayed width and height, so the image
            // fills it exactly.
            for (var pageNumber = 1; pageNumber <= sourceDocument.Pages.Count; pageNumber++)
            {
                var sourcePage = sourceDocument.Pages[pageNumber];
                var rebuiltPage = rebuiltDocument.Pages.Add();
                rebuiltPage.PageInfo.Margin = new MarginInfo(0, 0, 0, 0);
                // The rendered image already shows the displayed orientation, so the rebuilt page
                // takes the rotated size and carries no rotation of its own.
                var displayedRect = sourcePage.GetPageRect(true);
                rebuiltPage.PageInfo.Width = displayedRect.Width;
                rebuiltPage.PageInfo.Height = displayedRect.Height;
                rebuiltPage.Rotate = Aspose.Pdf.Rotation.None;

                // At the default 200 DPI a US Letter page of 612 by 792 points renders to about
                // 1700 by 2200 pixels.
                var renderedImage = RenderPageToPng(sourcePage, options.OcrRebuiltVisualLayerResolutionDpi);
                renderedStreams.Add(renderedImage);

                // The rendered stream is kept in renderedStreams, because the Image paragraph
                // still refers to it until the document is saved.
                rebuiltPage.Paragraphs.Add(new Aspose.Pdf.Image
                {
                    ImageStream = renderedImage,
                    FixWidth = displayedRect.Width,
                    FixHeight = displayedRect.Height
                });
            }

            // Text is added after every image page exists, because the overlay looks pages up by
            // number in this document.
            OverlayOcrTextLayer(rebuiltDocument, ocrResult);

            rebuiltDocument.OptimizeResources(new Aspose.Pdf.Optimization.OptimizationOptions
            {
                AllowReusePageContent = true,
                LinkDuplcateStreams = true,
                RemoveUnusedObjects = true,
                RemoveUnusedStreams = true
            });

            rebuiltDocument.Save(outputFilePath);
        }
        finally
        {
            // Streams are disposed only after Save, including when an earlier step throws.
            foreach (var stream in renderedStreams)
            {
                stream.Dispose();
            }
        }

        // This rebuild path must never fall back to preserving the original
        // source page/text layer if the rendered approach fails.
        StripInteractiveArtifacts(outputFilePath);
        // Throws if the saved file does not open in both libraries with the source page count.
        ValidateReadable(outputFilePath, expectedPageCount);
    }

    private static MemoryStream RenderPageToPng(Aspose.Pdf.Page sourcePage, int resolutionDpi)
    {
        var renderedImage = new MemoryStream();
        var pngDevice = new Aspose.Pdf.Devices.PngDevice(new Resolution(resolutionDpi));
        pngDevice.Process(sourcePage, renderedImage);
        // Rewinds so the image is read from its first byte rather than from the end where
        // PngDevice stopped writing.
        renderedImage.Position = 0;
        return renderedImage;
    }

    /// <summary>
    /// Treats word geometry as fractions of the page size with a top-left origin, and converts it
    /// to points with a bottom-left origin.
    /// </summary>
    private static void OverlayOcrTextLayer(Aspose.Pdf.Document document, OcrResult ocrResult)
    {
        foreach (var ocrPage in ocrResult.Pages.OrderBy(p => p.PageIndex))
        {
            // PageIndex is zero-based; indices that fall outside the document's pages are skipped.
            var documentPageNumber = ocrPage.PageIndex + 1;
            if (documentPageNumber < 1 || documentPageNumber > document.Pages.Count)
            {
                continue;
            }

            var page = document.Pages[documentPageNumber];
            var pageWidth = (double)page.PageInfo.Width;
            var pageHeight = (double)page.PageInfo.Height;
            var textBuilder = new Aspose.Pdf.Text.TextBuilder(page);

            foreach (var word in ocrPage.Words)
            {
                // Blank words are skipped, so they add no text and are never measured.
                if (string.IsNullOrWhiteSpace(word.Text))
                {
                    continue;
                }

                // Example on a 600 by 800 page with Left 0.1, Top 0.2, Width 0.3 and Height 0.05:
                // left 60, width 180, height 40, bottom 800 - 0.25 × 800 = 600.
                var left = word.Left * pageWidth;
                var height = word.Height * pageHeight;
                var width = word.Width * pageWidth;
                var bottom = pageHeight - ((word.Top + word.Height) * pageHeight);
                // A height of 40 gives a font size of 34. The size is clamped to between 1 and 72.
                var fontSize = (float)Math.Max(1, Math.Min(height * 0.85, 72));
                var fragment = new Aspose.Pdf.Text.TextFragment(word.Text);
                fragment.TextState.Font = Aspose.Pdf.Text.FontRepository.FindFont("Arial");
                fragment.TextState.FontSize = fontSize;
                // A transparent colour and invisible rendering keep the text selectable and
                // searchable without drawing over the image.
                fragment.TextState.ForegroundColor = Aspose.Pdf.Color.Transparent;
                fragment.TextState.RenderingMode = Aspose.Pdf.Text.TextRenderingMode.Invisible;

                if (width > 0)
                {
                    var measuredWidth = fragment.TextState.MeasureString(word.Text);
                    if (measuredWidth > 0)
                    {
                        // Stretches the text to the OCR box width. For example, a box 180 wide and
                        // a measured width of 120 give 150 percent.
                        fragment.TextState.HorizontalScaling = (float)((width / measuredWidth) * 100d);
                    }
                }

                fragment.Position = new Aspose.Pdf.Text.Position(left, bottom);
                textBuilder.AppendText(fragment);
            }
        }
    }

    /// <summary>
    /// Keeps non-null results of type Ocr that have at least one page. It takes the one matching
    /// the requested profile id, or the first when none is given, and rejects it unless it covers
    /// every source page.
    /// </summary>
    private static OcrResult ResolveOcrResult(Medium? medium, PdfRebuilderOptions options, int expectedPageCount)
    {
        if (medium is null)
        {
            throw new InvalidOperationException("Rebuilding the text layer from OCR requires the Medium instance that contains the OCR results.");
        }

        var successfulResults = medium.OcrResults
            .Where(result => result is not null
                             && result.ResultType == RecogResultTypes.Ocr
                             && result.Pages.Any())
            .ToList();

        var selected = options.OcrResultProfileId.HasValue
            ? successfulResults.FirstOrDefault(result => result.ProfileId == options.OcrResultProfileId.Value)
            : successfulResults.FirstOrDefault();

        if (selected is null)
        {
            throw new InvalidOperationException("The supplied medium does not contain a usable OCR result for rebuilding the PDF text layer.");
        }

        // Example with 3 pages and indices {0, 1, 1, 5}: 5 is dropped and the duplicate is merged,
        // leaving {0, 1}. That count of 2 is not 3, so the method throws.
        var pageIndices = selected.Pages
            .Select(page => page.PageIndex)
            .Where(pageIndex => pageIndex >= 0 && pageIndex < expectedPageCount)
            .Distinct()
            .OrderBy(pageIndex => pageIndex)
            .ToList();

        if (pageIndices.Count != expectedPageCount)
        {
            throw new InvalidOperationException(
                $"The selected OCR result does not cover all {expectedPageCount} pages of the source PDF.");
        }

        return selected;
    }
    private static void ValidateNoInteractiveArtifacts(string filePath)
    {
        // Latin1 maps each byte to one character, so the raw bytes can be scanned as text without
        // decoding errors.
        var bytes = File.ReadAllText(filePath, System.Text.Encoding.Latin1);

        if (bytes.Contains("mailto:", StringComparison.OrdinalIgnoreCase)
            || _nonEmptyAnnotsRegex.IsMatch(bytes)
            || _residualInteractiveRegex.IsMatch(bytes))
        {
            throw new InvalidOperationException("The rebuilt PDF still contains residual annotation or link artifacts.");
        }
    }

    private static int CountEmbeddedFiles(string filePath)
    {
        using var doc = new Aspose.Pdf.Document(filePath);
        return doc.EmbeddedFiles.Count;
    }

    /// <summary>
    /// Sums the annotation counts of all pages, using the 1-based page indexing of Aspose.
    /// </summary>
    private static int CountAsposeAnnotations(string filePath)
    {
        using var doc = new Aspose.Pdf.Document(filePath);
        var annotationCount = 0;
        for (var pageNumber = 1; pageNumber <= doc.Pages.Count; pageNumber++)
        {
            annotationCount += doc.Pages[pageNumber].Annotations.Count;
        }

        return annotationCount;
    }

    /// <summary>
    /// The file must open in Foxit and in Aspose, and both must report exactly the expected page
    /// count. The Foxit document is closed before Aspose opens the file.
    /// </summary>
    private static void ValidateReadable(string filePath, int expectedPageCount)
    {
        using (var foxitDoc = new PDFDoc(filePath))
        {
            foxitDoc.Load(null);

            var actualPageCount = foxitDoc.GetPageCount();
            if (actualPageCount != expectedPageCount)
            {
                throw new InvalidOperationException(
                    $"Foxit opened the rebuilt PDF but reported {actualPageCount} pages instead of {expectedPageCount}.");
            }
        }

        using var asposeDoc = new Aspose.Pdf.Document(filePath);
        var actualAsposePageCount = asposeDoc.Pages.Count;
        if (actualAsposePageCount != expectedPageCount)
        {
            throw new InvalidOperationException(
                $"Aspose opened the rebuilt PDF but reported {actualAsposePageCount} pages instead of {expectedPageCount}.");
        }
    }


}

/// <summary>
/// Reports source and output counts together, so callers can compare what the rebuild removed.
/// </summary>
public sealed class PdfRebuilderResult
{
    public int SourcePageCount { get; init; }
    public int OutputPageCount { get; init; }

    public int SourceAnnotationCount { get; init; }
    public int OutputAnnotationCount { get; init; }

    public int SourceEmbeddedFileCount { get; init; }
    public int OutputEmbeddedFileCount { get; init; }

    public bool SourceWasTagged { get; init; }
    public bool OutputIsTagged { get; init; }

    public bool StructureTreeWasRequested { get; init; }
    /// <summary>
    /// True only when the first extraction with the tag tree succeeded and the output is tagged.
    /// </summary>
    public bool StructureTreeWasRetained { get; init; }

    public PdfRebuilderTextLayerMode TextLayerMode { get; init; }
    public bool OcrTextLayerWasApplied { get; init; }
    /// <summary>
    /// Set only on the OCR path, from the profile id of the selected OCR result.
    /// </summary>
    public Guid? SelectedOcrProfileId { get; init; }
}

public sealed class PdfRebuilderOptions
{
    /// <summary>
    /// The default value selects Foxit page extraction; RebuildFromMediumOcrResult selects the
    /// rendered-image path.
    /// </summary>
    public PdfRebuilderTextLayerMode TextLayerMode { get; init; }
    public bool PreserveStructureTree { get; init; } = true;
    public Guid? OcrResultProfileId { get; init; }
    /// <summary>
    /// Resolution in DPI for rendering each page on the OCR path.
    /// </summary>
    public int OcrRebuiltVisualLayerResolutionDpi { get; init; } = 200;
}
