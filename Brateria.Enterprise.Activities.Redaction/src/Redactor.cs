/*
 * Redacts the PDF documents of a workflow batch. Each removal zone from the extraction results is
 * painted white on the page images inside the ABBYY engine, the pages are OCRed again, and a new
 * searchable PDF is exported that the document's single medium then points to. Execute checks
 * every input and records its color mode. It then sends documents through one whole-document pass
 * with PDF/UA output or, when a page or size limit trips or that pass fails, through a per-page
 * split, redact and merge path. Afterwards OCR text inside the zones is removed, zone descriptions
 * are written, metadata is reset and annotations and embedded files are stripped. Temporary
 * copies, split pages and rasters are deleted at the end unless some medium still refers to them.
 */
using Aspose.Pdf;
using Aspose.Pdf.Devices;
using Aspose.Pdf.Optimization;
using FREngine;
using Brateria.Enterprise.Activities.Redaction.Engines;
using Brateria.Enterprise.Activities.Redaction.Settings;
using Brateria.Enterprise.Activities.ZoneRemoval.Common;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Helpers;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using static Brateria.Enterprise.Activities.Redaction.Settings.RedactionSettings;

namespace Brateria.Enterprise.Activities.Redaction;

[SupportedOSPlatform("windows")]
public sealed partial class Redactor : IActivity, IDisposable
{
    /// <summary>
    /// Fill color for removal zones as a 0xRRGGBB integer, so painted areas become white before OCR
    /// and export.
    /// </summary>
    private const int AbbyyWhiteRemovalColor = 0xFFFFFF;
    /// <summary>
    /// Export resolution used for pages flagged for high-quality export, in place of the configured
    /// resolution.
    /// </summary>
    private const int HighQualityExportResolutionDpi = 300;
    /// <summary>
    /// JPEG quality used for color pictures on pages flagged for high-quality export, in place of
    /// the configured quality.
    /// </summary>
    private const int HighQualityExportJpegQuality = 85;
    /// <summary>
    /// Minimum share of the page area an image placement must cover to count as a full-page scan
    /// when picking a backup raster resolution. For example, a 500x700 pt image on a 595x842 pt
    /// page covers about 0.70 and is ignored.
    /// </summary>
    private const double FullPageImageCoverageThreshold = 0.75;
    /// <summary>
    /// Largest difference in points allowed per side when an exported page is compared with its
    /// source page size.
    /// </summary>
    private const double PageSizeTolerancePoints = 5d;

    private readonly IProgress<ProgressMessage> _progress;
    private readonly int _processId;
    private readonly CancellationToken _ct;

    /// <summary>
    /// Interval between "still working" messages sent during long operations by
    /// ExecuteWithProgressHeartbeat. The first message comes one interval after the start.
    /// </summary>
    private static readonly TimeSpan ProgressHeartbeatInterval = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Stores the progress sink, the process id stamped on every message and the token checked
    /// between documents, between pages and while throttling.
    /// </summary>
    public Redactor(IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
    {
        _progress = progress;
        _processId = processId;
        _ct = ct;
    }

    /// <summary>
    /// Runs the whole redaction for the current export documents and returns true when it
    /// completes. Any error that is not absorbed by the ignore-errors rule is thrown to the caller,
    /// and temporary files are still cleaned up on the way out.
    /// </summary>
    public bool Execute(IDocumentProcess docProcess, SettingsProfile baseSettings, IFieldPopulator pop)
    {
        // Only a RedactionSettings profile is accepted; any other profile type raises
        // ArgumentException before any file is touched.
        var settings = baseSettings as RedactionSettings ?? throw new ArgumentException("Redaction activity requires RedactionSettings.", nameof(baseSettings));
        // Collects split page files and per-page outputs from the fallback path. The finally block
        // deletes them unless a medium still refers to them.
        var cleanupFiles = new List<string>();
        // Color mode detected per source path, compared case-insensitively. Both redaction paths
        // look up the current media file name here and use the configured ColorMode when no entry
        // exists.
        var sourceColorModes = new Dictionary<string, RedactionImageColorMode>(StringComparer.OrdinalIgnoreCase);
        // When true, a document that fails is flagged as Error and skipped, but only if the batch
        // holds at least one other document. Otherwise the exception ends the run.
        bool ignoreErrorDocuments = docProcess.ISelectedWorkflow?.IgnoreErrorDocuments ?? false;

        try
        {
            // Reports every document name up front so the log shows the batch size before the slow
            // work starts.
            var documents = docProcess.CurrentExportDocuments.ToList();
            for (int documentIndex = 0; documentIndex < documents.Count; documentIndex++)
            {
                _progress.Report(new ProgressMessage(
                    $"Redaction document {documentIndex + 1}/{documents.Count}: {GetProgressDocumentName(documents[documentIndex])}",
                    _processId,
                    ProgressTypes.Normal));
            }

            // Has to run before routing. It rejects inputs with several media or non-PDF files,
            // removes OCR text in zones, records the color mode under the file name both paths use
            // as a key, and stores the unmodified file name used later to check page sizes.
            PrepareInputDocuments(docProcess, settings, sourceColorModes, ignoreErrorDocuments);

            var wholeDocumentCompliantDocs = new HashSet<WorkflowDocument>();
            // Split/merge redaction does not emit PDF/UA, so non-annotation documents that exceed
            // configured page/size limits are diverted to it before any whole-document ABBYY path.
            var nonAnnotationDocs = docProcess.CurrentExportDocuments
                .Where(p => p.DocumentState.State != DocumentState.DocumentStates.Error)
                .ToList();
            // Maps each document that hits a page or size limit to its reasons. Those documents
            // skip the whole-document pass, and all other non-error documents become candidates
            // for it.
            var fallbackTriggerReasons = GetFallbackTriggerDocuments(nonAnnotationDocs, settings);
            var wholeDocumentCandidates = nonAnnotationDocs.Where(p => !fallbackTriggerReasons.ContainsKey(p)).ToList();
            var localFallbackDocs = new List<WorkflowDocument>();

            // Every triggered document is logged as a warning and queued for the split/merge path,
            // which produces no PDF/UA output.
            foreach (var fallbackTriggered in fallbackTriggerReasons)
            {
                _progress.Report(new ProgressMessage(
                    $"Redaction split/merge fallback trigger hit for {fallbackTriggered.Key.StoredName}: {fallbackTriggered.Value}. Skipping ABBYY whole-document PDF/UA redaction.",
                    _processId,
                    ProgressTypes.Warning));
                localFallbackDocs.Add(fallbackTriggered.Key);
            }

            // The whole-document pass is all or nothing: one candidate with several media, a
            // non-PDF file or any high-quality page sends every candidate to the split/merge path.
            // An empty candidate list also returns false here.
            if (CanProcessAllDocumentsWholeDocument(wholeDocumentCandidates))
            {
                try
                {
                    // Documents are converted one by one, and each medium is repointed to its
                    // "_red" output as soon as that document finishes. So when a later document
                    // fails, earlier ones reach the fallback already named "_red", and
                    // BuildRedactionOutputFileName turns that into "_redfb" instead of stacking
                    // suffixes.
                    ProcessWholeDocumentWithAbbyy(docProcess, wholeDocumentCandidates, settings, sourceColorModes);
                    foreach (var doc in wholeDocumentCandidates)
                    {
                        // Documents count as PDF/UA output only after every candidate succeeded.
                        // Only these are later checked for PDF/UA compliance.
                        wholeDocumentCompliantDocs.Add(doc);
                    }
                }
                catch (Exception ex)
                {
                    _progress.Report(new ProgressMessage(
                        "ABBYY whole-document redaction failed; falling back to split/merge redaction without PDF/UA. " + RedactionAbbyyEngine.FormatExceptionDetails(ex),
                        _processId,
                        ProgressTypes.Error));
                    // On any exception every candidate, including those already converted, goes to
                    // the split/merge path with a logged error. The whole-document result for
                    // converted files is then redone from their "_red" file.
                    localFallbackDocs.AddRange(wholeDocumentCandidates);
                }
            }
            else
            {
                localFallbackDocs.AddRange(wholeDocumentCandidates);
            }

            if (localFallbackDocs.Count > 0)
            {
                ProcessWithLocalSplitMergeFallback(docProcess, localFallbackDocs, settings, cleanupFiles, sourceColorModes);
            }

            // Final pass over a snapshot of the current documents. Documents flagged as Error,
            // before or during this loop, are left untouched.
            foreach (var doc in docProcess.CurrentExportDocuments.ToList())
            {
                if (doc.DocumentState.State != DocumentState.DocumentStates.Error)
                {
                    try
                    {
                        // Removes OCR words inside the removal zones again, so text extracted
                        // later cannot bring back redacted content.
                        ScrubOcrResultsInRemovalZones(doc);
                        // Each document gets metadata reset, annotations removed and description
                        // values written. The PDF/UA check runs only for documents from a fully
                        // successful whole-document pass.
                        ApplyPostExportPdfUpdates(doc, settings, wholeDocumentCompliantDocs.Contains(doc));
                        MarkRedactionOutput(doc);
                    }
                    catch (Exception ex)
                    {
                        // The same rule as in preparation: the error is absorbed only when
                        // ignoring is enabled and another document exists in the batch. With a
                        // single document the exception is rethrown.
                        if (ignoreErrorDocuments && docProcess.AllExportDocuments.Any(p => p != doc))
                        {
                            doc.DocumentState.State = DocumentState.DocumentStates.Error;
                            doc.DocumentState.Note = ex.Message;
                            _progress.Report(new ProgressMessage(
                                "Error applying redaction output guarantees: " + doc.Media.FirstOrDefault()?.FileName +
                                ". Document will be ignored from further processing. Message: " + ex.Message,
                                _processId,
                                ProgressTypes.Error));
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
            }

            return true;
        }
        finally
        {
            // Runs even after an exception or cancellation. Any file still named by a medium, such
            // as a finished output, is kept.
            DeleteTemporarySources(cleanupFiles, docProcess);
        }
    }

    /// <summary>
    /// Returns true only when the list is not empty and every document has exactly one ".pdf"
    /// medium with no page flagged for high-quality export. A single failing document returns false
    /// for the whole list.
    /// </summary>
    private static bool CanProcessAllDocumentsWholeDocument(IReadOnlyList<WorkflowDocument> docs)
    {
        if (docs.Count == 0)
        {
            return false;
        }

        foreach (var doc in docs)
        {
            if (doc.Media.Count != 1 || !Path.GetExtension(doc.Media[0].FileName).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (HasHighQualityExportPages(doc))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// True when any validation page of the first medium is flagged for high-quality export. Such
    /// documents always take the per-page path, where only the flagged pages get high-quality
    /// settings.
    /// </summary>
    private static bool HasHighQualityExportPages ( WorkflowDocument doc )
    {
        var medium = doc.Media.FirstOrDefault ( );
        return medium?.ValidationPages?.Any ( p => p.IsHighQualityExport ) == true;
    }

    /// <summary>
    /// Checks one zero-based page index of the first medium. The fallback uses this to give
    /// high-quality export settings to single split pages.
    /// </summary>
    private static bool IsHighQualityExportPage ( WorkflowDocument doc, int pageIndex )
    {
        var medium = doc.Media.FirstOrDefault ( );
        return medium?.ValidationPages?.Any ( p => p.Index == pageIndex && p.IsHighQualityExport ) == true;
    }

    /// <summary>
    /// Returns an empty map without touching any file when both the page limit and the size limit
    /// are zero or negative, meaning the triggers are off.
    /// </summary>
    private static Dictionary<WorkflowDocument, string> GetFallbackTriggerDocuments( IEnumerable<WorkflowDocument> docs, RedactionSettings settings)
    {
        Dictionary<WorkflowDocument, string> triggered = new();
        if (settings.FallbackTriggerPageLimit <= 0 && settings.FallBackTriggerFileSize <= 0)
        {
            return triggered;
        }

        foreach (var doc in docs)
        {
            if (IsFallbackTriggered(doc, settings, out var reason))
            {
                triggered[doc] = reason;
            }
        }

        return triggered;
    }

    /// <summary>
    /// Reasons are only collected for an existing ".pdf" file; anything else returns false with an
    /// empty reason. Both limits are checked separately and joined with "; ", so a document may
    /// list both a page and a size reason.
    /// </summary>
    private static bool IsFallbackTriggered(WorkflowDocument doc, RedactionSettings settings, out string reason)
    {
        var reasons = new List<string>();
        var sourceFile = doc.Media.FirstOrDefault()?.FileName;
        if (string.IsNullOrWhiteSpace(sourceFile) ||
            !File.Exists(sourceFile) ||
            !Path.GetExtension(sourceFile).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            reason = string.Empty;
            return false;
        }

        if (settings.FallbackTriggerPageLimit > 0)
        {
            var pageCount = GetFallbackTriggerPageCount(doc);
            // A page count of null (unreadable file) never trips the page limit. The limit is
            // inclusive: with a limit of 200, a 200-page file triggers.
            if (pageCount.HasValue && pageCount.Value >= settings.FallbackTriggerPageLimit)
            {
                reasons.Add($"page count {pageCount.Value} >= {settings.FallbackTriggerPageLimit}");
            }
        }

        if (settings.FallBackTriggerFileSize > 0)
        {
            var fileLength = new FileInfo(sourceFile).Length;
            // The size limit is set in KB. For example, 20480 KB becomes 20971520 bytes. A
            // 25,000,000-byte file passes that and is reported as ceil(24414.06) = 24415 KB.
            var triggerBytes = settings.FallBackTriggerFileSize * 1024L;
            if (fileLength >= triggerBytes)
            {
                reasons.Add($"file size {Math.Ceiling(fileLength / 1024d):0} KB >= {settings.FallBackTriggerFileSize} KB");
            }
        }

        reason = string.Join("; ", reasons);
        return reasons.Count > 0;
    }

    /// <summary>
    /// Uses the page count already stored on the medium when it is positive. Otherwise it opens a
    /// version-normalized copy with Aspose.Pdf. Any load error returns null, and the copy is always
    /// deleted again.
    /// </summary>
    private static int? GetFallbackTriggerPageCount(WorkflowDocument doc)
    {
        var medium = doc.Media.FirstOrDefault();
        if (medium == null || string.IsNullOrWhiteSpace(medium.FileName))
        {
            return null;
        }

        if (medium.PageCount > 0)
        {
            return medium.PageCount;
        }

        var normalizedSourceFile = CreateNormalizedPdfSourceCopy(medium.FileName);
        try
        {
            using var pdfDocument = new Document(normalizedSourceFile);
            return pdfDocument.Pages.Count;
        }
        catch
        {
            return null;
        }
        finally
        {
            DeleteTemporarySourceCopy(medium.FileName, normalizedSourceFile);
        }
    }

    /// <summary>
    /// Converts each candidate with PDF/UA export, updates the licence usage and repoints the
    /// medium to the "_red" output. The first exception ends the loop and goes back to Execute.
    /// </summary>
    private void ProcessWholeDocumentWithAbbyy(IDocumentProcess docProcess, IEnumerable<WorkflowDocument> docs, RedactionSettings settings, IReadOnlyDictionary<string, RedactionImageColorMode> sourceColorModes)
    {
        foreach (var doc in docs)
        {
            // Checked before each document, so cancellation stops between documents rather than
            // during an engine call.
            _ct.ThrowIfCancellationRequested();

            var media = doc.Media[0];
            var sourceFile = media.FileName;
            // FileNameUnmodified, set during preparation, is the untouched input. Its page sizes
            // are the reference the exported pages are checked against.
            var originalSourceFile = media.FileNameUnmodified ?? sourceFile;
            var outputFile = BuildRedactionOutputFileName(sourceFile, false);
            // Zones are taken for media index 0 with their own page indexes, since the whole file
            // is loaded in one piece.
            var removalZones = CollectRemovalZones(doc, 0);
            var sourceColorMode = GetSourceColorMode(sourceColorModes, sourceFile, settings);

            _progress.Report(new ProgressMessage(
                "Applying ABBYY whole-document redaction with PDF/UA: " + Path.GetFileName(sourceFile),
                _processId,
                ProgressTypes.Warning));

            // A password or protection error on the first try repeats the lambda with an
            // unprotected temporary copy. Engine faults inside it are retried separately by
            // ExecuteWithEngineRecovery.
            var result = ExecuteWithPdfProtectionFallback(sourceFile, retrySourceFile =>
            {
                // On the normal try, page sizes come from the unmodified file. On the protection
                // retry they come from the unprotected copy, because the untouched file would
                // likely fail to open again.
                var retryOriginalSourceFile = string.Equals(retrySourceFile, sourceFile, StringComparison.OrdinalIgnoreCase)
                    ? originalSourceFile
                    : retrySourceFile;
                var expectedPageSizes = GetPdfPageSizes(retryOriginalSourceFile);
                if (!string.Equals(retrySourceFile, sourceFile, StringComparison.OrdinalIgnoreCase))
                {
                    // A failed first try may have left a partial output file, so it is removed
                    // before the retry exports again.
                    DeleteExistingOutput(outputFile);
                }

                return ExecuteWithEngineRecovery(() => ProcessPdfWithAbbyy(
                    retrySourceFile,
                    outputFile,
                    removalZones,
                    settings,
                    true,
                    sourceColorMode,
                    expectedPageSizes),
                    Path.GetFileName(sourceFile));
            }, Path.GetFileName(sourceFile));

            // Licence usage is charged with the page-area units and page count that CalculateUsage
            // returned for this document.
            docProcess.UpdateAnonLicense(result.Usage, result.PageCount);
            media.FileName = outputFile;
            media.IsPdfRegenerated = true;
            media.PageCount = result.PageCount;
            // Removes OCR words in the zones now, so the medium's OCR results fit the new file
            // even if a later candidate fails.
            ScrubOcrResultsInRemovalZones(doc);
        }
    }

    /// <summary>
    /// For each non-error document: split the PDF into one file per page, redact each page as its
    /// own OCR job without PDF/UA, then merge the "_cap" page outputs into a "_redfb" file. Usage
    /// and page counts are totaled over all pages.
    /// </summary>
    private void ProcessWithLocalSplitMergeFallback(IDocumentProcess docProcess, IEnumerable<WorkflowDocument> docs, RedactionSettings settings, ICollection<string> cleanupFiles, IReadOnlyDictionary<string, RedactionImageColorMode> sourceColorModes)
    {
        foreach (var doc in docs)
        {
            _ct.ThrowIfCancellationRequested();
            if (doc.DocumentState.State == DocumentState.DocumentStates.Error)
            {
                continue;
            }

            var media = doc.Media[0];
            var sourceFile = media.FileName;
            var outputFile = BuildRedactionOutputFileName(sourceFile, true);
            // Splitting is the step that opens the source, so it gets the protection retry. Split
            // files made from an unprotected copy are written next to that copy.
            var splitFiles = ExecuteWithPdfProtectionFallback(sourceFile, retrySourceFile =>
                SplitPdfPages(retrySourceFile, cleanupFiles), Path.GetFileName(sourceFile));
            var sourceColorMode = GetSourceColorMode(sourceColorModes, sourceFile, settings);
            var fileWithMultiplePages = new List<string>();
            var usageTicks = 0;
            var pageCount = 0;

            try
            {
                for (var pageIndex = 0; pageIndex < splitFiles.Count; pageIndex++)
                {
                    _ct.ThrowIfCancellationRequested();

                    var pageOutput = BuildAbbyyOutputFileName(splitFiles[pageIndex]);
                    // Each split file holds one page, so zones for this page are cloned and moved
                    // to page 0. Cloning keeps the page index in the document's extraction results
                    // unchanged, because CollectRemovalZones returns the original line objects.
                    var pageZones = CollectRemovalZones(doc, 0)
                        .Where(p => p.PageIndex == pageIndex)
                        .Select(p =>
                        {
                            var copy = ObjectCopier.Clone(p);
                            copy.PageIndex = 0;
                            return copy;
                        })
                        .ToList();
                    var forceHighQualityExport = IsHighQualityExportPage(doc, pageIndex);
                    var highQualityLabel = forceHighQualityExport ? " in high quality" : string.Empty;
                    _progress.Report(new ProgressMessage(
                        $"Applying ABBYY split redaction without PDF/UA{highQualityLabel}: page {pageIndex + 1}",
                        _processId,
                        ProgressTypes.Warning));

                    // Engine faults are retried per page. A page that fails twice, or fails for
                    // another reason, ends the document and skips the merge.
                    var result = ExecuteWithEngineRecovery(() => ProcessPdfWithAbbyy(
                        splitFiles[pageIndex],
                        pageOutput,
                        pageZones,
                        settings,
                        false,
                        sourceColorMode,
                        forceHighQualityExport: forceHighQualityExport),
                        $"page {pageIndex + 1}");
                    usageTicks += result.Usage;
                    pageCount += result.PageCount;
                    fileWithMultiplePages.Add(pageOutput);
                    // Page outputs go on the cleanup list right away. The merged file is named by
                    // the medium afterwards, so it is kept while the page outputs are deleted.
                    cleanupFiles.Add(pageOutput);

                    var processedPages = pageIndex + 1;
                    // Reports every tenth page and the last page. A 25-page file reports after
                    // pages 10, 20 and 25.
                    if (processedPages % 10 == 0 || processedPages == splitFiles.Count)
                    {
                        _progress.Report(new ProgressMessage(
                            $"Redaction fallback progress {Path.GetFileName(sourceFile)}: {processedPages}/{splitFiles.Count} pages processed.",
                            _processId,
                            ProgressTypes.Normal));
                    }
                }

                // Merges in split order, so output page N comes from source page N. An empty split
                // list throws in MergePdfPages.
                MergePdfPages(fileWithMultiplePages, outputFile);
                media.FileName = outputFile;
                media.IsPdfRegenerated = true;
                media.PageCount = pageCount;
                docProcess.UpdateAnonLicense(usageTicks, pageCount);
            }
            finally
            {
                // Split files are queued for deletion even when a page fails. SplitPdfPages
                // already added them, so the list may hold duplicates, which the existence check
                // in cleanup handles.
                foreach (var splitFile in splitFiles)
                {
                    cleanupFiles.Add(splitFile);
                }
            }
        }
    }

    /// <summary>
    /// Runs one OCR job and returns licence units and page count. Steps: load the source (with a
    /// raster backup on failure), pick profile and resolution, paint zones white before OCR so
    /// covered text is not recognized, run OCR, export, then check the catalog version and page
    /// sizes. The OCR document, COM objects, backup raster and normalized copy are released or
    /// deleted in every case.
    /// </summary>
    private (int Usage, int PageCount) ProcessPdfWithAbbyy(
        string sourceFile,
        string outputFile,
        List<OcrLine> removalZones,
        RedactionSettings settings,
        bool enablePdfUa,
        RedactionImageColorMode sourceColorMode,
        IReadOnlyList<PdfPageSize>? expectedPageSizes = null,
        bool forceHighQualityExport = false)
    {
        // Passing null asks the shared engine holder to start or reuse its engine. The engine and
        // its loaded profile are shared state, which is why profiles are reloaded for every file.
        RedactionAbbyyEngine.InitializeEngine(null);
        IEngine engine = RedactionAbbyyEngine.EngineLoader.Engine;

        // May block until CPU and memory drop below the configured limits, before any engine
        // object is created for this file.
        ThrottleIfNeeded(settings);

        PrepareImageMode pim = engine.CreatePrepareImageMode();
        FRDocument frDocument = engine.CreateFRDocument();
        string? temporaryBackup = string.Empty;
        string normalizedSourceFile = sourceFile;

        try
        {
            // Makes a copy with a fixed catalog /Version only when one is needed. Otherwise the
            // original path is returned and the cleanup in the finally block does nothing.
            normalizedSourceFile = CreateNormalizedPdfSourceCopy(sourceFile);
            if (enablePdfUa)
            {
                // Only the whole-document pass wraps loading in heartbeat messages, since a full
                // PDF can take minutes. Single split pages load without them.
                ExecuteWithProgressHeartbeat(Path.GetFileName(sourceFile), "loading source PDF into ABBYY", () =>
                    LoadIntoAbbyy(normalizedSourceFile, frDocument, pim, settings, ref temporaryBackup, forceHighQualityExport));
            }
            else
            {
                LoadIntoAbbyy(normalizedSourceFile, frDocument, pim, settings, ref temporaryBackup, forceHighQualityExport);
            }
            if (frDocument.Pages.Count == 0)
            {
                // A file that loads with zero pages is treated as a failure and not exported as an
                // empty PDF.
                throw new Exception($"No pages in file '{sourceFile}'");
            }
            if (enablePdfUa)
            {
                _progress.Report(new ProgressMessage(
                    $"Redaction progress {Path.GetFileName(sourceFile)}: source loaded ({frDocument.Pages.Count} pages); starting OCR.",
                    _processId,
                    ProgressTypes.Normal));
            }

            var hasLargeImage = ContainsLargeFormatPage(frDocument);
            // A large page or a forced high-quality page selects the drawings processing profile.
            // The export settings still tell the two cases apart.
            var preserveHighQuality = hasLargeImage || forceHighQualityExport;
            var configuredResolution = GetConfiguredOutputResolutionDpi(settings, hasLargeImage, forceHighQualityExport);
            // The export resolution is the configured value, lowered to the lowest scan resolution
            // found on any page. For example, settings of 300 dpi and a 200 dpi page give 200.
            var exportResolutionDpi = GetAbbyyExportResolutionDpi(frDocument, configuredResolution);
            var profileName = GetProcessingProfileName(settings, preserveHighQuality);
            engine.LoadPredefinedProfile(profileName);

            if (removalZones.Count > 0)
            {
                PaintRemovalZones(frDocument, removalZones, engine, AbbyyWhiteRemovalColor);
            }

            // Multi-process recognition is turned on only for documents with more than one page.
            ConfigureAbbyyMultiprocessing(engine, settings, frDocument.Pages.Count, Path.GetFileName(sourceFile));
            ProcessOcr(frDocument, engine, settings, Path.GetFileName(sourceFile));
            ExportPdf(frDocument, outputFile, engine, settings, enablePdfUa, hasLargeImage, forceHighQualityExport, exportResolutionDpi, sourceColorMode);
            // Export may write a catalog /Version that is not a valid version name. That is fixed
            // in place before the page sizes are checked with Aspose.Pdf.
            TryNormalizePdfCatalogVersion(outputFile);
            // Throws when the page count changed or any page differs by more than the tolerance.
            // Split pages pass no expected sizes and skip this check.
            VerifyPageSizes(outputFile, expectedPageSizes);
            return CalculateUsage(frDocument);
        }
        finally
        {
            try
            {
                // Close errors are ignored so that the COM objects below are still released and
                // temporary files still deleted.
                frDocument.Close();
            }
            catch
            {
            }

            ReleaseComObject(frDocument);
            ReleaseComObject(pim);

            // temporaryBackup holds a path only after the raster fallback in LoadIntoAbbyy ran.
            // The ".tif" file it names is removed here.
            if (!string.IsNullOrWhiteSpace(temporaryBackup) && File.Exists(temporaryBackup))
            {
                File.Delete(temporaryBackup);
            }

            DeleteTemporarySourceCopy(sourceFile, normalizedSourceFile);
        }
    }

    /// <summary>
    /// Runs the operation up to twice. Only exceptions the engine helper flags as needing a restart
    /// are caught: the engine is restarted and, on the first attempt, the operation runs again. On
    /// the second attempt the engine is restarted and the exception rethrown, so the next document
    /// starts with a fresh engine. Any other exception passes through without a restart.
    /// </summary>
    private T ExecuteWithEngineRecovery<T>(Func<T> operation, string context)
    {
        const int maxAttempts = 2;

        for (int attempt = 1; ; attempt++)
        {
            try
            {
                return operation();
            }
            catch (Exception ex) when (RedactionAbbyyEngine.IsEngineRestartRequired(ex))
            {
                var retry = attempt < maxAttempts;
                _progress.Report(new ProgressMessage(
                    $"ABBYY redaction engine fault on {context}: {RedactionAbbyyEngine.FormatExceptionDetails(ex)}. " +
                    "Restarting the redaction engine" +
                    (retry ? " and retrying." : " so following documents are not affected."),
                    _processId,
                    ProgressTypes.Error));
                RedactionAbbyyEngine.RestartEngine();

                if (!retry)
                {
                    throw;
                }
            }
        }
    }

    /// <summary>
    /// Runs the operation on the source. If it fails with a PDF password or protection error, it
    /// runs once more on a copy with signatures and protection removed, and that copy is deleted
    /// afterwards. A second failure propagates.
    /// </summary>
    private T ExecuteWithPdfProtectionFallback<T>(string sourceFile, Func<string, T> operation, string context)
    {
        try
        {
            return operation(sourceFile);
        }
        catch (Exception ex) when (PdfProtectionFallback.IsPdfProtectionException(ex))
        {
            _progress.Report(new ProgressMessage(
                $"PDF password/protection error on {context}. Removing signatures and protection from a temporary copy and retrying.",
                _processId,
                ProgressTypes.Warning));

            var unprotectedSource = PdfProtectionFallback.CreateUnprotectedCopy(sourceFile);
            try
            {
                return operation(unprotectedSource);
            }
            finally
            {
                PdfProtectionFallback.TryDelete(unprotectedSource);
            }
        }
    }

    /// <summary>
    /// Blocks until system CPU and memory use fall to the configured percentages. A limit of zero
    /// or less turns that check off. Each wait sleeps 250 ms per sample and honors cancellation.
    /// </summary>
    private void ThrottleIfNeeded(RedactionSettings settings)
    {
        int maxCpuUsage = settings.MaxCpuUsage;
        int maxMemoryUsage = settings.MaxMemUsage;

        if (maxCpuUsage <= 0 && maxMemoryUsage <= 0)
        {
            return;
        }

        if (maxCpuUsage > 0)
        {
            using var cpuCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total");
            var suspendCounter = 0;
            // A new "% Processor Time" counter returns 0 on its first NextValue. The loop
            // condition therefore forces one sleep and a second sample before the real value is
            // trusted, and logs a suspend message for that first pass.
            var currentCpuUsage = (int)cpuCounter.NextValue();
            // The CPU wait has no upper bound. It ends only when usage is at or below the limit,
            // or when cancellation throws.
            while ((currentCpuUsage == 0 && suspendCounter == 0) || currentCpuUsage > maxCpuUsage)
            {
                if (suspendCounter++ == 0)
                {
                    _progress.Report(new ProgressMessage($"CPU at {currentCpuUsage}% - suspending redaction.", _processId, ProgressTypes.Warning));
                }

                _ct.ThrowIfCancellationRequested();
                Thread.Sleep(250);
                currentCpuUsage = (int)cpuCounter.NextValue();
            }

            if (suspendCounter > 0)
            {
                _progress.Report(new ProgressMessage($"CPU at {currentCpuUsage}% - resuming redaction.", _processId, ProgressTypes.Warning));
            }
        }

        if (maxMemoryUsage > 0)
        {
            var memoryInfo = GC.GetGCMemoryInfo();
            // Memory use is the share of GC-visible memory not reported free by the "Available
            // MBytes" counter. With 16384 MB visible and 4096 MB free this gives (16384 - 4096) /
            // 16384 * 100 = 75 percent.
            var totalAvailableMemoryMb = memoryInfo.TotalAvailableMemoryBytes / 1048576d;
            using var memoryCounter = new PerformanceCounter("Memory", "Available MBytes");
            var suspendCounter = 0;
            var currentMemoryUsage = (int)(((totalAvailableMemoryMb - (int)memoryCounter.NextValue()) / totalAvailableMemoryMb) * 100);
            // The memory wait stops after 4800 samples of 250 ms, so at most 20 minutes, and then
            // redaction continues even if memory is still high.
            while ((currentMemoryUsage == 100 || currentMemoryUsage > maxMemoryUsage) && suspendCounter < 4800)
            {
                if (suspendCounter++ == 0)
                {
                    _progress.Report(new ProgressMessage($"Memory at {currentMemoryUsage}% - suspending redaction.", _processId, ProgressTypes.Warning));
                }

                _ct.ThrowIfCancellationRequested();
                Thread.Sleep(250);
                currentMemoryUsage = (int)(((totalAvailableMemoryMb - (int)memoryCounter.NextValue()) / totalAvailableMemoryMb) * 100);
            }

            if (suspendCounter > 0)
            {
                _progress.Report(new ProgressMessage($"Memory at {currentMemoryUsage}% - resuming redaction.", _processId, ProgressTypes.Warning));
            }
        }
    }

    /// <summary>
    /// Sets the engine's shared multiprocessing options before each OCR run: physical cores only,
    /// the configured process count, and several processes only for documents with more than one
    /// page. It then logs the values the engine reports back.
    /// </summary>
    private void ConfigureAbbyyMultiprocessing(IEngine engine, RedactionSettings settings, int pageCount, string documentName)
    {
        var multiprocessingParams = engine.MultiProcessingParams;
        bool useMultipleProcesses = pageCount > 1;

        multiprocessingParams.UseOnlyPhysicalCPUCores = true;
        multiprocessingParams.RecognitionProcessesCount = settings.ThreadCount;
        multiprocessingParams.MultiProcessingMode = useMultipleProcesses
            ? MultiProcessingModeEnum.MPM_MultiProcesses
            : MultiProcessingModeEnum.MPM_SingleProcess;

        var multiProcessingMode = multiprocessingParams.MultiProcessingMode;
        var recognitionProcessCount = multiprocessingParams.RecognitionProcessesCount;

        _progress.Report(new ProgressMessage(
            $"Redaction ABBYY processing {documentName}: mode={multiProcessingMode}, " +
            $"process count={(recognitionProcessCount > 0 ? recognitionProcessCount.ToString() : "automatic")}, pages={pageCount}.",
            _processId,
            ProgressTypes.Normal));
    }

    /// <summary>
    /// Adds the PDF to the OCR document directly. If the engine rejects it, each page is rendered
    /// into one multi-page TIFF with Aspose.Pdf and that raster is loaded instead, so existing PDF
    /// text is still ignored. The caller learns the raster path through temporaryBackup and deletes
    /// it.
    /// </summary>
    private void LoadIntoAbbyy(string sourceFile, FRDocument frDocument, PrepareImageMode pim, RedactionSettings settings, ref string? temporaryBackup, bool forceHighQualityExport)
    {
        try
        {
            _progress.Report(new ProgressMessage(
                "Loading source PDF directly into ABBYY: " + Path.GetFileName(sourceFile),
                _processId,
                ProgressTypes.Warning));

            frDocument.AddImageFile(sourceFile, pim, null);
        }
        catch (Exception ex)
        {
            // Only PDF inputs have the raster fallback; a failed non-PDF file rethrows the
            // original error.
            if (!Path.GetExtension(sourceFile).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                throw;
            }
            _progress.Report(new ProgressMessage(
                "Direct ABBYY import failed. Attempting backup raster conversion so existing PDF text/content is still ignored. Message: " + ex.Message,
                _processId,
                ProgressTypes.Warning));

            // The raster is written next to the source as "<name>_ab.tif", replacing any older
            // file with that name.
            temporaryBackup = Path.Combine(Path.GetDirectoryName(sourceFile) ?? Path.GetTempPath(), Path.GetFileNameWithoutExtension(sourceFile) + "_ab.tif");
            using (var document = new Document(sourceFile))
            {
                // The backup raster always uses the large-image resolution, or 300 dpi when high
                // quality is forced. That value is then lowered to the source scan resolution and
                // the page-size cap.
                var configuredResolution = GetConfiguredOutputResolutionDpi(settings, true, forceHighQualityExport);
                var backupRasterResolution = GetBackupRasterResolutionDpi(sourceFile, configuredResolution);
                var tiffDevice = new TiffDevice(
                    new Resolution(backupRasterResolution),
                    new TiffSettings { SkipBlankPages = false });
                tiffDevice.Process(document, temporaryBackup);
            }
            frDocument.AddImageFile(temporaryBackup, pim, null);
        }
    }

    /// <summary>
    /// Opens the PDF again to find the lowest useful raster resolution over all pages. Any failure
    /// falls back to the given cap.
    /// </summary>
    private static int GetBackupRasterResolutionDpi(string sourceFile, int maxOutputResolutionDpi)
    {
        try
        {
            using var document = new Document(sourceFile);
            return GetDocumentRasterSourceResolutionDpi(document, maxOutputResolutionDpi);
        }
        catch
        {
            return maxOutputResolutionDpi;
        }
    }

    /// <summary>
    /// Forced high quality always returns 300 dpi. Otherwise the large-image or normal setting is
    /// used, raised to at least 1 so zero or negative settings cannot reach the engine.
    /// </summary>
    private static int GetConfiguredOutputResolutionDpi(RedactionSettings settings, bool hasLargeImage, bool forceHighQualityExport = false)
    {
        if (forceHighQualityExport)
        {
            return HighQualityExportResolutionDpi;
        }

        var resolution = hasLargeImage ? settings.ResolutionLargeImage : settings.Resolution;
        return Math.Max(1, resolution);
    }

    /// <summary>
    /// Forced high quality returns 85. Otherwise the configured quality is clamped to 1..100, so 0
    /// becomes 1 and 120 becomes 100.
    /// </summary>
    private static int GetConfiguredJpegQuality(RedactionSettings settings, bool hasLargeImage, bool forceHighQualityExport = false)
    {
        if (forceHighQualityExport)
        {
            return HighQualityExportJpegQuality;
        }

        var quality = hasLargeImage ? settings.JpegQualityLargeImage : settings.JpegQuality;
        return Math.Clamp(quality, 1, 100);
    }

    /// <summary>
    /// Builds the PDF export parameters and writes outputFile, replacing an existing file. The text
    /// extraction profile is loaded first, replacing the processing profile, and the parameters are
    /// set after it. Picture settings follow forced high quality first, then large image, then
    /// normal. The export scenario is set only when PDF/UA is off.
    /// </summary>
    private void ExportPdf(FRDocument frDocument, string outputFile, IEngine engine, RedactionSettings settings, bool enablePdfUa, bool hasLargeImage, bool forceHighQualityExport, int exportResolutionDpi, RedactionImageColorMode sourceColorMode)
    {
        engine.LoadPredefinedProfile(RedactionAbbyyProfile.TextExtraction_Accuracy.ToString());
        var exportParams = engine.CreatePDFExportParams();
        try
        {
            // The color depth follows the color mode detected from the source, so a
            // black-and-white scan is not exported as color.
            exportParams.Colority = ToAbbyyColorMode(sourceColorMode);
            exportParams.CorrectColorDepth = true;

            exportParams.MRCMode = settings.AbbyyMrcMode;
            exportParams.PDFAComplianceMode = PDFAComplianceModeEnum.PAC_None;
            // Image-on-text output: the painted page image is shown with an invisible OCR text
            // layer behind it, which makes the result searchable.
            exportParams.TextExportMode = PDFExportModeEnum.PET_ImageOnText;
            exportParams.ResolutionType = PDFResolutionTypeEnum.PRT_Fixed;
            exportParams.PictureCompressionParams.GrayPictureFormats = (int)KnownPictureFormatEnum.KPF_PNG_1_BIT;
            if (enablePdfUa)
            {
                // PDF/UA needs the tagged logical structure, so tagged PDF and XMP
                // metadata output are left on Auto.
                exportParams.PDFFeatures.WriteTaggedPDF = ThreeStatePropertyValueEnum.TSPV_Auto;
                exportParams.PDFFeatures.WriteXmpMetadata = ThreeStatePropertyValueEnum.TSPV_Auto;
                exportParams.PDFFeatures.EnablePDFUACompliance = true;
            }

            // Forced high quality uses the default scenario, JPEG for color pictures at 85
            // quality, and the configured black-and-white format at the computed resolution.
            if (forceHighQualityExport)
            {
                if (!enablePdfUa)
                {
                    exportParams.Scenario = PDFExportScenarioEnum.PES_Default;
                }
                exportParams.Resolution = exportResolutionDpi;
                exportParams.PictureCompressionParams.JpegQuality = GetConfiguredJpegQuality(settings, hasLargeImage, forceHighQualityExport);
                exportParams.PictureCompressionParams.ColorPictureFormats = (int)KnownPictureFormatEnum.KPF_JPEG;
                exportParams.PictureCompressionParams.BwPictureFormats = (int)settings.AbbyyBwPictureFormat;
            }
            else if (hasLargeImage)
            {
                if (!enablePdfUa)
                {
                    exportParams.Scenario = settings.AbbyyScenarioLargeImage;
                }
                exportParams.Resolution = exportResolutionDpi;
                exportParams.PictureCompressionParams.JpegQuality = GetConfiguredJpegQuality(settings, hasLargeImage, false);
                exportParams.PictureCompressionParams.ColorPictureFormats = (int)settings.AbbyyColorPictureFormatLargeImage;
                exportParams.PictureCompressionParams.BwPictureFormats = (int)settings.AbbyyBwPictureFormatLargeImage;
            }
            else
            {
                if (!enablePdfUa)
                {
                    exportParams.Scenario = settings.AbbyyScenario;
                }

                exportParams.Resolution = exportResolutionDpi;
                exportParams.PictureCompressionParams.JpegQuality = GetConfiguredJpegQuality(settings, hasLargeImage, false);
                exportParams.PictureCompressionParams.ColorPictureFormats = (int)settings.AbbyyColorPictureFormat;
                exportParams.PictureCompressionParams.BwPictureFormats = (int)settings.AbbyyBwPictureFormat;
            }

            // PDF/UA exports log at normal level. Split-page exports without PDF/UA log as
            // warnings.
            var progressType = enablePdfUa
                ? ProgressTypes.Normal
                : ProgressTypes.Warning;
            _progress.Report(new ProgressMessage(
                $"Generating searchable PDF{(enablePdfUa ? "/UA" : string.Empty)} for file: {Path.GetFileName(outputFile)}",
                _processId,
                progressType));
            DeleteExistingOutput(outputFile);
            frDocument.Export(outputFile, FileExportFormatEnum.FEF_PDF, exportParams);
            _progress.Report(new ProgressMessage(
                "Finished PDF generation",
                _processId,
                progressType));
        }
        finally
        {
            ReleaseComObject(exportParams);
        }
    }

    /// <summary>
    /// Builds the recognition language from a comma-separated list of engine language names. It
    /// takes the codes of a non-default OCR profile first, then the configured languages, and Dutch
    /// when neither has any.
    /// </summary>
    private static void ApplyLanguages(IEngine engine, PageProcessingParams ppp, RedactionSettings settings)
    {
        var ocrProfileLanguageCodes = GetOcrProfileLanguageCodes(settings);
        var abbyyLanguageNames = string.Join(",", ocrProfileLanguageCodes.Count > 0
            ? ocrProfileLanguageCodes.Select(ToAbbyyLanguageName)
            : (settings.Languages is { Count: > 0 } languages ? languages : new List<RedactionOcrLanguage>(1) { RedactionOcrLanguage.nld })
                .Select(ToAbbyyLanguageName));

        var languageDatabase = engine.CreateLanguageDatabase();
        ppp.RecognizerParams.TextLanguage = languageDatabase.CreateCompoundTextLanguage(abbyyLanguageNames);
    }

    /// <summary>
    /// Large or high-quality pages always use the engineering drawings profile. Otherwise a
    /// non-default OCR settings profile with a non-blank name wins over the profile name in the
    /// settings.
    /// </summary>
    private static string GetProcessingProfileName(RedactionSettings settings, bool hasLargeImage)
    {
        if (hasLargeImage)
        {
            return RedactionAbbyyProfile.EngineeringDrawingsProcessing.ToString();
        }

        var ocrSettingsProfile = settings.OcrSettingsProfile;
        if (ocrSettingsProfile != null && !ocrSettingsProfile.IsDefault && IsAbbyyOcrSettingsProfile(ocrSettingsProfile))
        {
            var ocrSettingsProfileName = GetOcrSettingsAbbyyProfileName(ocrSettingsProfile);
            if (!string.IsNullOrWhiteSpace(ocrSettingsProfileName))
            {
                return ocrSettingsProfileName;
            }
        }

        return settings.AbbyyProfileName;
    }

    /// <summary>
    /// Returns an empty list for a missing, default or non-ABBYY OCR profile. ApplyLanguages then
    /// uses the redaction settings' own languages.
    /// </summary>
    private static List<string> GetOcrProfileLanguageCodes(RedactionSettings settings)
    {
        var ocrSettingsProfile = settings.OcrSettingsProfile;
        if (ocrSettingsProfile == null || ocrSettingsProfile.IsDefault || !IsAbbyyOcrSettingsProfile(ocrSettingsProfile))
        {
            return [];
        }

        return GetOcrSettingsLanguageCodes(ocrSettingsProfile);
    }

    private static string ToAbbyyLanguageName(RedactionOcrLanguage language)
    {
        return ToAbbyyLanguageName(language.ToString());
    }

    /// <summary>
    /// Maps three-letter codes (and "chi_sim") to engine language names. Any unknown code becomes
    /// English.
    /// </summary>
    private static string ToAbbyyLanguageName(string languageCode)
    {
        return languageCode switch
        {
            "ara" => "Arabic",
            "aze" => "AzeriCyrillic",
            "bul" => "Bulgarian",
            "chi_sim" => "ChinesePRC",
            "hrv" => "Croatian",
            "ces" => "Czech",
            "dan" => "Danish",
            "nld" => "Dutch",
            "eng" => "English",
            "est" => "Estonian",
            "fin" => "Finnish",
            "fra" => "French",
            "deu" => "German",
            "grc" => "Greek",
            "heb" => "Hebrew",
            "hun" => "Hungarian",
            "ind" => "Indonesian",
            "ita" => "Italian",
            "lav" => "Latvian",
            "lit" => "Lithuanian",
            "nor" => "Norwegian",
            "pol" => "Polish",
            "por" => "PortugueseStandard",
            "ron" => "Romanian",
            "rus" => "Russian",
            "slk" => "Slovak",
            "slv" => "Slovenian",
            "spa" => "Spanish",
            "swe" => "Swedish",
            "tur" => "Turkish",
            "ukr" => "Ukrainian",
            "vie" => "Vietnamese",
            _ => "English"
        };
    }

    /// <summary>
    /// Maps the detected mode to the export colority; unknown values export in color.
    /// </summary>
    private static PictureColorityModeEnum ToAbbyyColorMode(RedactionImageColorMode colorMode)
    {
        return colorMode switch
        {
            RedactionImageColorMode.Color => PictureColorityModeEnum.PCM_Color,
            RedactionImageColorMode.GrayScale => PictureColorityModeEnum.PCM_Grayscale,
            RedactionImageColorMode.Mono => PictureColorityModeEnum.PCM_BlackWhite,
            _ => PictureColorityModeEnum.PCM_Color
        };
    }

    /// <summary>
    /// Looks up the mode detected during preparation, keyed by the media file name at that time. A
    /// missing entry falls back to the configured ColorMode.
    /// </summary>
    private static RedactionImageColorMode GetSourceColorMode(IReadOnlyDictionary<string, RedactionImageColorMode> sourceColorModes, string sourceFile, RedactionSettings settings)
    {
        return sourceColorModes.TryGetValue(sourceFile, out var colorMode)
            ? colorMode
            : settings.ColorMode;
    }

    /// <summary>
    /// Paints every zone of a page into one region, filled with removalColor, and flushes the page.
    /// Pages without zones are skipped. The zone's page index has to count from zero in the same
    /// order as the loaded pages.
    /// </summary>
    private static void PaintRemovalZones(FRDocument frDocument, List<OcrLine> removalZones, IEngine engine, int removalColor)
    {
        for (int pageIndex = 0; pageIndex < frDocument.Pages.Count; pageIndex++)
        {
            var zonesOnPage = removalZones.Where(p => p.PageIndex == pageIndex).ToList();
            if (zonesOnPage.Count == 0)
            {
                continue;
            }

            var page = frDocument.Pages[pageIndex];
            var region = engine.CreateRegion();
            var imageModification = engine.CreateImageModification();
            try
            {
                foreach (var zone in zonesOnPage)
                {
                    // A zone whose four values are all at most 1 is read as fractions of the page.
                    // Otherwise all four values are taken as percentages and divided by 100.
                    var isRelative = zone.Left <= 1 && zone.Top <= 1 && zone.Width <= 1 && zone.Height <= 1;
                    // Negative left and top values are clamped to 0, and width and height are then
                    // cut off at the page edge.
                    var left = Math.Max(zone.Left, 0);
                    var top = Math.Max(zone.Top, 0);
                    var width = zone.Width;
                    var height = zone.Height;

                    if (isRelative)
                    {
                        height = Math.Min(height, 1 - top);
                        width = Math.Min(width, 1 - left);
                    }
                    else
                    {
                        // Percentage example: left 10, top 20, width 95, height 30 gives width
                        // min(95, 90) / 100 = 0.9, left 0.1, top 0.2, height 0.3. On a page 2480
                        // pixels wide the rectangle runs from x = 248 to x = 2480.
                        height = Math.Min(height, 100 - top) / 100.0;
                        width = Math.Min(width, 100 - left) / 100.0;
                        left /= 100.0;
                        top /= 100.0;
                    }

                    // Layout width and height are in pixels, so relative coordinates are
                    // multiplied out and truncated to integers for the rectangle's left, top,
                    // right and bottom.
                    region.AddRect((int)(left * page.Layout.Width), (int)(top * page.Layout.Height), (int)((left + width) * page.Layout.Width), (int)((top + height) * page.Layout.Height));
                }

                imageModification.AddPaintRegion(region, removalColor);
                page.ImageDocument.Modify(imageModification);
                page.Flush(true);
            }
            finally
            {
                ReleaseComObject(imageModification);
                ReleaseComObject(region);
            }
        }
    }

    /// <summary>
    /// True as soon as any page is large format. A single oversized page therefore changes profile,
    /// resolution and picture settings for the whole file.
    /// </summary>
    private static bool ContainsLargeFormatPage(FRDocument frDocument)
    {
        for (int pageIndex = 0; pageIndex < frDocument.Pages.Count; pageIndex++)
        {
            if (IsLargeFormatPage(frDocument.Pages[pageIndex]))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Starts from the configured cap (at least 1) and lowers it to the smallest min(X, Y)
    /// resolution of any page's image. Pages whose image cannot be read are skipped.
    /// </summary>
    private static int GetAbbyyExportResolutionDpi(FRDocument frDocument, int maxOutputResolutionDpi)
    {
        var resolution = Math.Max(1, maxOutputResolutionDpi);
        for (int pageIndex = 0; pageIndex < frDocument.Pages.Count; pageIndex++)
        {
            try
            {
                var image = frDocument.Pages[pageIndex].ImageDocument.BlackWhiteImage;
                var imageResolution = Math.Min(Math.Max(1, image.XResolution), Math.Max(1, image.YResolution));
                if (imageResolution > 0 && imageResolution < resolution)
                {
                    resolution = imageResolution;
                }
            }
            catch
            {
                continue;
            }
        }

        return resolution;
    }

    /// <summary>
    /// Converts pixel size to inches using XResolution for both sides. A page counts as large when
    /// its short side is over 10.27 in or its long side over 13.69 in. A4 at 300 dpi (2480x3508) is
    /// 8.27x11.69 in and is not large. Read errors count as not large.
    /// </summary>
    private static bool IsLargeFormatPage(IFRPage page)
    {
        try
        {
            var imageInfo = page.ImageDocument.BlackWhiteImage;
            var xResolution = Math.Max(1, imageInfo.XResolution);
            var widthInches = imageInfo.Width / (double)xResolution;
            var heightInches = imageInfo.Height / (double)xResolution;
            var minPageDimension = Math.Min(widthInches, heightInches);
            var maxPageDimension = Math.Max(widthInches, heightInches);

            return (minPageDimension > 10.27 || maxPageDimension > 13.69);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Counts one unit per started block of 97 whole square inches per page, with at least 1 per
    /// page. Integer division truncates each side first: 2550x3300 at 300 dpi gives 8 * 11 = 88, so
    /// 88 / 97 = 0, then raised to 1.
    /// </summary>
    private static (int Usage, int PageCount) CalculateUsage(FRDocument frDocument)
    {
        int usage = 0;
        int pageCount = 0;
        for (int i = 0; i < frDocument.Pages.Count; i++)
        {
            var image = frDocument.Pages[i].ImageDocument.BlackWhiteImage;
            var xResolution = Math.Max(1, image.XResolution);
            var numPixels = image.Width / xResolution * (image.Height / xResolution);
            usage += Math.Max(numPixels / 97, 1);
            pageCount++;
        }

        return (usage, pageCount);
    }

    /// <summary>
    /// Checks each current document and resets media flags so the output is treated as a new PDF. A
    /// document with more than one medium or a non-PDF file throws, and that error is either
    /// absorbed into the Error state or rethrown.
    /// </summary>
    private void PrepareInputDocuments(IDocumentProcess docProcess, RedactionSettings settings, IDictionary<string, RedactionImageColorMode> sourceColorModes, bool ignoreErrorDocuments)
    {
        foreach (var doc in docProcess.CurrentExportDocuments.ToList())
        {
            try
            {
                _ct.ThrowIfCancellationRequested();

                if (doc.Media.Count != 1)
                {
                    throw new Exception("Redaction is not supported for documents with multiple media. Please merge media first.");
                }

                var media = doc.Media[0];
                if (!Path.GetExtension(media.FileName).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
                {
                    throw new Exception("Redaction can only be applied to PDF input.");
                }

                ScrubOcrResultsInRemovalZones(doc);

                var originalFileName = media.FileName;
                RedactionImageColorMode? detectedColorMode = null;
                // Color detection reads and searches the whole file, so it runs with heartbeat
                // messages. A null result falls back to the configured ColorMode.
                ExecuteWithProgressHeartbeat(
                    Path.GetFileName(originalFileName),
                    "detecting source color mode",
                    () => detectedColorMode = TryDetectPdfIntrinsicColorMode(originalFileName));
                var colorMode = detectedColorMode ?? settings.ColorMode;
                sourceColorModes[originalFileName] = colorMode;
                _progress.Report(new ProgressMessage(
                    $"Detected redaction source color mode {colorMode}: {Path.GetFileName(originalFileName)}",
                    _processId,
                    ProgressTypes.Normal));
                // The "??=" keeps the first recorded values. A document that was already redacted
                // keeps pointing at its true original.
                media.FileNameUnmodified ??= originalFileName;
                media.FileNameUnredacted ??= originalFileName;
                media.IsGenerated = false;
                media.IsPdfRegenerated = false;
                media.IsOriginalPdfTagged = false;
                media.IsPreventPdfGeneration = false;
                media.IsForceStandardTextExtraction = false;
            }
            catch (Exception ex)
            {
                if (ignoreErrorDocuments && docProcess.AllExportDocuments.Any(p => p != doc))
                {
                    doc.DocumentState.State = DocumentState.DocumentStates.Error;
                    doc.DocumentState.Note = ex.Message;
                    _progress.Report(new ProgressMessage(
                        "Error preparing redaction source: " + doc.Media.FirstOrDefault()?.FileName +
                        ". Document will be ignored from further processing. Message: " + ex.Message,
                        _processId,
                        ProgressTypes.Error));
                }
                else
                {
                    throw;
                }
            }
        }
    }

    /// <summary>
    /// Combines two modes by keeping the richer one: Color over GrayScale over Mono. For example,
    /// Mono with GrayScale gives GrayScale.
    /// </summary>
    private static RedactionImageColorMode CombineColorModes(RedactionImageColorMode current, RedactionImageColorMode next)
    {
        if (current == RedactionImageColorMode.Color || next == RedactionImageColorMode.Color)
        {
            return RedactionImageColorMode.Color;
        }

        if (current == RedactionImageColorMode.GrayScale || next == RedactionImageColorMode.GrayScale)
        {
            return RedactionImageColorMode.GrayScale;
        }

        return RedactionImageColorMode.Mono;
    }

    /// <summary>
    /// Guesses the color mode from the raw PDF without rendering it. Any explicit color space
    /// marker means Color. Otherwise the page drawing operators and each image dictionary are
    /// checked. Null means the mode could not be decided and the caller uses the configured mode,
    /// and so does any read or parse error.
    /// </summary>
    internal static RedactionImageColorMode? TryDetectPdfIntrinsicColorMode(string inputFile)
    {
        if (!Path.GetExtension(inputFile).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        try
        {
            if (ContainsExplicitPdfColorMarker(inputFile))
            {
                return RedactionImageColorMode.Color;
            }

            var bytes = File.ReadAllBytes(inputFile);
            // Latin1 maps each byte to exactly one char, so string indexes in this text are also
            // byte offsets into the file.
            var text = Encoding.Latin1.GetString(bytes);
            // Each match is the text after "/Subtype /Image", up to 1600 chars and never past
            // "endobj", which is taken as that image's dictionary.
            var imageMatches = Regex.Matches(text, @"/Subtype\s*/Image(?:(?!endobj).){0,1600}", RegexOptions.Singleline);
            if (imageMatches.Count == 0)
            {
                return ContainsColorSpaceReference(text) ? RedactionImageColorMode.Color : TryDetectPdfContentStreamColorMode(bytes, text);
            }

            // The color space check then runs on the text with image dictionaries removed.
            var textWithoutImages = Regex.Replace(text, @"/Subtype\s*/Image(?:(?!endobj).){0,1600}", string.Empty, RegexOptions.Singleline);
            var contentColorMode = TryDetectPdfContentStreamColorMode(bytes, text);
            if (ContainsColorSpaceReference(textWithoutImages) && !contentColorMode.HasValue)
            {
                return null;
            }

            // Starts at Mono and only moves up, mixing in the result from the drawing operators
            // before the images are checked.
            RedactionImageColorMode? colorMode = RedactionImageColorMode.Mono;
            if (contentColorMode is RedactionImageColorMode pdfContentColorMode)
            {
                colorMode = CombineColorModes(colorMode.Value, pdfContentColorMode);
            }

            foreach (Match imageMatch in imageMatches)
            {
                var imageDictionary = imageMatch.Value;
                if (ContainsColorSpaceReference(imageDictionary))
                {
                    return RedactionImageColorMode.Color;
                }

                // Palette images cannot be judged from the dictionary alone, so the whole result
                // becomes undecided.
                if (imageDictionary.Contains("/Indexed", StringComparison.Ordinal))
                {
                    return null;
                }

                var bitsPerComponentMatch = Regex.Match(imageDictionary, @"/BitsPerComponent\s+(\d+)");
                var bitsPerComponent = bitsPerComponentMatch.Success
                    ? int.Parse(bitsPerComponentMatch.Groups[1].Value)
                    : 0;
                // One-bit, CCITT or JBIG2 images are black and white and leave the mode as it is.
                // Other images count as GrayScale only with DeviceGray; anything else makes the
                // result undecided.
                var isBinaryStencil = bitsPerComponent == 1 || imageDictionary.Contains("/CCITTFaxDecode", StringComparison.Ordinal) || imageDictionary.Contains("/JBIG2Decode", StringComparison.Ordinal);
                if (!isBinaryStencil)
                {
                    if (imageDictionary.Contains("/DeviceGray", StringComparison.Ordinal))
                    {
                        colorMode = CombineColorModes(colorMode.Value, RedactionImageColorMode.GrayScale);
                        continue;
                    }

                    return null;
                }
            }

            return colorMode;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Scans decoded content streams for fill and stroke color operators. Three-value rg/RG,
    /// one-value g/G and four-value k/K operators are mixed into one mode, and the scan returns
    /// early on Color. Returns null when no such operator appears at all.
    /// </summary>
    private static RedactionImageColorMode? TryDetectPdfContentStreamColorMode(byte[] bytes, string text)
    {
        var colorMode = RedactionImageColorMode.Mono;
        var foundPaintOperator = false;

        foreach (var contentStream in EnumerateDecodedFlateStreams(bytes, text))
        {
            // Matches three numbers followed by rg or RG as whole tokens. For example "1 0 0 rg"
            // is Color and returns at once, while "0.5 0.5 0.5 RG" is GrayScale.
            foreach (Match match in Regex.Matches(contentStream, @"(?<!\S)([-+]?[0-9]*\.?[0-9]+)\s+([-+]?[0-9]*\.?[0-9]+)\s+([-+]?[0-9]*\.?[0-9]+)\s+(?:rg|RG)(?!\S)", RegexOptions.CultureInvariant))
            {
                foundPaintOperator = true;
                colorMode = CombineColorModes(colorMode, DetectRgbOperatorColorMode(match.Groups[1].Value, match.Groups[2].Value, match.Groups[3].Value));
                if (colorMode == RedactionImageColorMode.Color)
                {
                    return colorMode;
                }
            }

            foreach (Match match in Regex.Matches(contentStream, @"(?<!\S)([-+]?[0-9]*\.?[0-9]+)\s+(?:g|G)(?!\S)", RegexOptions.CultureInvariant))
            {
                foundPaintOperator = true;
                colorMode = CombineColorModes(colorMode, DetectGrayOperatorColorMode(match.Groups[1].Value));
            }

            // For CMYK, "0 0 0 1 k" is Mono and "0 0 0 0.4 K" is GrayScale; any cyan, magenta or
            // yellow above 0.01 is Color.
            foreach (Match match in Regex.Matches(contentStream, @"(?<!\S)([-+]?[0-9]*\.?[0-9]+)\s+([-+]?[0-9]*\.?[0-9]+)\s+([-+]?[0-9]*\.?[0-9]+)\s+([-+]?[0-9]*\.?[0-9]+)\s+(?:k|K)(?!\S)", RegexOptions.CultureInvariant))
            {
                foundPaintOperator = true;
                colorMode = CombineColorModes(colorMode, DetectCmykOperatorColorMode(match.Groups[1].Value, match.Groups[2].Value, match.Groups[3].Value, match.Groups[4].Value));
                if (colorMode == RedactionImageColorMode.Color)
                {
                    return colorMode;
                }
            }
        }

        return foundPaintOperator ? colorMode : null;
    }

    /// <summary>
    /// Lazily yields the Latin1 text of each Flate-compressed stream that is not an image. It finds
    /// each "stream" keyword, takes up to 500 chars before it as the dictionary, resolves /Length,
    /// and inflates the data with zlib. Streams with no length, running past the file end, or
    /// failing to inflate are skipped.
    /// </summary>
    private static IEnumerable<string> EnumerateDecodedFlateStreams(byte[] bytes, string text)
    {
        var streamLengthReferences = ExtractStreamLengthReferences(text);
        var streamIndex = 0;

        while ((streamIndex = text.IndexOf("stream", streamIndex, StringComparison.Ordinal)) >= 0)
        {
            var dictionaryStart = Math.Max(0, streamIndex - 500);
            var dictionary = text[dictionaryStart..streamIndex];
            if (!dictionary.Contains("/FlateDecode", StringComparison.Ordinal))
            {
                streamIndex += "stream".Length;
                continue;
            }

            if (!TryGetStreamLength(dictionary, streamLengthReferences, out var length))
            {
                streamIndex += "stream".Length;
                continue;
            }

            // The keyword may be followed by CRLF or LF. Both are skipped so the data starts at
            // the first compressed byte.
            var dataStart = streamIndex + "stream".Length;
            if (dataStart < text.Length && text[dataStart] == '\r')
            {
                dataStart++;
            }

            if (dataStart < text.Length && text[dataStart] == '\n')
            {
                dataStart++;
            }

            var dataEnd = dataStart + length;
            if (dataEnd > bytes.Length)
            {
                streamIndex += "stream".Length;
                continue;
            }

            if (Regex.IsMatch(dictionary, @"/Subtype\s*/Image\b", RegexOptions.CultureInvariant))
            {
                // Image streams are skipped without decoding by jumping past their data, since
                // only drawing operators matter here.
                streamIndex = dataEnd;
                continue;
            }

            string? decoded = null;
            try
            {
                using var source = new MemoryStream(bytes, dataStart, dataEnd - dataStart);
                using var zlib = new ZLibStream(source, CompressionMode.Decompress);
                using var target = new MemoryStream();
                zlib.CopyTo(target);
                decoded = Encoding.Latin1.GetString(target.ToArray());
            }
            catch
            {
                // Ignore binary or non-content Flate streams.
            }

            if (decoded != null)
            {
                yield return decoded;
            }

            streamIndex = dataEnd;
        }
    }

    /// <summary>
    /// Reads the file in 64 KiB blocks and looks for any explicit color space name without building
    /// a string of the whole file. The last 32 bytes of each read are carried to the front of the
    /// buffer, so a marker split across two blocks is still found. All markers are 11 bytes or
    /// fewer.
    /// </summary>
    internal static bool ContainsExplicitPdfColorMarker(string inputFile)
    {
        var buffer = ArrayPool<byte>.Shared.Rent(PdfColorScanBlockSize + PdfColorScanOverlap);

        try
        {
            using var stream = new FileStream(inputFile, FileMode.Open, FileAccess.Read, FileShare.Read, PdfColorScanBlockSize, FileOptions.SequentialScan);
            var carryLength = 0;
            while (true)
            {
                // New data is read after the carried bytes, which is why the rented buffer is the
                // block size plus the overlap.
                var bytesRead = stream.Read(buffer, carryLength, PdfColorScanBlockSize);
                if (bytesRead == 0)
                {
                    return false;
                }

                var usefulLength = carryLength + bytesRead;
                ReadOnlySpan<byte> span = buffer.AsSpan(0, usefulLength);
                foreach (var marker in ExplicitPdfColorMarkers)
                {
                    if (span.IndexOf(marker) >= 0)
                    {
                        return true;
                    }
                }

                carryLength = Math.Min(PdfColorScanOverlap, usefulLength);
                span[^carryLength..].CopyTo(buffer);
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// Runs the operation on the caller's thread while a timer reports elapsed seconds every 30
    /// seconds. The lock and the finished flag stop a timer callback already waiting from reporting
    /// after the operation ends. Report errors on the timer thread are swallowed, and the timer is
    /// disposed when the method returns.
    /// </summary>
    private void ExecuteWithProgressHeartbeat(string documentName, string operationDescription, Action operation)
    {
        var started = DateTime.UtcNow;
        var heartbeatSync = new object();
        var finished = false;
        _progress.Report(new ProgressMessage(
            $"Redaction progress {documentName}: {operationDescription}.",
            _processId,
            ProgressTypes.Normal));

        using var heartbeat = new Timer(_ =>
        {
            lock (heartbeatSync)
            {
                if (finished)
                {
                    return;
                }

                try
                {
                    var elapsed = DateTime.UtcNow - started;
                    _progress.Report(new ProgressMessage(
                        $"Redaction progress {documentName}: still {operationDescription} ({elapsed.TotalSeconds:0} seconds elapsed).",
                        _processId,
                        ProgressTypes.Normal));
                }
                catch
                {
                }
            }
        }, null, ProgressHeartbeatInterval, ProgressHeartbeatInterval);

        try
        {
            operation();
        }
        finally
        {
            lock (heartbeatSync)
            {
                finished = true;
            }
        }
    }

    /// <summary>
    /// Maps object numbers to integer values for objects of the form "N 0 obj &lt;int&gt; endobj",
    /// so indirect "/Length N 0 R" entries can be resolved.
    /// </summary>
    private static Dictionary<string, int> ExtractStreamLengthReferences(string text)
    {
        var references = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (Match match in Regex.Matches(text, @"(?ms)(\d+)\s+0\s+obj\s*(\d+)\s*endobj"))
        {
            references[match.Groups[1].Value] = int.Parse(match.Groups[2].Value);
        }

        return references;
    }

    /// <summary>
    /// Tries an indirect "/Length N 0 R" first through the reference map. Otherwise it uses a
    /// direct integer length. Returns false when neither gives a value.
    /// </summary>
    private static bool TryGetStreamLength(string dictionary, IReadOnlyDictionary<string, int> streamLengthReferences, out int length)
    {
        length = 0;
        var directLengthMatch = Regex.Match(dictionary, @"/Length\s+(\d+)\s+0\s+R");
        if (directLengthMatch.Success && streamLengthReferences.TryGetValue(directLengthMatch.Groups[1].Value, out length))
        {
            return true;
        }

        var inlineLengthMatch = Regex.Match(dictionary, @"/Length\s+(\d+)(?!\s+0\s+R)");
        return inlineLengthMatch.Success && int.TryParse(inlineLengthMatch.Groups[1].Value, out length);
    }

    /// <summary>
    /// Three equal channels (within 0.01) are gray: Mono near 0 or 1, otherwise GrayScale. Any
    /// larger difference between two channels is Color.
    /// </summary>
    private static RedactionImageColorMode DetectRgbOperatorColorMode(string redValue, string greenValue, string blueValue)
    {
        var red = ParsePdfColorValue(redValue);
        var green = ParsePdfColorValue(greenValue);
        var blue = ParsePdfColorValue(blueValue);

        if (Math.Abs(red - green) > 0.01 || Math.Abs(red - blue) > 0.01 || Math.Abs(green - blue) > 0.01)
        {
            return RedactionImageColorMode.Color;
        }

        return IsPdfMonoTone(red) ? RedactionImageColorMode.Mono : RedactionImageColorMode.GrayScale;
    }

    private static RedactionImageColorMode DetectGrayOperatorColorMode(string grayValue)
    {
        var gray = ParsePdfColorValue(grayValue);
        return IsPdfMonoTone(gray) ? RedactionImageColorMode.Mono : RedactionImageColorMode.GrayScale;
    }

    private static RedactionImageColorMode DetectCmykOperatorColorMode(string cyanValue, string magentaValue, string yellowValue, string blackValue)
    {
        var cyan = ParsePdfColorValue(cyanValue);
        var magenta = ParsePdfColorValue(magentaValue);
        var yellow = ParsePdfColorValue(yellowValue);
        var black = ParsePdfColorValue(blackValue);

        if (cyan > 0.01 || magenta > 0.01 || yellow > 0.01)
        {
            return RedactionImageColorMode.Color;
        }

        return IsPdfMonoTone(black) ? RedactionImageColorMode.Mono : RedactionImageColorMode.GrayScale;
    }

    /// <summary>
    /// Parses with the invariant culture so "0.5" reads the same everywhere. Unparseable values
    /// count as 0 and results are clamped to 0..1.
    /// </summary>
    private static double ParsePdfColorValue(string value)
    {
        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
        {
            return 0;
        }

        return Math.Clamp(parsed, 0, 1);
    }

    /// <summary>
    /// Values within 0.01 of black or white count as pure black or white.
    /// </summary>
    private static bool IsPdfMonoTone(double value)
    {
        return value <= 0.01 || value >= 0.99;
    }

    /// <summary>
    /// Looks for the same color space names as the byte markers, used on strings already in memory.
    /// </summary>
    private static bool ContainsColorSpaceReference(string value)
    {
        return value.Contains("/DeviceRGB", StringComparison.Ordinal) ||
            value.Contains("/DeviceCMYK", StringComparison.Ordinal) ||
            value.Contains("/ICCBased", StringComparison.Ordinal) ||
            value.Contains("/Separation", StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns the lowest raster resolution any page needs, starting from the cap (at least 1). One
    /// low-resolution page therefore lowers the whole backup raster.
    /// </summary>
    private static int GetDocumentRasterSourceResolutionDpi(Document document, int maxOutputResolutionDpi)
    {
        var resolution = Math.Max(1, maxOutputResolutionDpi);
        foreach (Page page in document.Pages)
        {
            var pageResolution = GetRasterSourceResolutionDpi(page, maxOutputResolutionDpi);
            if (pageResolution < resolution)
            {
                resolution = pageResolution;
            }
        }

        return resolution;
    }

    /// <summary>
    /// Starts from the cap, lowers it to the resolution of a full-page scan if there is one, and
    /// then limits it by page size.
    /// </summary>
    private static int GetRasterSourceResolutionDpi(Page page, int maxOutputResolutionDpi)
    {
        var resolution = Math.Max(1, maxOutputResolutionDpi);
        var pageSize = GetPdfPageSize(page);

        var fullPageImageResolution = TryGetFullPageImageResolutionDpi(page);
        if (fullPageImageResolution.HasValue && fullPageImageResolution.Value < resolution)
        {
            resolution = fullPageImageResolution.Value;
        }

        var largestPageDimensionPoints = Math.Max(pageSize.Width, pageSize.Height);
        if (largestPageDimensionPoints <= 0)
        {
            return resolution;
        }

        // Cap the backup raster resolution so the largest page side stays within 32000 pixels.
        const double maximumAbbyyInputLayoutPixels = 2304000d;
        // The page size is in points. For a 612x792 pt page, floor(2304000 / 792) = 2909 dpi, so
        // normal pages keep the configured value. A 3370 pt side allows only 683 dpi. The result
        // never drops below 10.
        var maximumBackupResolution = (int)Math.Floor(maximumAbbyyInputLayoutPixels / largestPageDimensionPoints);
        return Math.Max(10, Math.Min(resolution, maximumBackupResolution));
    }

    /// <summary>
    /// Returns the resolution of the image covering the most page area, counting only images that
    /// cover at least 75 percent of the page. Images within 0.05 coverage of the current best take
    /// the lower of the two resolutions. Null when no image qualifies, the page has no area, or
    /// scanning fails.
    /// </summary>
    private static int? TryGetFullPageImageResolutionDpi(Page page)
    {
        var pageSize = GetPdfPageSize(page);
        var pageArea = pageSize.Width * pageSize.Height;
        if (pageArea <= 0)
        {
            return null;
        }

        try
        {
            var absorber = new ImagePlacementAbsorber();
            page.Accept(absorber);

            int? result = null;
            var bestCoverage = 0d;
            foreach (var imagePlacement in absorber.ImagePlacements)
            {
                var imageArea = imagePlacement.Rectangle.Width * imagePlacement.Rectangle.Height;
                var coverage = imageArea / pageArea;
                if (coverage < FullPageImageCoverageThreshold)
                {
                    continue;
                }

                var resolution = imagePlacement.Resolution;
                // Uses the lower of the horizontal and vertical resolution, each at least 1, so a
                // 300x200 dpi image counts as 200.
                var imageResolution = Math.Min(Math.Max(1, resolution.X), Math.Max(1, resolution.Y));
                if (coverage > bestCoverage)
                {
                    bestCoverage = coverage;
                    result = imageResolution;
                }
                else if (Math.Abs(coverage - bestCoverage) < 0.05 && result.HasValue)
                {
                    result = Math.Min(result.Value, imageResolution);
                }
            }

            return result;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Writes each page of the PDF to "&lt;name&gt;_s&lt;n&gt;.pdf" next to it, starting at 1 as
    /// Aspose.Pdf page numbers do, replacing older files of the same name. Paths are returned in
    /// page order and also added to the cleanup list.
    /// </summary>
    private static List<string> SplitPdfPages(string fileName, ICollection<string> cleanupFiles)
    {
        var files = new List<string>();
        var dir = Path.GetDirectoryName(fileName) ?? Path.GetTempPath();
        var baseName = Path.GetFileNameWithoutExtension(fileName);
        using var pdfDocument = new Document(fileName);
        for (int num = 1; num <= pdfDocument.Pages.Count; num++)
        {
            var outputFile = Path.Combine(dir, $"{baseName}_s{num}.pdf");
            DeleteExistingOutput(outputFile);
            using var pageDocument = new Document();
            pageDocument.Pages.Add(pdfDocument.Pages[num]);
            pageDocument.Save(outputFile);
            files.Add(outputFile);
            cleanupFiles.Add(outputFile);
        }

        return files;
    }

    /// <summary>
    /// Opens the first page file as the target and adds the pages of the others in order. The other
    /// source documents stay open until the merged file is saved and are disposed afterwards. An
    /// empty list throws.
    /// </summary>
    private static void MergePdfPages(IReadOnlyList<string> files, string outputFile)
    {
        if (files.Count == 0)
        {
            throw new Exception("No split PDF pages were generated for redaction fallback.");
        }

        DeleteExistingOutput(outputFile);
        using var output = new Document(files[0]);
        var sourceDocuments = new List<Document>();
        try
        {
            for (int i = 1; i < files.Count; i++)
            {
                var sourceDocument = new Document(files[i]);
                sourceDocuments.Add(sourceDocument);
                output.Pages.Add(sourceDocument.Pages);
            }

            output.Save(outputFile);
        }
        finally
        {
            foreach (var sourceDocument in sourceDocuments)
            {
                sourceDocument.Dispose();
            }
        }
    }

    /// <summary>
    /// Per-page output name: "doc_s3.pdf" becomes "doc_s3_cap.pdf" in the same folder.
    /// </summary>
    private static string BuildAbbyyOutputFileName(string sourceFile)
    {
        return Path.Combine(Path.GetDirectoryName(sourceFile) ?? Path.GetTempPath(), Path.GetFileNameWithoutExtension(sourceFile) + "_cap.pdf");
    }

    /// <summary>
    /// Adds "_red" for the whole-document pass or "_redfb" for the fallback, and swaps the suffix
    /// instead of stacking it. "doc.pdf" gives "doc_red.pdf", and "doc_red.pdf" with the fallback
    /// gives "doc_redfb.pdf". A name that already ends in the requested suffix is kept as it is.
    /// </summary>
    private static string BuildRedactionOutputFileName(string sourceFile, bool isFallbackOutput)
    {
        var baseName = Path.GetFileNameWithoutExtension(sourceFile);
        var desiredSuffix = isFallbackOutput ? "_redfb" : "_red";

        if (baseName.EndsWith("_redfb", StringComparison.OrdinalIgnoreCase))
        {
            if (!isFallbackOutput)
            {
                baseName = baseName[..^"_redfb".Length] + desiredSuffix;
            }
        }
        else if (baseName.EndsWith("_red", StringComparison.OrdinalIgnoreCase))
        {
            if (isFallbackOutput)
            {
                baseName = baseName[..^"_red".Length] + desiredSuffix;
            }
        }
        else
        {
            baseName += desiredSuffix;
        }

        var dir = Path.GetDirectoryName(sourceFile) ?? Path.GetTempPath();
        return Path.Combine(dir, baseName + ".pdf");
    }

    private static void DeleteExistingOutput(string outputFile)
    {
        if (File.Exists(outputFile))
        {
            File.Delete(outputFile);
        }
    }

    /// <summary>
    /// Returns an empty list for a blank path, a missing file or a non-PDF file, which makes
    /// VerifyPageSizes skip the check.
    /// </summary>
    private static IReadOnlyList<PdfPageSize> GetPdfPageSizes(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName) ||
            !File.Exists(fileName) ||
            !Path.GetExtension(fileName).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            return [];
        }

        using var document = new Document(fileName);
        var pageSizes = new List<PdfPageSize>(document.Pages.Count);
        foreach (Page page in document.Pages)
        {
            pageSizes.Add(GetPdfPageSize(page));
        }

        return pageSizes;
    }

    /// <summary>
    /// Uses the MediaBox in points, switching to PageInfo when either MediaBox side is zero or
    /// negative.
    /// </summary>
    private static PdfPageSize GetPdfPageSize(Page page)
    {
        var width = page.MediaBox.Width;
        var height = page.MediaBox.Height;

        if (width <= 0 || height <= 0)
        {
            width = page.PageInfo.Width;
            height = page.PageInfo.Height;
        }

        return new PdfPageSize(width, height);
    }

    private static void VerifyPageSizes(string fileName, IReadOnlyList<PdfPageSize>? expectedPageSizes)
    {
        if (expectedPageSizes == null || expectedPageSizes.Count == 0)
        {
            return;
        }

        using var document = new Document(fileName);
        if (document.Pages.Count != expectedPageSizes.Count)
        {
            throw new Exception($"ABBYY redaction output page count changed from {expectedPageSizes.Count} to {document.Pages.Count}.");
        }

        for (int pageNumber = 1; pageNumber <= document.Pages.Count; pageNumber++)
        {
            var expected = expectedPageSizes[pageNumber - 1];
            var actual = GetPdfPageSize(document.Pages[pageNumber]);
            if (!IsSamePageSize(expected, actual))
            {
                throw new Exception($"ABBYY redaction output page {pageNumber} changed size from {expected.Width:0.##}x{expected.Height:0.##}pt to {actual.Width:0.##}x{actual.Height:0.##}pt.");
            }
        }
    }

    /// <summary>
    /// Allows up to 5 points per side, either as is or rotated 90 degrees. A 595x842 source passes
    /// against 842x595 or 600x842, but fails against 612x792.
    /// </summary>
    private static bool IsSamePageSize(PdfPageSize expected, PdfPageSize actual)
    {
        var sameOrientation = Math.Abs(expected.Width - actual.Width) <= PageSizeTolerancePoints &&
            Math.Abs(expected.Height - actual.Height) <= PageSizeTolerancePoints;
        if (sameOrientation)
        {
            return true;
        }

        return Math.Abs(expected.Width - actual.Height) <= PageSizeTolerancePoints &&
            Math.Abs(expected.Height - actual.Width) <= PageSizeTolerancePoints;
    }

    /// <summary>
    /// Reopens the exported file with Aspose.Pdf. A missing file or a failed PDF/UA check throws,
    /// and that error goes through the ignore-errors rule in Execute.
    /// </summary>
    private static void VerifyPdfUa(string fileName)
    {
        if (!File.Exists(fileName))
        {
            throw new FileNotFoundException("ABBYY whole-document PDF/UA export did not produce an output file.", fileName);
        }

        using var document = new Document(fileName);
        if (!document.IsPdfUaCompliant)
        {
            throw new Exception("The redacted output PDF is not PDF/UA compliant after ABBYY whole-document export.");
        }
    }

    /// <summary>
    /// For every medium, removes the words inside that medium's zones from each OCR page with the
    /// same page index. Media without zones are skipped.
    /// </summary>
    private static void ScrubOcrResultsInRemovalZones(WorkflowDocument doc)
    {
        if (doc.Media.Count == 0)
        {
            return;
        }

        for (var mediaIndex = 0; mediaIndex < doc.Media.Count; mediaIndex++)
        {
            var removalZones = CollectRemovalZones(doc, mediaIndex);
            if (removalZones.Count == 0)
            {
                continue;
            }

            foreach (var ocrResult in doc.Media[mediaIndex].OcrResults)
            {
                foreach (var page in ocrResult.Pages)
                {
                    var zonesForPage = removalZones.Where(p => p.PageIndex == page.PageIndex).ToList();
                    if (zonesForPage.Count > 0)
                    {
                        page.RemoveZones(zonesForPage);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns the original line objects of extraction alternatives on the given medium, not
    /// copies. Callers that change a zone must clone it first. Results without alternatives, and
    /// lines that fail IsUsableZone, are left out.
    /// </summary>
    private static List<OcrLine> CollectRemovalZones(WorkflowDocument doc, int mediaIndex)
    {
        var result = new List<OcrLine>();
        if (doc.ExtractionResults?.Results == null)
        {
            return result;
        }

        foreach (var extractionResult in doc.ExtractionResults.Results.Where(p => p.Alternatives.Any()))
        {
            foreach (var alternative in extractionResult.Alternatives.Where(p => p.MediaIndex == mediaIndex && IsUsableZone(p.Line)))
            {
                result.Add(alternative.Line);
            }
        }

        return result;
    }

    /// <summary>
    /// Like CollectRemovalZones but on clones, whose text is replaced by the description value, or
    /// a single space when it is blank. Each clone carries the alternative's no-shrink flag for the
    /// description writer.
    /// </summary>
    private static List<RemovalZone> CollectRemovalZonesWithDescriptions(WorkflowDocument doc, int mediaIndex)
    {
        var result = new List<RemovalZone>();
        if (doc.ExtractionResults?.Results == null)
        {
            return result;
        }

        foreach (var extractionResult in doc.ExtractionResults.Results.Where(p => p.Alternatives.Any()))
        {
            foreach (var alternative in extractionResult.Alternatives.Where(p => p.MediaIndex == mediaIndex && IsUsableZone(p.Line)))
            {
                var zone = ObjectCopier.Clone(alternative.Line);
                zone.Text = string.IsNullOrWhiteSpace(alternative.DescriptionValue)
                    ? " "
                    : alternative.DescriptionValue;
                result.Add(new RemovalZone
                {
                    Line = zone,
                    IsPreventZoneShrinking = alternative.IsPreventZoneRemovalShrink
                });
            }
        }

        return result;
    }

    /// <summary>
    /// A usable zone has at least one word, finite left and top, and positive finite width and
    /// height. A box of exactly 0..100 on both axes, the whole page, is never painted.
    /// </summary>
    private static bool IsUsableZone(OcrLine line)
    {
        if (line?.Words == null || !line.Words.Any())
        {
            return false;
        }

        if (!IsValidZoneGeometry(line))
        {
            return false;
        }

        return !(line.Left == 0 && line.Right == 100 && line.Top == 0 && line.Bottom == 100);
    }

    private static bool IsValidZoneGeometry(OcrLine line)
    {
        try
        {
            return double.IsFinite(line.Left) &&
                double.IsFinite(line.Top) &&
                double.IsFinite(line.Width) &&
                double.IsFinite(line.Height) &&
                line.Width > 0 &&
                line.Height > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Applies the final PDF updates only to a single existing ".pdf" medium. The catalog version
    /// is checked again after each step that rewrites the file. PDF/UA is checked last, so the
    /// metadata and annotation changes are part of what gets checked.
    /// </summary>
    private static void ApplyPostExportPdfUpdates(WorkflowDocument doc, RedactionSettings settings, bool verifyPdfUa)
    {
        if (doc.Media.Count != 1)
        {
            return;
        }

        var fileName = doc.Media[0].FileName;
        if (string.IsNullOrWhiteSpace(fileName) || !File.Exists(fileName) || !Path.GetExtension(fileName).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        TryNormalizePdfCatalogVersion(fileName);
        WriteDescriptionValuesAndScrubMetadata(doc, settings);
        TryNormalizePdfCatalogVersion(fileName);
        UpdatePdfTitleAndRemoveAnnotationLayers(doc, fileName, settings);
        TryNormalizePdfCatalogVersion(fileName);
        if (verifyPdfUa)
        {
            VerifyPdfUa(fileName);
        }
    }

    /// <summary>
    /// Hands every description-bearing zone on the first medium to the zone description writer,
    /// which updates the PDF file in place.
    /// </summary>
    private static void WriteDescriptionValuesAndScrubMetadata(WorkflowDocument doc, RedactionSettings settings)
    {
        var zones = CollectRemovalZonesWithDescriptions(doc, 0);
        var writer = new FoxitZoneDescriptionWriter(settings);
        writer.Write(doc.Media[0].FileName, zones);
    }

    /// <summary>
    /// Resets title and producer metadata, clears page annotations and embedded files, drops unused
    /// objects, and saves to a hidden temporary file in the same folder. That file then replaces
    /// the original, with retries while another process holds it. The temporary file is deleted if
    /// it is left behind.
    /// </summary>
    internal static void UpdatePdfTitleAndRemoveAnnotationLayers(WorkflowDocument doc, string fileName, RedactionSettings settings)
    {
        TryNormalizePdfCatalogVersion(fileName);
        // A GUID in the name keeps parallel runs from colliding. Keeping it in the same folder
        // lets File.Move rename it rather than copy it across volumes.
        var tempOutput = Path.Combine(Path.GetDirectoryName(fileName) ?? ".", $".brateria_redaction_metadata_{Guid.NewGuid():N}.pdf");
        try
        {
            using (var pdfDocument = new Document(fileName))
            {
                var documentTitle = GetDocumentTitle(doc);
                // A blank ProducerAlt leaves Producer and Creator empty after the reset.
                var producer = settings.ProducerAlt?.Trim() ?? string.Empty;

                ResetPdfMetadata(pdfDocument, documentTitle, producer);
                foreach (Page page in pdfDocument.Pages)
                {
                    if (page.Annotations.Count > 0)
                    {
                        page.Annotations.Clear();
                    }
                }

                if (pdfDocument.EmbeddedFiles.Count > 0)
                {
                    pdfDocument.EmbeddedFiles.Delete();
                }

                pdfDocument.OptimizeResources(new OptimizationOptions
                {
                    RemoveUnusedObjects = true,
                    RemoveUnusedStreams = true
                });
                pdfDocument.Save(tempOutput);
            }

            ReplaceFileWithRetry(tempOutput, fileName);
        }
        finally
        {
            TryDeleteFile(tempOutput);
        }
    }

    /// <summary>
    /// Prefers the stored name, then the file name of the first medium, then "&lt;unknown&gt;".
    /// </summary>
    private static string GetProgressDocumentName(WorkflowDocument doc)
    {
        if (!string.IsNullOrWhiteSpace(doc.StoredName))
        {
            return doc.StoredName;
        }

        var fileName = doc.Media.FirstOrDefault()?.FileName;
        return !string.IsNullOrWhiteSpace(fileName) ? Path.GetFileName(fileName) : "<unknown>";
    }

    // A PDF that is still open by another reader (antivirus scanner, Explorer preview
    // pane, search indexer...) rejects File.Move while that handle is open, typically
    // for a few hundred milliseconds. Retry the replacement with exponential backoff
    // (200 + 400 + 800 + 1600 + 3200 = 6200 ms in total).
    private const int PdfFileReplaceMaxAttempts = 6;
    private const int PdfFileReplaceInitialDelayMs = 200;

    /// <summary>
    /// Moves the source over the destination, overwriting it. Lock-type failures wait 200, 400,
    /// 800, 1600 and 3200 ms between the six attempts. The sixth failure, and any exception of
    /// another kind, propagates at once.
    /// </summary>
    internal static void ReplaceFileWithRetry(string sourceFileName, string destinationFileName)
    {
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                File.Move(sourceFileName, destinationFileName, overwrite: true);
                return;
            }
            catch (Exception ex) when (attempt < PdfFileReplaceMaxAttempts && IsPotentialFileLockException(ex))
            {
                Thread.Sleep(PdfFileReplaceInitialDelayMs * (1 << (attempt - 1)));
            }
        }
    }

    private static bool IsPotentialFileLockException(Exception exception)
    {
        // The low 16 bits of an HRESULT built from a Win32 error are that error code. For example,
        // 0x80070020 gives 32.
        var winErrorCode = exception.HResult & 0xFFFF;
        return (exception is IOException &&
                winErrorCode is 32 or 33) // ERROR_SHARING_VIOLATION / ERROR_LOCK_VIOLATION
            || (exception is UnauthorizedAccessException &&
                winErrorCode == 5); // ERROR_ACCESS_DENIED
    }

    /// <summary>
    /// Saves the dates and the XMP language, format, creation, modification and PDF/A and PDF/UA
    /// identification values, then clears all Info and XMP metadata. Only these values, plus title
    /// and producer, are written back, so every other metadata entry is removed.
    /// </summary>
    private static void ResetPdfMetadata(Document pdfDocument, string documentTitle, string producer)
    {
        var creationDate = TryGetPdfInfoDate(() => pdfDocument.Info.CreationDate);
        var modificationDate = TryGetPdfInfoDate(() => pdfDocument.Info.ModDate);
        var createMetadataValue = pdfDocument.Metadata["xmp:CreateDate"];
        var modifyMetadataValue = pdfDocument.Metadata["xmp:ModifyDate"];
        var metadataDateValue = pdfDocument.Metadata["xmp:MetadataDate"];
        var dcLanguageValue = pdfDocument.Metadata["dc:language"];
        var dcFormatValue = pdfDocument.Metadata["dc:format"];
        var pdfaConformanceValue = pdfDocument.Metadata["pdfaid:conformance"];
        var pdfUaPartValue = pdfDocument.Metadata["pdfuaid:part"];
        var pdfaPartValue = pdfDocument.Metadata["pdfaid:part"];

        pdfDocument.Info.Clear();
        if (creationDate.HasValue)
        {
            pdfDocument.Info.CreationDate = creationDate.Value;
        }

        if (modificationDate.HasValue)
        {
            pdfDocument.Info.ModDate = modificationDate.Value;
        }

        if (!string.IsNullOrWhiteSpace(documentTitle))
        {
            pdfDocument.Info.Title = documentTitle;
        }

        if (!string.IsNullOrWhiteSpace(producer))
        {
            pdfDocument.Info.Producer = producer;
            pdfDocument.Info.Creator = producer;
        }

        pdfDocument.Metadata.Clear();
        if (!string.IsNullOrWhiteSpace(documentTitle))
        {
            SetDublinCoreTitle(pdfDocument, documentTitle);
        }

        if (!string.IsNullOrWhiteSpace(producer))
        {
            SetPdfProducer(pdfDocument, producer);
            SetPdfCreatorTool(pdfDocument, producer);
        }

        SetMetadataValue(pdfDocument, "dc", "http://purl.org/dc/elements/1.1/", "language", dcLanguageValue);
        SetMetadataValue(pdfDocument, "dc", "http://purl.org/dc/elements/1.1/", "format", dcFormatValue);
        SetMetadataValue(pdfDocument, "xmp", "http://ns.adobe.com/xap/1.0/", "CreateDate", createMetadataValue);
        SetMetadataValue(pdfDocument, "xmp", "http://ns.adobe.com/xap/1.0/", "ModifyDate", modifyMetadataValue);
        SetMetadataValue(pdfDocument, "xmp", "http://ns.adobe.com/xap/1.0/", "MetadataDate", metadataDateValue);
        SetMetadataValue(pdfDocument, "pdfaid", "http://www.aiim.org/pdfa/ns/id/", "conformance", pdfaConformanceValue);
        SetMetadataValue(pdfDocument, "pdfaid", "http://www.aiim.org/pdfa/ns/id/", "part", pdfaPartValue);
        SetMetadataValue(pdfDocument, "pdfuaid", "http://www.aiim.org/pdfua/ns/id/", "part", pdfUaPartValue);
    }

    /// <summary>
    /// Treats a date that throws on read or equals DateTime's default as missing, so it is not
    /// written back.
    /// </summary>
    private static DateTime? TryGetPdfInfoDate(Func<DateTime> getDate)
    {
        try
        {
            var date = getDate();
            return date == default ? null : date;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static void SetPdfProducer(Document pdfDocument, string producer)
    {
        SetMetadataValue(pdfDocument, "pdf", "http://ns.adobe.com/pdf/1.3/", "Producer", producer);
    }

    private static void SetPdfCreatorTool(Document pdfDocument, string creatorTool)
    {
        SetMetadataValue(pdfDocument, "xmp", "http://ns.adobe.com/xap/1.0/", "CreatorTool", creatorTool);
    }

    private static void SetDublinCoreTitle(Document pdfDocument, string title)
    {
        SetMetadataValue(pdfDocument, "dc", "http://purl.org/dc/elements/1.1/", "title", title);
    }

    /// <summary>
    /// Sets a text XMP value. If the prefix is not yet known, it registers the namespace and tries
    /// once more; a second failure propagates.
    /// </summary>
    private static void SetMetadataValue(Document pdfDocument, string prefix, string namespaceUri, string name, string value)
    {
        try
        {
            pdfDocument.Metadata[prefix + ":" + name] = (XmpValue)value;
        }
        catch (Exception)
        {
            pdfDocument.Metadata.RegisterNamespaceUri(prefix, namespaceUri);
            pdfDocument.Metadata[prefix + ":" + name] = (XmpValue)value;
        }
    }

    /// <summary>
    /// Same as the string version for saved values; a null value means the entry was not present
    /// and nothing is written.
    /// </summary>
    private static void SetMetadataValue(Document pdfDocument, string prefix, string namespaceUri, string name, XmpValue? value)
    {
        if (value == null)
        {
            return;
        }

        try
        {
            pdfDocument.Metadata[prefix + ":" + name] = value;
        }
        catch (Exception)
        {
            pdfDocument.Metadata.RegisterNamespaceUri(prefix, namespaceUri);
            pdfDocument.Metadata[prefix + ":" + name] = value;
        }
    }

    /// <summary>
    /// Turns the user file name into a title: " C:\in\Report.PDF " becomes "Report", "scan.tif"
    /// stays "scan.tif", and a blank name gives an empty title that is not written.
    /// </summary>
    private static string GetDocumentTitle(WorkflowDocument doc)
    {
        if (string.IsNullOrWhiteSpace(doc.UserFileName))
        {
            return string.Empty;
        }

        var fileName = Path.GetFileName(doc.UserFileName.Trim());
        if (!Path.GetExtension(fileName).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            return fileName;
        }

        return Path.GetFileNameWithoutExtension(fileName);
    }

    /// <summary>
    /// Marks the single medium as a redacted, newly generated PDF, so later steps do not treat it
    /// as the tagged original. Documents with more than one medium are left unchanged.
    /// </summary>
    private static void MarkRedactionOutput(WorkflowDocument doc)
    {
        if (doc.Media.Count != 1)
        {
            return;
        }

        doc.Media[0].RecognitionExportType = RecognitionExportTypes.RedactedPdf;
        doc.Media[0].IsPdfRegenerated = true;
        doc.Media[0].IsGenerated = true;
        doc.Media[0].IsOriginalPdfTagged = false;
        doc.Media[0].IsForceStandardTextExtraction = false;
    }

    /// <summary>
    /// Builds a case-insensitive set of full paths used by any medium of any export document and
    /// deletes only listed files outside that set. Missing files and delete errors are ignored.
    /// </summary>
    private static void DeleteTemporarySources(IEnumerable<string> cleanupFiles, IDocumentProcess docProcess)
    {
        var retainedFiles = docProcess.AllExportDocuments
            .SelectMany(p => p.Media)
            .Select(p => p.FileName)
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(Path.GetFullPath)
            .ToHashSet(StringComparer.InvariantCultureIgnoreCase);

        foreach (var file in cleanupFiles)
        {
            try
            {
                if (File.Exists(file) && !retainedFiles.Contains(Path.GetFullPath(file)))
                {
                    File.Delete(file);
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Returns the source path unchanged for non-PDF or missing files, or when the catalog /Version
    /// needs no fix. Otherwise it writes the fixed bytes to a new uniquely named copy next to the
    /// source. The caller must pair this with DeleteTemporarySourceCopy.
    /// </summary>
    private static string CreateNormalizedPdfSourceCopy(string sourceFileName)
    {
        if (string.IsNullOrWhiteSpace(sourceFileName) ||
            !File.Exists(sourceFileName) ||
            !Path.GetExtension(sourceFileName).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            return sourceFileName;
        }

        var bytes = File.ReadAllBytes(sourceFileName);
        if (!TryNormalizePdfCatalogVersion(bytes))
        {
            return sourceFileName;
        }

        var directory = Path.GetDirectoryName(sourceFileName) ?? ".";
        var normalizedPath = Path.Combine(
            directory,
            $"{Path.GetFileNameWithoutExtension(sourceFileName)}_pdfversion_{Guid.NewGuid():N}{Path.GetExtension(sourceFileName)}");
        File.WriteAllBytes(normalizedPath, bytes);
        return normalizedPath;
    }

    /// <summary>
    /// Deletes the copy only when it is a different path from the source, so an unchanged source is
    /// never removed.
    /// </summary>
    private static void DeleteTemporarySourceCopy(string sourceFileName, string normalizedSourceFileName)
    {
        if (string.Equals(sourceFileName, normalizedSourceFileName, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        TryDeleteFile(normalizedSourceFileName);
    }

    private static void TryDeleteFile(string fileName)
    {
        try
        {
            if (File.Exists(fileName))
            {
                File.Delete(fileName);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Fixes an invalid catalog /Version directly in the file. The file is rewritten only when a
    /// change was made, and false means it was left alone.
    /// </summary>
    private static bool TryNormalizePdfCatalogVersion(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName) ||
            !File.Exists(fileName) ||
            !Path.GetExtension(fileName).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var bytes = File.ReadAllBytes(fileName);
        if (!TryNormalizePdfCatalogVersion(bytes))
        {
            return false;
        }

        File.WriteAllBytes(fileName, bytes);
        return true;
    }

    private static bool TryNormalizePdfCatalogVersion(byte[] bytes)
    {
        var text = Encoding.Latin1.GetString(bytes);
        // With incremental updates, later trailers come after earlier ones in the file, so the
        // last /Root reference and the last definition of that object are the current catalog.
        var rootMatches = Regex.Matches(text, @"/Root\s+(\d+)\s+(\d+)\s+R");
        if (rootMatches.Count == 0)
        {
            return false;
        }

        var rootReference = rootMatches[rootMatches.Count - 1];
        var catalogObjectPattern = $@"\b{Regex.Escape(rootReference.Groups[1].Value)}\s+{Regex.Escape(rootReference.Groups[2].Value)}\s+obj\b";
        var catalogMatches = Regex.Matches(text, catalogObjectPattern);
        if (catalogMatches.Count == 0)
        {
            return false;
        }

        var catalogMatch = catalogMatches[catalogMatches.Count - 1];
        var endObjectIndex = text.IndexOf("endobj", catalogMatch.Index, StringComparison.Ordinal);
        if (endObjectIndex < 0)
        {
            return false;
        }

        return TryNormalizePdfCatalogVersionValue(bytes, catalogMatch.Index, endObjectIndex);
    }

    /// <summary>
    /// Finds /Version inside the catalog object. A valid "/digits.digits" name, or a name shorter
    /// than the header version name, is left alone. Otherwise the header version name is written
    /// over it and the rest padded with spaces, so the file length and xref offsets stay the same.
    /// For example "/1.7abc" with header "%PDF-1.4" becomes "/1.4" and three spaces.
    /// </summary>
    private static bool TryNormalizePdfCatalogVersionValue(byte[] bytes, int startIndex, int endIndex)
    {
        var versionKey = Encoding.ASCII.GetBytes("/Version");
        var headerVersionName = GetPdfHeaderVersionName(bytes);
        const byte space = (byte)' ';

        for (var keyIndex = startIndex; keyIndex <= endIndex - versionKey.Length; keyIndex++)
        {
            if (!BytesMatch(bytes, keyIndex, versionKey))
            {
                continue;
            }

            var valueIndex = keyIndex + versionKey.Length;
            while (valueIndex < endIndex && IsPdfWhiteSpace(bytes[valueIndex]))
            {
                valueIndex++;
            }

            if (valueIndex >= endIndex || bytes[valueIndex] != '/')
            {
                continue;
            }

            var nameEnd = valueIndex + 1;
            while (nameEnd < endIndex && IsPdfNameCharacter(bytes[nameEnd]))
            {
                nameEnd++;
            }

            var currentNameLength = nameEnd - valueIndex;
            if (IsValidPdfVersionName(bytes, valueIndex, currentNameLength) ||
                currentNameLength < headerVersionName.Length)
            {
                return false;
            }

            Array.Copy(headerVersionName, 0, bytes, valueIndex, headerVersionName.Length);
            for (var paddingIndex = valueIndex + headerVersionName.Length; paddingIndex < nameEnd; paddingIndex++)
            {
                bytes[paddingIndex] = space;
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// Reads the version after "%PDF-" within roughly the first kilobyte, for example "%PDF-1.7"
    /// gives "/1.7". Returns "/1.4" when no header with a digits.digits version is found.
    /// </summary>
    private static byte[] GetPdfHeaderVersionName(byte[] bytes)
    {
        var headerMarker = Encoding.ASCII.GetBytes("%PDF-");
        var searchLength = Math.Min(bytes.Length - headerMarker.Length, 1024);
        for (var headerIndex = 0; headerIndex <= searchLength; headerIndex++)
        {
            if (!BytesMatch(bytes, headerIndex, headerMarker))
            {
                continue;
            }

            var acrobatIdStart = headerIndex + headerMarker.Length;
            var acrobatIdEnd = acrobatIdStart;
            while (acrobatIdEnd < bytes.Length && !IsPdfWhiteSpace(bytes[acrobatIdEnd]))
            {
                acrobatIdEnd++;
            }

            var acrobatId = Encoding.ASCII.GetString(bytes, acrobatIdStart, acrobatIdEnd - acrobatIdStart);
            if (Regex.IsMatch(acrobatId, @"^\d+\.\d+$"))
            {
                return Encoding.ASCII.GetBytes("/" + acrobatId);
            }
        }

        return Encoding.ASCII.GetBytes("/1.4");
    }

    /// <summary>
    /// A valid name is at least four bytes, starts with '/', and has the form digits.digits, like
    /// "/1.7" or "/2.0".
    /// </summary>
    private static bool IsValidPdfVersionName(byte[] bytes, int startIndex, int length)
    {
        if (length < 4 || bytes[startIndex] != '/')
        {
            return false;
        }

        var name = Encoding.ASCII.GetString(bytes, startIndex + 1, length - 1);
        return Regex.IsMatch(name, @"^\d+\.\d+$");
    }

    /// <summary>
    /// Compares bytes at the given offset, returning false instead of reading past either end of
    /// the array.
    /// </summary>
    private static bool BytesMatch(byte[] bytes, int startIndex, byte[] expected)
    {
        if (startIndex < 0 || startIndex + expected.Length > bytes.Length)
        {
            return false;
        }

        for (var index = 0; index < expected.Length; index++)
        {
            if (bytes[startIndex + index] != expected[index])
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The six PDF whitespace bytes: NUL, tab, LF, form feed, CR and space.
    /// </summary>
    private static bool IsPdfWhiteSpace(byte value)
    {
        return value == 0 ||
            value == '\t' ||
            value == '\n' ||
            value == '\f' ||
            value == '\r' ||
            value == ' ';
    }

    /// <summary>
    /// A name ends at whitespace or any PDF delimiter, including '/', which starts the next name.
    /// </summary>
    private static bool IsPdfNameCharacter(byte value)
    {
        return !IsPdfWhiteSpace(value) &&
            value != '/' &&
            value != '<' &&
            value != '>' &&
            value != '[' &&
            value != ']' &&
            value != '(' &&
            value != ')' &&
            value != '{' &&
            value != '}' &&
            value != '%';
    }

    /// <summary>
    /// Skips null and non-COM objects, so engine objects can be released in finally blocks without
    /// checks.
    /// </summary>
    private static void ReleaseComObject(object? comObject)
    {
        if (comObject == null || !Marshal.IsComObject(comObject))
        {
            return;
        }

        Marshal.ReleaseComObject(comObject);
    }

    public void Dispose()
    {
    }

    /// <summary>
    /// Byte patterns for the explicit color space names that ContainsExplicitPdfColorMarker looks
    /// for. Finding any of them makes the source count as Color.
    /// </summary>
    private static readonly byte[][] ExplicitPdfColorMarkers =
    [
        "/DeviceRGB"u8.ToArray(),
        "/DeviceCMYK"u8.ToArray(),
        "/ICCBased"u8.ToArray(),
        "/Separation"u8.ToArray()
    ];

    /// <summary>
    /// Read block size for the marker scan, also used as the FileStream buffer size.
    /// </summary>
    private const int PdfColorScanBlockSize = 65536;
    /// <summary>
    /// Bytes kept from each block for the next one. It must stay at least as long as the longest
    /// marker, minus one, or markers split across blocks are missed.
    /// </summary>
    private const int PdfColorScanOverlap = 32;

    /// <summary>
    /// Page width and height in PDF points, used to check that export did not resize or drop pages.
    /// </summary>
    private sealed record PdfPageSize(double Width, double Height);
}
