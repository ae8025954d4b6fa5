/*
 * Supplies OCR results for a workflow document's media, first reusing results stored on each
 * Medium and otherwise building them from the document's embedded text or from the Advanced OCR
 * engines. GetOrGenerateOcrResults is the entry point and picks one of two routes. Documents with
 * an inventory ORF file name go through GetInventoryOcrResults, which fills in only the pages a
 * profile's result lacks. Other documents try the first available result, then an existing-text
 * result for the first medium, then Advanced OCR for each medium. New results are added to
 * Medium.OcrResults so later calls find them, and progress goes to the shared progress sink tagged
 * with the process id.
 */
using ImageMagick;
using Brateria.Enterprise.Abbyy.Abstractions;
using Brateria.Enterprise.Activities.Recognition;
using Brateria.Enterprise.Activities.Recognition.Settings;
using Brateria.Enterprise.Activities.Recognition.Settings.Engines;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Brateria.Enterprise.Activities.Extraction.Helpers
{
    /// <summary>
    /// Holds no per-document state, so one instance can serve several documents that share the same
    /// process id, progress sink and cancellation token.
    /// </summary>
    public class OcrResultProvider
    {
        /// <summary>
        /// These three fields are set once by the constructor. They tag every progress message and
        /// let long OCR steps stop on cancellation.
        /// </summary>
        private readonly int _processId;
        private readonly IProgress<ProgressMessage> _progress;
        private readonly CancellationToken _ct;

        /// <summary>
        /// Returns the 1-based page numbers that the region asks for but that the existing result
        /// has no page for. When region or its SearchablePages is null it uses "1-N", and a null
        /// Step becomes 1. For example, if the generator yields 1,2,3,4 and the existing result
        /// holds PageIndex 0 and 2, the answer is 2 and 4.
        /// </summary>
        public static IReadOnlyList<int> MissingInventoryOcrPages(OcrResult existing, int documentPageCount, Region region)
        {
            // PageIndex is zero-based, so adding 1 turns it into a page number. A null result
            // gives an empty set, which marks every generated page as missing.
            var present = (existing?.Pages ?? []).Select(p => p.PageIndex + 1).ToHashSet();
            return ProcessPagesGenerator.GenerateProcessPages(region?.SearchablePages ?? "1-N", documentPageCount, region?.Step ?? 1).Where(p => !present.Contains(p)).ToArray();
        }

        /// <summary>
        /// Inventory route. For each medium it finds the profile's stored result and, when real
        /// settings are given, completes the pages that are absent. Completion tries embedded text
        /// first, then ABBYY for pages that still lack text. Pages it produces are merged into the
        /// stored result, which is created on the medium if needed. It throws when ABBYY yields
        /// nothing, or when the engine is not ABBYY and no text was found.
        /// </summary>
        private List<OcrResultContext> GetInventoryOcrResults(WorkflowDocument doc, Guid profileId, Brateria.Enterprise.Activities.Recognition.Settings.OcrSettings settings, LocatorOcrTypes mode, bool useFirst, IDocumentProcess process, bool allMedia)
        {
            var results = new List<OcrResultContext>();
            // When allMedia is false, only the first medium is processed.
            for (var mi = 0; mi < (allMedia ? doc.Media.Count : 1); mi++)
            {
                _ct.ThrowIfCancellationRequested();
                var medium = doc.Media[mi];
                // The list is created up front because a newly completed result may be added to it
                // further down.
                medium.OcrResults ??= [];
                // A result with the exact profile id wins. Any OCR-type result is accepted as a
                // fallback only when useFirst is set and the settings are null or the default
                // profile.
                var ocr = medium.OcrResults.FirstOrDefault(r => r.ResultType == RecogResultTypes.Ocr && r.ProfileId == profileId) ?? (useFirst && (settings == null || settings.IsDefault) ? medium.OcrResults.FirstOrDefault(r => r.ResultType == RecogResultTypes.Ocr) : null);
                // Without specific settings there is nothing to complete against, so any stored
                // result is passed through as it is.
                if (settings == null || settings.IsDefault)
                {
                    if (ocr != null) results.Add(new OcrResultContext { MediaIndex = mi, Medium = medium, OcrResult = ocr });
                    continue;
                }
                // The page count comes from the source file itself, so the file must exist.
                // Otherwise InventoryDocumentPageCount throws FileNotFoundException.
                var pageCount = InventoryDocumentPageCount(medium);
                var missing = MissingInventoryOcrPages(ocr, pageCount, settings.Region);
                if (missing.Count > 0)
                {
                    _progress?.Report(new ProgressMessage($"Completing Inventory OCR profile '{settings.Name}' for page(s): {string.Join(", ", missing)}.", _processId, ProgressTypes.Normal));
                    // Generation runs on a clone of the medium whose OcrResults list is reset to
                    // empty, inside its own WorkflowDocument. The real medium receives pages only
                    // through the merge further down.
                    var selectedPages = ObjectCopier.Clone(medium);
                    selectedPages.OcrResults = new();
                    var selectedDoc = new WorkflowDocument(doc.OriginalFileName, selectedPages);
                    OcrResult generated = null;
                    // AlwaysUseAbbyy skips embedded text. Otherwise existing text is read with
                    // settings narrowed to the missing pages, and only if the profile's engine can
                    // be turned into existing-text settings.
                    if (mode != LocatorOcrTypes.AlwaysUseAbbyy && CreateExistingTextSettings(settings) is { } existingText)
                        generated = HandleUseExistingText(selectedDoc, selectedPages, CreateOcrSettingsForPages(existingText, missing));
                    // These are the missing pages that embedded text did not cover. The page
                    // number is reduced by 1 because PageContainsText expects a zero-based
                    // PageIndex.
                    var still = missing.Where(p => generated == null || !PageContainsText(generated, p - 1)).ToArray();
                    // ExistingTextOnly never falls back to an engine, so pages left without text
                    // stay missing.
                    if (still.Length > 0 && mode != LocatorOcrTypes.ExistingTextOnly)
                    {
                        if (settings.OcrEngineType == OcrEngineTypes.Abbyy)
                        {
                            // ABBYY runs only for the pages still uncovered. Errors inside
                            // PerformAdvancedOcr are caught there, including cancellation, so the
                            // token is checked again right after the call.
                            var advanced = PerformAdvancedOcr(selectedDoc, settings, process, still);
                            _ct.ThrowIfCancellationRequested();
                            if (advanced != null)
                            {
                                if (generated == null)
                                {
                                    generated = advanced;
                                }
                                else
                                {
                                    // The ABBYY pages are laid over the existing-text pages, and
                                    // only for the page numbers in still.
                                    MergeOcrPages(generated, advanced, still);
                                }
                            }
                            else
                                throw new InvalidOperationException("Inventory OCR could not complete the requested pages.");
                        }
                        else if (generated == null)
                            throw new InvalidOperationException("OCR profile '" + settings.Name + "' does not support Advanced OCR fallback.");
                    }
                    // If nothing was generated, the stored result is left as it is.
                    if (generated != null)
                    {
                        // The new result takes the profile id and the medium's file name, so the
                        // lookup above finds it next time.
                        if (ocr == null) medium.OcrResults.Add(ocr = new OcrResult { ProfileId = profileId, ResultType = RecogResultTypes.Ocr, MediaFileName = medium.FileName });
                        // Only the missing pages are merged, so pages that already existed are
                        // never replaced.
                        MergeOcrPages(ocr, generated, missing);
                    }
                }
                // A medium with no result at all is left out, so MediaIndex values in the returned
                // list can skip numbers.
                if (ocr != null) results.Add(new OcrResultContext { MediaIndex = mi, Medium = medium, OcrResult = ocr });
            }
            return results;
        }
        /// <summary>
        /// Counts pages by file extension: PDF pages, Word's computed page count, slides, and
        /// worksheets. For text-like files it counts segments split on form feeds, so a file with
        /// no form feed is 1 page and "a\fb" is 2. Anything else is read as an image collection and
        /// its frames are counted.
        /// </summary>
        private static int InventoryDocumentPageCount(Medium medium)
        {
            var f = medium.FileName;
            if (!File.Exists(f)) throw new FileNotFoundException("The source document is required to extend Inventory OCR.", f);
            var ext = Path.GetExtension(f).ToLowerInvariant();
            switch (ext)
            {
                case ".pdf":
                    using (var pdf = new Aspose.Pdf.Document(f))
                        return pdf.Pages.Count;
                case ".doc": case ".docx": case ".rtf": case ".odt":
                    return new Aspose.Words.Document(f).PageCount;
                case ".ppt": case ".pptx": case ".odp":
                    using (var p = new Aspose.Slides.Presentation(f))
                        return p.Slides.Count;
                case ".xls": case ".xlsx": case ".ods":
                    using (var w = new Aspose.Cells.Workbook(f))
                        return w.Worksheets.Count;
                case ".txt": case ".csv": case ".md": case ".json": case ".xml":
                    return File.ReadAllText(f).Split('\f').Length;
                default:
                    using (var c = new MagickImageCollection())
                    {
                        // Ping reads only image metadata, which is enough to count frames without
                        // decoding pixels.
                        c.Ping(f);
                        return c.Count;
                    }
            }
        }

        /// <summary>
        /// The process id and progress sink are used only for messages. The token is checked
        /// between inventory media and passed to both OCR engines.
        /// </summary>
        public OcrResultProvider(
            int processId,
            IProgress<ProgressMessage> progress,
            CancellationToken ct)
        {
            _processId = processId;
            _progress = progress;
            _ct = ct;
        }

        /// <summary>
        /// Gets an existing OCR result for the given profile, or generates one if missing/invalid.
        /// </summary>
        public OcrResult GetOrGenerateOcrResult(
            WorkflowDocument doc,
            Guid ocrSettingsId,
            SettingsProfile ocrSettings,
            LocatorOcrTypes locatorOcrType,
            bool useFirstAvailableOcrResult,
            IDocumentProcess docProcess)
        {
            // Only the first medium is considered (allMedia is false). The result is null when no
            // route produced anything.
            return GetOrGenerateOcrResults(doc, ocrSettingsId, ocrSettings, locatorOcrType, useFirstAvailableOcrResult, docProcess, false).FirstOrDefault()?.OcrResult;
        }

        public List<OcrResultContext> GetOrGenerateOcrResults(
            WorkflowDocument doc,
            Guid ocrSettingsId,
            SettingsProfile ocrSettings,
            LocatorOcrTypes locatorOcrType,
            bool useFirstAvailableOcrResult,
            IDocumentProcess docProcess,
            bool allMedia = true)
        {
            var results = new List<OcrResultContext>();

            // A document without media gives an empty list rather than null.
            if (doc?.Media == null || !doc.Media.Any())
                return results;

            // The "as" cast turns a profile that is not OcrSettings into null. The inventory route
            // then treats it like a default profile and does no completion.
            if (!string.IsNullOrWhiteSpace(doc.InventoryOrfFileName)) return GetInventoryOcrResults(doc, ocrSettingsId, ocrSettings as OcrSettings, locatorOcrType, useFirstAvailableOcrResult, docProcess, allMedia);

            // Use first available regardless of profile
            if (useFirstAvailableOcrResult)
            {
                // Only the first medium is searched. Results with a real profile id are preferred
                // over unassigned ones, and whether the result contains text is not checked.
                var firstMedium = doc.Media[0];
                var firstOcrResult = firstMedium.OcrResults
                    .FirstOrDefault(p => p.ResultType == RecogResultTypes.Ocr && p.ProfileId != Guid.Empty)
                    ?? firstMedium.OcrResults.FirstOrDefault(p => p.ResultType == RecogResultTypes.Ocr);

                if (firstOcrResult != null)
                {
                    results.Add(new OcrResultContext { MediaIndex = 0, Medium = firstMedium, OcrResult = firstOcrResult });
                    return results;
                }
            }

            // These stored per-profile results are the answer only when the profile is not
            // OcrSettings. In that case nothing can be generated.
            var existingProfileResults = GetExistingProfileOcrResults(doc, ocrSettingsId, allMedia);
            var advancedOcrSettings = ocrSettings as OcrSettings;
            if (advancedOcrSettings == null)
                return existingProfileResults;

            // AlwaysUseAbbyy goes straight to the per-medium Advanced OCR loop.
            if (locatorOcrType != LocatorOcrTypes.AlwaysUseAbbyy)
            {
                var existingTextResult = GetOrGenerateExistingTextOcrResult(doc, ocrSettingsId, advancedOcrSettings);
                if (existingTextResult != null)
                {
                    // Only UseAdvancedIfNoTextExists tries to fill pages that have no text. Other
                    // modes take the embedded-text result as it is.
                    if (locatorOcrType == LocatorOcrTypes.UseAdvancedIfNoTextExists)
                        existingTextResult = CompletePartialExistingTextWithAdvancedOcr(
                            doc,
                            doc.Media[0],
                            existingTextResult,
                            advancedOcrSettings,
                            docProcess);

                    // The embedded-text path always gives a single context for the first medium,
                    // whatever allMedia says.
                    results.Add(new OcrResultContext { MediaIndex = 0, Medium = doc.Media[0], OcrResult = existingTextResult });
                    return results;
                }

                // ExistingTextOnly stops here with an empty list and a warning explaining which
                // mode would OCR image-only documents.
                if (locatorOcrType == LocatorOcrTypes.ExistingTextOnly)
                {
                    _progress?.Report(new ProgressMessage(
                        $"No usable existing text OCR result was available for '{Path.GetFileName(doc.StoredFullName)}'. Advanced OCR will not be executed because the locator OCR mode is '{EnumHelper.Description(locatorOcrType)}'. Select '{EnumHelper.Description(LocatorOcrTypes.UseAdvancedIfNoTextExists)}' with an Advanced OCR profile to OCR image-only documents.",
                        _processId,
                        ProgressTypes.Warning));

                    return results;
                }

                // Every other mode reports the fallback and continues into the Advanced OCR loop.
                _progress?.Report(new ProgressMessage(
                    $"No usable existing text OCR result was available for '{Path.GetFileName(doc.StoredFullName)}'. Trying Advanced OCR fallback with profile '{advancedOcrSettings.Name}'.",
                    _processId,
                    ProgressTypes.Normal));
            }

            var mediaCount = allMedia
                ? doc.Media.Count
                : 1;

            // Each medium either reuses a stored result that has text or is run through ABBYY. A
            // medium with no result is left out.
            for (int mediaIndex = 0; mediaIndex < mediaCount; mediaIndex++)
            {
                var medium = doc.Media[mediaIndex];
                var advancedOcrResult = GetOrGenerateAdvancedOcrResult(doc, medium, ocrSettingsId, advancedOcrSettings, docProcess);

                if (advancedOcrResult != null)
                {
                    results.Add(new OcrResultContext
                    {
                        MediaIndex = mediaIndex,
                        Medium = medium,
                        OcrResult = advancedOcrResult
                    });
                }
            }

            return results;
        }

        /// <summary>
        /// Fills pages of an embedded-text result that have no text, but only when at most half of
        /// the pages to process have text. For example, 10 pages with 6 textual gives 12 &gt; 10,
        /// so nothing runs. With 5 textual pages, 10 &gt; 10 is false and ABBYY runs for the 5
        /// others. The merge changes existingTextResult in place.
        /// </summary>
        private OcrResult CompletePartialExistingTextWithAdvancedOcr(
            WorkflowDocument doc,
            Medium medium,
            OcrResult existingTextResult,
            OcrSettings ocrSettings,
            IDocumentProcess docProcess)
        {
            // The pages to process are limited to the result's own page range, which is its
            // highest PageIndex + 1. Pages beyond the last stored page are never seen as missing.
            var pageNumbers = GetProcessPageNumbers(existingTextResult, ocrSettings.Region);
            if (!pageNumbers.Any())
                return existingTextResult;

            var pagesWithText = pageNumbers
                .Where(pageNumber => PageContainsText(existingTextResult, pageNumber - 1))
                .ToList();

            var missingPages = pageNumbers
                .Except(pagesWithText)
                .ToList();

            if (!missingPages.Any())
                return existingTextResult;

            if (pagesWithText.Count * 2 > pageNumbers.Count)
            {
                _progress?.Report(new ProgressMessage(
                    $"Existing text was found on {pagesWithText.Count} of {pageNumbers.Count} pages to process for '{Path.GetFileName(doc.StoredFullName)}'. Advanced OCR will not be executed.",
                    _processId,
                    ProgressTypes.Normal));

                return existingTextResult;
            }

            // Only ABBYY can do the completion. Any other engine gets a warning, and the text
            // result is returned unchanged.
            if (ocrSettings.OcrEngineType != OcrEngineTypes.Abbyy)
            {
                _progress?.Report(new ProgressMessage(
                    $"Advanced OCR fallback was requested for '{Path.GetFileName(doc.StoredFullName)}' because existing text was found on only {pagesWithText.Count} of {pageNumbers.Count} pages to process, but OCR profile '{ocrSettings.Name}' uses engine '{EnumHelper.Description(ocrSettings.OcrEngineType)}'. ABBYY will not be executed. Use an OCR profile with engine '{EnumHelper.Description(OcrEngineTypes.Abbyy)}'.",
                    _processId,
                    ProgressTypes.Warning));

                return existingTextResult;
            }

            _progress?.Report(new ProgressMessage(
                $"Existing text was found on {pagesWithText.Count} of {pageNumbers.Count} pages to process for '{Path.GetFileName(doc.StoredFullName)}'. Running Advanced OCR only for page(s): {string.Join(", ", missingPages)}.",
                _processId,
                ProgressTypes.Normal));

            // ABBYY is narrowed to the missing pages. A null result, from failure or from no
            // output, leaves the text result as it was.
            var advancedOcrResult = PerformAdvancedOcr(doc, ocrSettings, docProcess, missingPages);
            if (advancedOcrResult == null)
                return existingTextResult;

            MergeOcrPages(existingTextResult, advancedOcrResult, missingPages);
            // The result is added to the medium only if it is not already there, so repeated calls
            // do not duplicate it.
            AddResult(medium, existingTextResult);
            return existingTextResult;
        }

        /// <summary>
        /// Returns the stored result for the profile id on each medium. An OCR-type result is
        /// preferred, and then any result type with that id is accepted. Whether the result has
        /// text is not checked.
        /// </summary>
        private static List<OcrResultContext> GetExistingProfileOcrResults(
            WorkflowDocument doc,
            Guid ocrSettingsId,
            bool allMedia)
        {
            var results = new List<OcrResultContext>();
            var mediaCount = allMedia
                ? doc.Media.Count
                : 1;

            for (int mediaIndex = 0; mediaIndex < mediaCount; mediaIndex++)
            {
                var medium = doc.Media[mediaIndex];
                var ocrResult = medium.OcrResults
                    .FirstOrDefault(p => p.ResultType == RecogResultTypes.Ocr && p.ProfileId == ocrSettingsId)
                    ?? medium.OcrResults.FirstOrDefault(p => p.ProfileId == ocrSettingsId);

                if (ocrResult != null)
                {
                    results.Add(new OcrResultContext
                    {
                        MediaIndex = mediaIndex,
                        Medium = medium,
                        OcrResult = ocrResult
                    });
                }
            }

            return results;
        }

        /// <summary>
        /// Gets an existing usable embedded-text OCR result, or generates it from embedded document text.
        /// This method intentionally does not use Advanced OCR.
        /// </summary>
        public OcrResult GetOrGenerateExistingTextOcrResult(
            WorkflowDocument doc,
            Guid ocrSettingsId,
            SettingsProfile ocrSettings)
        {
            if (doc?.Media == null || !doc.Media.Any())
                return null;

            // Only OcrSettings profiles can describe an embedded-text read, so any other profile
            // yields null.
            if (ocrSettings is not OcrSettings advancedOcrSettings)
                return null;

            // A null here means the profile's engine is neither the existing-text engine nor
            // ABBYY, and embedded text is not used.
            var existingTextSettings = CreateExistingTextSettings(advancedOcrSettings);
            if (existingTextSettings == null)
                return null;

            // Only the first medium is used. A result with the profile id is preferred, and then
            // an OCR result with no profile (Guid.Empty).
            var medium = doc.Media[0];
            var ocrResult = medium.OcrResults.FirstOrDefault(p => p.ResultType == RecogResultTypes.Ocr && p.ProfileId == ocrSettingsId)
                ?? medium.OcrResults.FirstOrDefault(p => p.ResultType == RecogResultTypes.Ocr && p.ProfileId == Guid.Empty);

            if (ocrResult != null)
            {
                // The stored result is changed in place: its type, file name and profile id are
                // set and plain-text pages are filled out. This happens even when it then turns
                // out to have no text and null is returned.
                var existingResult = EnsureExistingTextProfile(ocrResult, existingTextSettings, doc.StoredFullName);
                if (!ContainsText(existingResult))
                    return null;

                return existingResult;
            }

            // The file is read for text, and the new result is attached to the medium only when at
            // least one page has text.
            ocrResult = HandleUseExistingText(doc, medium, existingTextSettings);
            if (ContainsText(ocrResult))
            {
                AddResult(medium, ocrResult);
                return ocrResult;
            }

            return null;
        }

        /// <summary>
        /// Settings whose engine is already the existing-text engine are returned as they are.
        /// ABBYY settings are converted with GenerateOcrSettingsFromOcrSettingsAbbyy, and any other
        /// engine gives null.
        /// </summary>
        private static OcrSettings CreateExistingTextSettings(OcrSettings ocrSettings)
        {
            var engineSettings = ocrSettings.OcrEngineSettings;

            if (engineSettings is OcrEngineExistingTextSettings)
                return ocrSettings;

            if (engineSettings is OcrEngineAbbyySettings abbyySettings)
                return ocrSettings.GenerateOcrSettingsFromOcrSettingsAbbyy(abbyySettings);

            return null;
        }

        /// <summary>
        /// Normalizes text-derived OCR results into the selected OCR profile's data model.
        /// </summary>
        public static OcrResult EnsureExistingTextProfile(OcrResult ocrResult, OcrSettings ocrSettings, string mediaFileName)
        {
            // A null result stays null, so callers can pass reader output straight through.
            if (ocrResult == null)
                return null;

            ocrResult.ResultType = RecogResultTypes.Ocr;
            // An existing file name is kept. The given name is used only when the stored one is
            // blank.
            ocrResult.MediaFileName = string.IsNullOrWhiteSpace(ocrResult.MediaFileName)
                ? mediaFileName
                : ocrResult.MediaFileName;

            // A null or Guid.Empty settings id leaves the result's ProfileId unchanged.
            if (ocrSettings != null && ocrSettings.Id != Guid.Empty)
                ocrResult.ProfileId = ocrSettings.Id;

            // Pages that have only plain text get lines and words built for them, so line- and
            // word-based consumers can use them.
            EnsurePlainTextPages(ocrResult);
            return ocrResult;
        }

        /// <summary>
        /// Builds lines and words for pages that have plain text but no lines. Lines are split on
        /// any line break and words on whitespace. Boxes are even fractions of a unit line, not
        /// measured positions. For example, "Total 42 EUR" gives three words of width 1/3 at Left
        /// 0, 1/3 and 2/3, each with Top 0, Height 1 and Confidence 100.
        /// </summary>
        private static void EnsurePlainTextPages(OcrResult ocrResult)
        {
            foreach (var page in ocrResult.Pages.Where(p => p.Lines.Count == 0 && !string.IsNullOrWhiteSpace(p.PlainText)))
            {
                var lines = page.PlainText
                    .Split(["\r\n", "\n", "\r"], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

                foreach (var lineText in lines)
                {
                    var wordTexts = System.Text.RegularExpressions.Regex
                        .Split(lineText, @"\s+")
                        .Where(p => !string.IsNullOrWhiteSpace(p))
                        .ToList();

                    // A line made only of whitespace adds nothing.
                    if (!wordTexts.Any())
                        continue;

                    var line = new OcrLine();
                    var wordWidth = 1.0 / wordTexts.Count;

                    for (int wordIndex = 0; wordIndex < wordTexts.Count; wordIndex++)
                    {
                        var word = new OcrWord
                        {
                            PageIndex = page.PageIndex,
                            Text = wordTexts[wordIndex],
                            Left = wordIndex * wordWidth,
                            Top = 0,
                            Width = wordWidth,
                            Height = 1,
                            Confidence = 100
                        };

                        line.Words.Add(word);
                        // Each word is added both to its line and to the page's flat word list, so
                        // both views stay in step.
                        page.Words.Add(word);
                    }

                    page.Lines.Add(line);
                }
            }
        }

        /// <summary>
        /// A stored profile result that has text is reused. An empty one is reported and
        /// regenerated. Regeneration needs the ABBYY engine; with any other engine it warns and
        /// returns null.
        /// </summary>
        private OcrResult GetOrGenerateAdvancedOcrResult(
            WorkflowDocument doc,
            Medium medium,
            Guid ocrSettingsId,
            OcrSettings ocrSettings,
            IDocumentProcess docProcess)
        {
            var ocrResult = medium.OcrResults.FirstOrDefault(p => p.ResultType == RecogResultTypes.Ocr && p.ProfileId == ocrSettingsId)
                ?? medium.OcrResults.FirstOrDefault(p => p.ProfileId == ocrSettingsId);

            if (ContainsText(ocrResult))
                return ocrResult;

            if (ocrResult != null)
            {
                _progress?.Report(new ProgressMessage(
                    $"Existing OCR result for '{Path.GetFileName(doc.StoredFullName)}' with profile '{ocrSettings.Name}' contains no text. Regenerating with Advanced OCR.",
                    _processId,
                    ProgressTypes.Normal));
            }

            if (ocrSettings.OcrEngineType != OcrEngineTypes.Abbyy)
            {
                _progress?.Report(new ProgressMessage(
                    $"Advanced OCR fallback was requested for '{Path.GetFileName(doc.StoredFullName)}', but OCR profile '{ocrSettings.Name}' uses engine '{EnumHelper.Description(ocrSettings.OcrEngineType)}'. ABBYY will not be executed. Use an OCR profile with engine '{EnumHelper.Description(OcrEngineTypes.Abbyy)}'.",
                    _processId,
                    ProgressTypes.Warning));

                return null;
            }

            return HandleAlwaysUseAbbyy(doc, medium, ocrSettings, docProcess);
        }

        /// <summary>
        /// Runs ABBYY over the whole document, not selected pages, and attaches any result to the
        /// medium.
        /// </summary>
        private OcrResult HandleAlwaysUseAbbyy(
            WorkflowDocument doc,
            Medium medium,
            OcrSettings ocrSettings,
            IDocumentProcess docProcess)
        {
            var result = PerformAdvancedOcr(doc, ocrSettings, docProcess);
            if (result != null)
                AddResult(medium, result);

            return result;
        }

        /// <summary>
        /// Runs OCR through the ABBYY service or the Recognizer, depending on the effective engine.
        /// When pageNumbers is given, the run is restricted to those pages. From the returned list
        /// it prefers the result carrying the profile id and otherwise takes the first. Every
        /// exception is turned into a warning and a null return, so callers see null both for
        /// failure and for an empty result.
        /// </summary>
        private OcrResult PerformAdvancedOcr(
            WorkflowDocument doc,
            OcrSettings ocrSettings,
            IDocumentProcess docProcess,
            IReadOnlyCollection<int> pageNumbers = null)
        {
            try
            {
                // A null or empty page list means the original settings are used unchanged, with
                // no page restriction.
                var effectiveOcrSettings = pageNumbers != null && pageNumbers.Any() ? CreateOcrSettingsForPages(ocrSettings, pageNumbers) : ocrSettings;
                var ocrResults = effectiveOcrSettings.OcrEngineType == OcrEngineTypes.Abbyy
                    ? AbbyyEngineServiceFactory.Create().PerformRecognition(
                        doc.StoredFullName,
                        effectiveOcrSettings,
                        null,
                        docProcess,
                        doc,
                        _progress,
                        _processId,
                        _ct)
                    : new Recognizer(_progress, _processId, _ct).PerformOcr(
                        doc.StoredFullName,
                        effectiveOcrSettings,
                        null,
                        docProcess,
                        doc,
                        true);

                if (ocrResults != null && ocrResults.Any())
                    return ocrResults.FirstOrDefault(p => p.ProfileId == ocrSettings.Id)
                        ?? ocrResults.First();

                _progress?.Report(new ProgressMessage(
                    $"Advanced OCR returned no OCR results for '{Path.GetFileName(doc.StoredFullName)}' with profile '{ocrSettings.Name}'.",
                    _processId,
                    ProgressTypes.Warning));
            }
            catch (Exception ex)
            {
                _progress?.Report(new ProgressMessage(
                    "Error performing OCR on '" + doc.StoredFullName + "': " + ex.Message,
                    _processId,
                    ProgressTypes.Warning));
            }

            return null;
        }

        /// <summary>
        /// Copies the listed settings into a new OcrSettings whose region covers only the given
        /// pages, joined with ';'. For example, pages 2, 5 and 7 become "2;5;7". Properties not
        /// listed here are not carried over.
        /// </summary>
        private static OcrSettings CreateOcrSettingsForPages(
            OcrSettings source,
            IReadOnlyCollection<int> pageNumbers)
        {
            return new OcrSettings
            {
                Id = source.Id,
                ProjectId = source.ProjectId,
                Name = source.Name,
                IsDefault = source.IsDefault,
                IsDirty = source.IsDirty,
                ImageCleanupSettingsId = GetOptionalProfileId(() => source.ImageCleanupSettingsId),
                ImageCleanupAdvancedSettingsId = GetOptionalProfileId(() => source.ImageCleanupAdvancedSettingsId),
                IncludedBarcodeSettingsId = GetOptionalProfileId(() => source.IncludedBarcodeSettingsId),
                Region = CloneRegion(source.Region, string.Join(";", pageNumbers)),
                ValidationExportQuality = source.ValidationExportQuality,
                CreatePreviewImage = source.CreatePreviewImage,
                IsGenerateMarkdownFile = source.IsGenerateMarkdownFile,
                WriteDeskewedCoordinates = source.WriteDeskewedCoordinates,
                ImageCleanupSettingsStored = source.ImageCleanupSettingsStored,
                ImageCleanupAdvancedSettingsStored = source.ImageCleanupAdvancedSettingsStored,
                OcrEngineSettings = source.OcrEngineSettings
            };
        }

        /// <summary>
        /// A getter that throws NullReferenceException gives Guid.Empty, so a missing optional
        /// profile becomes an empty id instead of an error.
        /// </summary>
        private static Guid GetOptionalProfileId(Func<Guid> getProfileId)
        {
            try
            {
                return getProfileId();
            }
            catch (NullReferenceException)
            {
                return Guid.Empty;
            }
        }

        /// <summary>
        /// A null source region is replaced with a default Region. A non-null searchablePages
        /// overrides the copied SearchablePages.
        /// </summary>
        private static Region CloneRegion(Region source, string searchablePages = null)
        {
            source ??= new Region();

            return new Region
            {
                LocX = source.LocX,
                LocY = source.LocY,
                Width = source.Width,
                Height = source.Height,
                Step = source.Step,
                XlsMaxRowCount = source.XlsMaxRowCount,
                SearchablePages = searchablePages ?? source.SearchablePages
            };
        }

        /// <summary>
        /// Null arguments are ignored. Both Contains and Distinct rely on OcrResult's equality.
        /// </summary>
        private static void AddResult(Medium medium, OcrResult ocrResult)
        {
            if (medium == null || ocrResult == null) return;
            if (!medium.OcrResults.Contains(ocrResult))
                medium.OcrResults.Add(ocrResult);

            // ToList replaces OcrResults with a new list instance, so anything holding the old
            // list reference does not see this change.
            medium.OcrResults = medium.OcrResults.Distinct().ToList();
        }

        /// <summary>
        /// True when any page has text by PageContainsText's rules. A null result or null page list
        /// counts as no text.
        /// </summary>
        private static bool ContainsText(OcrResult ocrResult)
        {
            return ocrResult?.Pages?.Any(page => PageContainsText(page)) == true;
        }

        /// <summary>
        /// Returns the 1-based page numbers, within the result's own page range and the region's
        /// selection, whose page is absent or has no text.
        /// </summary>
        public static List<int> GetMissingTextPageNumbers(
            OcrResult ocrResult,
            Region region)
        {
            var pageNumbers = GetProcessPageNumbers(ocrResult, region);

            return pageNumbers
                .Where(pageNumber => !PageContainsText(ocrResult, pageNumber - 1))
                .ToList();
        }

        /// <summary>
        /// Applies the same rule as CompletePartialExistingTextWithAdvancedOcr without running
        /// anything. It is true when at most half of the pages have text and at least one lacks it.
        /// With 4 pages, 2 textual gives 4 &lt;= 4 and 2 &lt; 4, so true. 3 textual gives false,
        /// and no pages gives false.
        /// </summary>
        public static bool ShouldRunAdvancedOcrForMissingPages(
            OcrResult ocrResult,
            Region region)
        {
            var pageNumbers = GetProcessPageNumbers(ocrResult, region);
            if (!pageNumbers.Any())
                return false;

            var pagesWithText = pageNumbers.Count(pageNumber => PageContainsText(ocrResult, pageNumber - 1));

            return pagesWithText * 2 <= pageNumbers.Count
                && pagesWithText < pageNumbers.Count;
        }

        /// <summary>
        /// Replaces target pages with source pages for the given 1-based page numbers and keeps
        /// target sorted by PageIndex. A requested page that source lacks leaves the target page
        /// untouched. Null page lists make it a no-op.
        /// </summary>
        public static void MergeOcrPages(
            OcrResult target,
            OcrResult source,
            IEnumerable<int> pageNumbers)
        {
            if (target?.Pages == null || source?.Pages == null)
                return;

            var pageIndexes = pageNumbers
                .Select(pageNumber => pageNumber - 1)
                .ToHashSet();

            var pagesToReplace = source.Pages
                .Where(page => pageIndexes.Contains(page.PageIndex))
                .ToList();

            foreach (var page in pagesToReplace)
            {
                // RemoveAll clears any duplicates of that index before the source page is added,
                // so each merged index appears once.
                target.Pages.RemoveAll(existingPage => existingPage.PageIndex == page.PageIndex);
                target.Pages.Add(page);
            }

            target.Pages = target.Pages
                .OrderBy(page => page.PageIndex)
                .ToList();

            // After a merge the target is always marked as an OCR result.
            target.ResultType = RecogResultTypes.Ocr;
        }

        /// <summary>
        /// Derives the page count from the result itself, as its highest PageIndex + 1. For
        /// example, indexes 0, 1 and 4 give 5 pages, so gaps still count. An empty or null result
        /// gives no pages. A null region falls back to a default Region's SearchablePages and Step.
        /// </summary>
        private static List<int> GetProcessPageNumbers(
            OcrResult ocrResult,
            Region region)
        {
            var totalPages = ocrResult?.Pages?.Any() == true
                ? ocrResult.Pages.Max(page => page.PageIndex) + 1
                : 0;

            if (totalPages <= 0)
                return [];

            region ??= new Region();

            return ProcessPagesGenerator.GenerateProcessPages(
                region.SearchablePages,
                totalPages,
                region.Step);
        }

        private static bool PageContainsText(OcrResult ocrResult, int pageIndex)
        {
            var page = ocrResult?.Pages?.FirstOrDefault(p => p.PageIndex == pageIndex);
            return PageContainsText(page);
        }

        /// <summary>
        /// A page has text if its plain text, any line's text or any word's text is not blank. A
        /// null page never has text.
        /// </summary>
        private static bool PageContainsText(OcrPage page)
        {
            if (page == null)
                return false;

            if (!string.IsNullOrWhiteSpace(page.PlainText))
                return true;

            if (page.Lines?.Any(line => !string.IsNullOrWhiteSpace(line.Text)) == true)
                return true;

            return page.Words?.Any(word => !string.IsNullOrWhiteSpace(word.Text)) == true;
        }

        /// <summary>
        /// Reads text that is already in the stored file. It first normalises the extension, so
        /// ".tiff" becomes TIF, ".jpeg" becomes JPG and ".htm" becomes HTML, and it must match a
        /// SupportedFileFormats name. Word, Excel and PowerPoint files go through their readers
        /// with a fresh Region rather than the settings' region. A PDF is read only outside the
        /// tester assembly and only when IsPdfImageAndText is true. Other formats, and any
        /// exception, give null.
        /// </summary>
        private OcrResult HandleUseExistingText(
            WorkflowDocument doc,
            Medium medium,
            OcrSettings ocrSettings)
        {
            var ext = Path.GetExtension(doc.StoredFullName)
                .ToUpper()
                .Replace(".", "")
                .Replace("TIFF", "TIF")
                .Replace("JPEG", "JPG");

            if (ext.EndsWith("HTM"))
                ext = ext.Replace("HTM", "HTML");

            if (!Enum.GetNames(typeof(SupportedFileFormats)).Any(p => p.Equals(ext)))
                return null;

            try
            {
                if (Enum.GetNames(typeof(SupportedFileFormatsWord)).Any(p => p.Equals(ext)))
                {
                    var (_, ocrResult) = new WordReader().SearchRegex(
                        doc.StoredFullName,
                        new List<IExtractionPattern>(),
                        new Region(),
                        true,
                        false);

                    return EnsureExistingTextProfile(ocrResult, ocrSettings, doc.StoredFullName);
                }

                if (Enum.GetNames(typeof(SupportedFileFormatsExcel)).Any(p => p.Equals(ext)))
                {
                    // For spreadsheets, a stored OCR result on the first medium is reused before
                    // the workbook is read again. A result with the profile id is preferred, then
                    // an unassigned one.
                    var generatedExcelResult = doc.Media[0].OcrResults.FirstOrDefault(
                        p => p.ResultType == RecogResultTypes.Ocr
                             && p.ProfileId == ocrSettings.Id)
                        ?? doc.Media[0].OcrResults.FirstOrDefault(
                            p => p.ResultType == RecogResultTypes.Ocr
                                 && p.ProfileId == Guid.Empty);

                    if (generatedExcelResult != null)
                        return EnsureExistingTextProfile(generatedExcelResult, ocrSettings, doc.StoredFullName);

                    var (_, ocrResult) = new ExcelReader().SearchRegex(
                        doc.StoredFullName,
                        new List<IExtractionPattern>(),
                        new Region(),
                        true,
                        false);

                    return EnsureExistingTextProfile(ocrResult, ocrSettings, doc.StoredFullName);
                }

                if (Enum.GetNames(typeof(SupportedFileFormatsPowerPoint)).Any(p => p.Equals(ext)))
                {
                    var (_, ocrResult) = new PptReader().SearchRegex(
                        doc.StoredFullName,
                        new List<IExtractionPattern>(),
                        new Region(),
                        true,
                        false);

                    return EnsureExistingTextProfile(ocrResult, ocrSettings, doc.StoredFullName);
                }

                // The PDF result comes straight from ExtractWords and is not passed through
                // EnsureExistingTextProfile.
                if (ext.Equals("PDF") && Global.ExecutingAssembly != ExecutingAssembly.BrateRiaTester)
                {
                    var reader = new PdfReader();
                    if (reader.IsPdfImageAndText(doc.StoredFullName))
                        return reader.ExtractWords(doc.StoredFullName, !medium.IsGenerated, ocrSettings);
                }
            }
            catch (Exception ex)
            {
                // A read failure is reported as a warning rather than thrown, so callers fall back
                // to their next source.
                _progress?.Report(new ProgressMessage(
                    $"Error processing {ext} file '{doc.StoredFullName}': {ex.Message}",
                    _processId,
                    ProgressTypes.Warning));
            }

            return null;
        }
    }
}
