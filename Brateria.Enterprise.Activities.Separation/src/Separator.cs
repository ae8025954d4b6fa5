/*
 * Splits workflow documents into smaller documents. It either moves each medium of a multi-medium
 * document into its own document, or cuts a single PDF or TIFF medium into page ranges. Execute
 * walks the export documents and, for page separation, calls SeparatePages, which picks
 * SeparatePdf or SeparateTif by file extension and hands the resulting SeparationData list to the
 * document to build children. Both page splitters first collect split points, either from a
 * locator's results or by testing a pattern against each page on its own. They then shift those
 * points for the configured position and finally copy pages into numbered _sep files next to the
 * source, each recorded as a 0-based inclusive page range. Fixed separation skips the collection
 * step and splits at page numbers computed by ProcessPagesGenerator, while per-page pattern
 * matching uses a temporary one-page file and merges the OCR gathered on the way back into the
 * source medium.
 */
using Aspose.Pdf;
using ImageMagick;
using Brateria.Enterprise.Activities.Separation.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Brateria.Enterprise.Activities.Extraction;
using Brateria.Enterprise.Activities.Separation.Settings.SeparationType;
using Brateria.Enterprise.Activities.Extraction.Settings;

namespace Brateria.Enterprise.Activities.Separation;
/// <summary>
/// Each instance is bound to one progress sink, process id and cancellation token. They are passed
/// on to the locator and pattern calls, and the page splitters use them for every progress message
/// they report.
/// </summary>
public class Separator(IProgress<ProgressMessage> progress, int processId, CancellationToken ct) : IActivity, IDisposable
{
    private readonly IProgress<ProgressMessage> _progress = progress;
    /// <summary>
    /// Used for the progress messages of the splitters and passed to the locator; Execute's own
    /// error message uses the process id from the document process instead.
    /// </summary>
    private readonly int _processId = processId;
    /// <summary>
    /// Checked once per page in the pattern loops and passed to the locator and pattern, so a
    /// cancel stops the split-point search between pages; the later page-copy loop does not check
    /// it.
    /// </summary>
    private readonly CancellationToken _ct = ct;
    /// <summary>
    /// When true, SeparatePages still writes the part files but returns the computed SeparationData
    /// list and leaves the workflow document untouched; when false it builds child documents and
    /// returns null.
    /// </summary>
    public bool IsTest { get; set; } = false;
    /// <summary>
    /// Handles every current export document in turn and returns true once all have been handled.
    /// Failures either propagate or, when the workflow ignores error documents, only mark the
    /// failing document. The settings profile is expected to be a SeparationSettings instance.
    /// </summary>
    public bool Execute(IDocumentProcess docProcess, SettingsProfile baseSettings, IFieldPopulator pop)
    {
        var settings = baseSettings as SeparationSettings;
        foreach (var doc in docProcess.CurrentExportDocuments)
        {
            // Media separation needs no page work: a document with a single medium is left as it
            // is, and one with several media is handed to SeparateMedia.
            if (settings.SeparationType == SeparationTypes.Media)
            {
                if (doc.Media.Count > 1)
                {
                    doc.SeparateMedia();
                }
            }
            else
            {
                // Page separation works on exactly one medium, so a multi-medium document stops
                // the whole run here; this throw is outside the try and is never turned into an
                // error document.
                if (doc.Media.Count > 1)
                {
                    throw new Exception($"Page Separation is not supported for documents with multiple media. Please merge media first.");
                }
                try
                {
                    // Only the first medium is split. The returned list is not used here, because
                    // outside test mode SeparatePages attaches the parts as children itself.
                    SeparatePages(doc, settings, doc.Media.FirstOrDefault(), docProcess);
                }
                catch (Exception ex)
                {
                    if (docProcess.ISelectedWorkflow.IgnoreErrorDocuments)
                    {
                        // The failure is isolated only when at least one other export document
                        // exists; if this document is the only one, the exception is rethrown, so
                        // a run whose sole document fails still ends in an exception.
                        if (docProcess.AllExportDocuments.Any(p => p != doc))
                        {
                            // The document stays in the list but is flagged Error with the
                            // exception message as its note, and the loop goes on with the next
                            // document.
                            doc.DocumentState.State = DocumentState.DocumentStates.Error;
                            doc.DocumentState.Note = ex.Message;
                            _progress.Report(new ProgressMessage($"Error processing file: {doc.Media[0].FileName}. File will be ignored from further processing. Message: {ex.Message}", docProcess.ProcessId, ProgressTypes.Error));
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
        }
        // Reached only when no exception escaped; documents flagged as errors on the way do not
        // change the result.
        return true;
    }

    /// <summary>
    /// Splits a PDF or TIF file into separate pages based on the provided separation settings.
    /// </summary>
    /// <param name="doc">The document object represents the document object in the workflow, containing the source file and metadata.</param>
    /// <param name="settings">The settings for the separation process, including the separation type and position.</param>
    /// <param name="srcFile">The source file path.</param>
    /// <returns>A list of SeparationData objects representing the separated parts.</returns>
    public List<SeparationData> SeparatePages(WorkflowDocument doc, SeparationSettings settings, Medium srcFile, IDocumentProcess docProcess)
    {
        // The extension is lowered before matching, so names such as scan.PDF or scan.Tif are
        // handled like their lowercase forms.
        switch (Path.GetExtension(srcFile.FileName).ToLower())
        {
            case ".pdf":
                if (!IsTest)
                {
                    // The split list goes straight to GenerateChildren together with
                    // IsSplitMediaOnly, and the method then falls through to return null.
                    doc.GenerateChildren(SeparatePdf(srcFile, settings, doc, docProcess), settings.IsSplitMediaOnly);
                }
                else
                {
                    // In test mode the same split runs and its files are written, but no children
                    // are created and the list goes back to the caller.
                    return SeparatePdf(srcFile, settings, doc, docProcess);
                }
                break;
            case ".tif":
            case ".tiff":
                if (!IsTest)
                {
                    doc.GenerateChildren(SeparateTif(srcFile, settings, doc, docProcess), settings.IsSplitMediaOnly);
                }
                else
                {
                    return SeparateTif(srcFile, settings, doc, docProcess);
                }
                break;
            // Single-image formats have nothing to split: they pass without error, and no children
            // are created.
            case ".jpg":
            case ".jpeg":
            case ".png":
                return null;
            // Any other extension fails; under Execute this goes through the same error-document
            // handling as a failed split.
            default:
                throw new Exception("Only PDF and TIF files can be separated");
        }
        return null;
    }

    /// <summary>
    /// Splits a TIFF file into separate parts based on the provided settings.
    /// </summary>
    /// <param name="srcFile">The source TIFF file.</param>
    /// <param name="settings">The settings for the separation process.</param>
    /// <returns>A list of separation data.</returns>
    private List<SeparationData> SeparateTif(Medium srcFile, SeparationSettings settings, WorkflowDocument mainDoc, IDocumentProcess docProcess)
    {
        // separationDatas collects the written parts. pageCount is the 1-based number of the page
        // being visited and equals i + 1 in the copy loop. docIndex numbers the _sep output files
        // from 1, and currentStart is the 1-based first page of the part being assembled.
        List<SeparationData> separationDatas = [];
        var pageCount = 1;
        var docIndex = 0;
        var currentStart = 1;
        // Split points as 0-based page indexes; only Locator and Complex fill this list, so it
        // stays empty for Fixed.
        var separators = new List<IAlternative>();
        switch (settings.SeparationType)
        {
            case SeparationTypes.Locator:
                var locatorType = settings.SeparationTypeObject as SeparationTypeLocator;
                // The locator runs against a throwaway document wrapping the source medium rather
                // than against mainDoc.
                var newDoc = new WorkflowDocument(Path.GetFileName(srcFile.FileName), srcFile);
                var alternatives = locatorType.Locator.Execute(null, [newDoc], _processId, _progress, _ct, true, ".*", docProcess, false);
                if (alternatives != null)
                {
                    // Keeps one alternative per page, the first the locator returned for it, in
                    // order of first appearance; for example hits on pages 2, 2 and 5 become split
                    // points 2 and 5.
                    separators = [.. alternatives.GroupBy(p => p.PageIndex).Select((IGrouping<int, IAlternative> g) => g.First())];
                }
                // Collapses runs of equal values, so a split happens only where the value differs
                // from the last kept hit; for example A on page 0, A on 2, B on 4 and A on 6 keep
                // pages 0, 4 and 6.
                if (locatorType.SeparateOnValueChange)
                {
                    var newList = new List<IAlternative>();
                    foreach (var a in separators)
                    {
                        if (!newList.Any() || !a.Value.Equals(newList.Last().Value))
                        {
                            newList.Add(a);
                        }
                    }
                    separators = newList;
                }
                break;
            case SeparationTypes.Complex:
                var patternType = settings.SeparationTypeObject as SeparationTypePattern;
                // Each frame is tested on its own. It is written to a single temp file beside the
                // source, which is overwritten for every frame and deleted only after the loop.
                var sourceFilePath = $"{srcFile.FileName}_tmp.tif";
                var allOcrResults = new List<OcrResult>();
                using (var srcImages = new MagickImageCollection())
                {
                    // All frames are loaded at once; i is the 0-based frame index, which matches
                    // the 0-based page indexes of the OCR results.
                    srcImages.Read(srcFile.FileName);
                    for (var i = 0; i < srcImages.Count; i++)
                    {
                        _ct.ThrowIfCancellationRequested();
                        srcImages[i].Write(sourceFilePath);
                        // The pattern is evaluated against a wrapper whose only child points at
                        // the one-page temp file; the frame's OCR is attached to that child's
                        // first medium.
                        var newWf = new WorkflowDocument(Path.GetFileName(sourceFilePath), sourceFilePath);
                        newWf.Children.Add(new WorkflowDocument(Path.GetFileName(sourceFilePath), sourceFilePath));
                        foreach (var ocrResult in srcFile.OcrResults)
                        {
                            // A profile without OCR for this frame is skipped, so the child may
                            // hold fewer profiles than the source.
                            var page = ocrResult.Pages.FirstOrDefault(p => p.PageIndex == i);
                            if (page is null)
                            {
                                continue;
                            }
                            // In the one-page file this page is the first, hence index 0. This
                            // sets the index on the page object taken from the source result;
                            // after matching, the first page of each child result is set back to
                            // i.
                            page.PageIndex = 0;
                            // A fresh OcrResult per profile carries just this page and keeps the
                            // profile id and result type; unlike the PDF path, no MediaFileName is
                            // set.
                            var newFile = new OcrResult { ProfileId = ocrResult.ProfileId };
                            newFile.Pages.Add(page);
                            newFile.ResultType = ocrResult.ResultType;
                            newWf.Children.Last().Media[0].OcrResults.Add(newFile);
                        }
                        if (patternType.Pattern.IsMatch(newWf, true, _progress, _ct, settings.ProjectId, docProcess, true))
                        {
                            // A match marks this frame's 0-based index as a split point. The
                            // Alternative carries no Value, so a part opened by a pattern match
                            // gets the default Value as its SeparationValue.
                            separators.Add(new Alternative { PageIndex = i });
                        }
                        // Whatever OCR results the child holds after matching are re-indexed to
                        // the real frame and gathered per profile. The first result seen for a
                        // profile becomes the collector, and pages from later frames are appended
                        // to it.
                        foreach (var res in newWf.Children.First().Media[0].OcrResults)
                        {
                            res.Pages.First().PageIndex = i;
                            var r = allOcrResults.FirstOrDefault(p => p.ProfileId.Equals(res.ProfileId));
                            if (r is not null)
                            {
                                r.Pages.Add(res.Pages.First());
                            }
                            else
                            {
                                allOcrResults.Add(res);
                            }
                        }
                    }
                }
                // Runs once after all frames. Pages whose index the source already has for that
                // profile are not added again, so only pages new to the source are kept.
                UpdateOcrResults(srcFile, mainDoc, allOcrResults);
                File.Delete(sourceFilePath);
                break;
        }
        switch (settings.SeparationPosition)
        {
            // After: every split point moves to the following page, so the hit page closes its
            // part instead of opening the next. For example, a hit on index 3 splits between
            // indexes 3 and 4. The Alternative objects are changed in place.
            case SeparationPositions.After:
                separators.ForEach(p => p.PageIndex += 1);
                goto case SeparationPositions.Before;
            // Both: each hit is followed by a second split point on the next page with an empty
            // Value, so the hit page becomes a one-page part. For example, a hit on 3 yields split
            // points 3 and 4, and the part starting at 4 has an empty SeparationValue.
            case SeparationPositions.Both:
                var newData = new List<IAlternative>();
                foreach (var a in separators)
                {
                    newData.Add(a);
                    newData.Add(new Alternative { Value = "", PageIndex = a.PageIndex + 1 });
                }
                separators = newData;
                goto case SeparationPositions.Before;
            case SeparationPositions.Before:
                // With no split points and a type other than Fixed, nothing is written and an
                // empty list is returned.
                if (separators.Count > 0 || settings.SeparationType == SeparationTypes.Fixed)
                {
                    // The count reported is after position handling, so with Both it is twice the
                    // number of hits.
                    _progress.Report(new ProgressMessage($"Separators found: {separators.Count}", _processId, ProgressTypes.Normal));
                    using var input = new MagickImageCollection();
                    // The file is read again for copying, independent of any frames read during
                    // pattern matching.
                    input.Read(srcFile.FileName);
                    var output = new MagickImageCollection();
                    IAlternative lastSeparator = null;
                    List<int> pagesToSplit = null;
                    if (settings.SeparationTypeObject is SeparationTypeFixed fixedType)
                    {
                        // For Fixed, the generator gets the page total and step; its entries are
                        // compared below with 1-based page numbers that open a new part.
                        pagesToSplit = ProcessPagesGenerator.GenerateProcessPages(fixedType.SeparationPages, input.Count, fixedType.Step);
                    }
                    for (var i = 0; i < input.Count; i++)
                    {
                        var inputImage = input[i];
                        switch (settings.SeparationType)
                        {
                            case SeparationTypes.Fixed:
                                output.Add(inputImage);
                                // i + 2 is the 1-based number of the next page, so the current
                                // part ends after this page when that number is listed. For
                                // example, with 3 listed, pages 1 and 2 are written when i is 1.
                                var pagesIndex = pagesToSplit.IndexOf(i + 2);
                                if (pagesIndex >= 0)
                                {
                                    lastSeparator ??= new Alternative();
                                    // With RemoveFirstPageSeparator, the first page of every fixed
                                    // part is dropped before writing, the first part included; a
                                    // one-page part then becomes empty.
                                    if (settings.RemoveFirstPageSeparator)
                                    {
                                        output.RemoveAt(0);
                                    }
                                    // The part is written beside the source as name_sepN.tif, for
                                    // example scan.tif gives scan_sep1.tif. docIndex grows before
                                    // the empty check, so a dropped part still uses up its number.
                                    Medium outFile = new(srcFile.FileName.Replace(Path.GetFileName(srcFile.FileName), $"{Path.GetFileNameWithoutExtension(srcFile.FileName)}_sep{++docIndex}.tif"));
                                    _progress.Report(new ProgressMessage($"Separating at page {currentStart}: {Path.GetFileName(outFile.FileName)}", _processId, ProgressTypes.Normal));
                                    // An empty part writes no file and adds no entry.
                                    // RemoveDocument only warns, ThrowError aborts the whole
                                    // split, and any other value skips the part without a message.
                                    if (!output.Any())
                                    {
                                        switch (settings.EmptyMediaHandling)
                                        {
                                            case EmptyMediaHandling.RemoveDocument:
                                                _progress.Report(new ProgressMessage($"Document separated at page {currentStart}: {Path.GetFileName(outFile.FileName)} contains no pages and will be ignored", _processId, ProgressTypes.Warning));
                                                break;
                                            case EmptyMediaHandling.ThrowError:
                                                throw new Exception($"Document separated at page {currentStart}: {Path.GetFileName(outFile.FileName)} contains no pages");
                                        }
                                    }
                                    else
                                    {
                                        output.Write(outFile.FileName);
                                        // The range is 0-based and inclusive, from currentStart -
                                        // 1 to the listed page number minus 2, which is the page
                                        // before the next part. For example, listed 3 with
                                        // currentStart 1 gives 0 to 1. The range still counts a
                                        // removed first page; the removal flag travels with it.
                                        separationDatas.Add(new SeparationData(currentStart - 1, pagesToSplit[pagesIndex] - 2, outFile, settings.RemoveFirstPageSeparator));
                                    }
                                    output.Dispose();
                                    output = [];
                                    // The next part starts at the page after this one, because the
                                    // current page belongs to the part just closed.
                                    currentStart = pageCount + 1;
                                }
                                break;
                            case SeparationTypes.Complex:
                            case SeparationTypes.Locator:
                                // pageCount - 1 equals i, so this finds a split point on the
                                // current page; when several share that index, the first in the
                                // list wins.
                                var separator = separators.FirstOrDefault(p => p.PageIndex == pageCount - 1);
                                if (separator is not null)
                                {
                                    // For After, a hit on the first page arrives as index 1.
                                    // Taking it as the current separator before writing makes the
                                    // one-page first part carry that hit's value and count as
                                    // opened by a separator. At index 0 nothing is pending yet.
                                    if ((separator.PageIndex == 0) || (settings.SeparationPosition == SeparationPositions.After && separator.PageIndex == 1))
                                    {
                                        lastSeparator = separator;
                                    }
                                    // A pending part ends at the page before this split point; on
                                    // the first page nothing is pending, and only the separator is
                                    // recorded.
                                    if (output.Count > 0)
                                    {
                                        var docNoSeparator = true;
                                        // The first page is removed only when a separator opened
                                        // the part, so pages before the first split point stay
                                        // whole; DocNoSeparator becomes false only when a page was
                                        // removed.
                                        if (settings.RemoveFirstPageSeparator)
                                        {
                                            if (lastSeparator is not null || settings.SeparationType == SeparationTypes.Media)
                                            {
                                                output.RemoveAt(0);
                                                docNoSeparator = false;
                                            }
                                        }
                                        // Pages before the first split point get a blank
                                        // Alternative, so their SeparationValue is that default
                                        // Value and DocNoSeparator stays true.
                                        if (lastSeparator is null)
                                        {
                                            lastSeparator = new Alternative();
                                            docNoSeparator = true;
                                        }
                                        Medium outFile = new(srcFile.FileName.Replace(Path.GetFileName(srcFile.FileName), $"{Path.GetFileNameWithoutExtension(srcFile.FileName)}_sep{++docIndex}.tif"));
                                        _progress.Report(new ProgressMessage($"Separating at page {currentStart}: {Path.GetFileName(outFile.FileName)}", _processId, ProgressTypes.Normal));
                                        if (!output.Any())
                                        {
                                            switch (settings.EmptyMediaHandling)
                                            {
                                                case EmptyMediaHandling.RemoveDocument:
                                                    _progress.Report(new ProgressMessage($"Document separated at page {currentStart}: {Path.GetFileName(outFile.FileName)} contains no pages and will be ignored", _processId, ProgressTypes.Warning));
                                                    break;
                                                case EmptyMediaHandling.ThrowError:
                                                    throw new Exception($"Document separated at page {currentStart}: {Path.GetFileName(outFile.FileName)} contains no pages");
                                            }
                                        }
                                        else
                                        {
                                            output.Write(outFile.FileName);
                                            // The range runs from the part's first page to the
                                            // page before the split point. For example, split
                                            // points 0 and 3 in five pages give 0 to 2 here and 3
                                            // to 4 for the last part, with values taken from the
                                            // separators on pages 0 and 3.
                                            separationDatas.Add(new SeparationData(currentStart - 1, separator.PageIndex - 1, outFile, settings.RemoveFirstPageSeparator)
                                            {
                                                SeparationValue = lastSeparator.Value,
                                                DocNoSeparator = docNoSeparator
                                            });
                                        }
                                        output.Dispose();
                                        output = [];
                                        // Here the split-point page opens the next part, so
                                        // currentStart becomes this page's own number.
                                        currentStart = pageCount;
                                    }
                                    // The separator page is added only after the write, so it
                                    // becomes the first page of the new part, which is the page
                                    // RemoveFirstPageSeparator removes later.
                                    lastSeparator = separator;
                                }
                                output.Add(inputImage);
                                break;
                            default:
                                throw new Exception($"Unknown separation type: {settings.SeparationType}");
                        }
                        pageCount += 1;
                    }
                    // The remaining pages form the last part, running to the final page; for Fixed
                    // these are the pages after the last listed number, or the whole file if none
                    // matched.
                    if (output.Count > 0)
                    {
                        var docNoSeparator = true;
                        if (settings.RemoveFirstPageSeparator)
                        {
                            // When removal is on, Fixed always drops the first page here, as in
                            // its earlier parts; the other types drop it only when a separator
                            // opened the part.
                            if (lastSeparator is not null || settings.SeparationType == SeparationTypes.Fixed)
                            {
                                output.RemoveAt(0);
                                docNoSeparator = false;
                            }
                        }
                        Medium outFile = new(srcFile.FileName.Replace(Path.GetFileName(srcFile.FileName), $"{Path.GetFileNameWithoutExtension(srcFile.FileName)}_sep{++docIndex}.tif"));
                        _progress.Report(new ProgressMessage($"Separating at page {currentStart}: {Path.GetFileName(outFile.FileName)}", _processId, ProgressTypes.Normal));
                        if (!output.Any())
                        {
                            switch (settings.EmptyMediaHandling)
                            {
                                case EmptyMediaHandling.RemoveDocument:
                                    _progress.Report(new ProgressMessage($"Document separated at page {currentStart}: {Path.GetFileName(outFile.FileName)} contains no pages and will be ignored", _processId, ProgressTypes.Warning));
                                    break;
                                case EmptyMediaHandling.ThrowError:
                                    throw new Exception($"Document separated at page {currentStart}: {Path.GetFileName(outFile.FileName)} contains no pages");
                            }
                        }
                        else
                        {
                            output.Write(outFile.FileName);
                            // Ends at input.Count - 1, the last 0-based index. SeparationValue is
                            // null when no split point matched any page, for example when After
                            // pushed the only hit past the last page.
                            separationDatas.Add(new SeparationData(currentStart - 1, input.Count - 1, outFile, settings.RemoveFirstPageSeparator)
                            {
                                SeparationValue = lastSeparator is not null ? lastSeparator.Value : null,
                                DocNoSeparator = docNoSeparator
                            });
                        }
                        output.Dispose();
                    }
                }
                break;
            default:
                // Any position other than After, Both or Before fails before any part file is
                // written.
                throw new Exception($"Unhandled separation position: {settings.SeparationPosition}");
        }
        // Empty when Locator or Complex found no split point; the caller hands that to
        // GenerateChildren or returns it in test mode.
        return separationDatas;
    }

    /// <summary>
    /// Splits a PDF file into separate parts based on the provided indices and ProcessPagesGenerator.GenerateProcessPages(fixedType.SeparationPages, fixedType.Step).
    /// </summary>
    /// <param name="srcFile">The source PDF file.</param>
    /// <param name="settings">The settings for the separation process.</param>
    /// <returns>A list of SeparationData objects representing the separated parts.</returns>
    private List<SeparationData> SeparatePdf(Medium srcFile, SeparationSettings settings, WorkflowDocument mainDoc, IDocumentProcess docProcess)
    {
        // Same state and flow as SeparateTif, but Aspose page collections are 1-based, so loop
        // variables here are page numbers and pageCount equals i in the copy loop.
        List<SeparationData> separationDatas = [];
        var pageCount = 1;
        var docIndex = 0;
        var currentStart = 1;
        var separators = new List<IAlternative>();
        switch (settings.SeparationType)
        {
            case SeparationTypes.Locator:
                var locatorType = settings.SeparationTypeObject as SeparationTypeLocator;
                var newDoc = new WorkflowDocument(Path.GetFileName(srcFile.FileName), srcFile);
                var alternatives = locatorType.Locator.Execute(null, [newDoc], _processId, _progress, _ct, true, ".*", docProcess, false);
                if (alternatives != null)
                {
                    separators = [.. alternatives.GroupBy(p => p.PageIndex).Select((IGrouping<int, IAlternative> g) => g.First())];
                }
                if (locatorType.SeparateOnValueChange)
                {
                    var newList = new List<IAlternative>();
                    foreach (var a in separators)
                    {
                        if (!newList.Any() || !a.Value.Equals(newList.Last().Value))
                        {
                            newList.Add(a);
                        }
                    }
                    separators = newList;
                }
                break;
            case SeparationTypes.Complex:
                var patternType = settings.SeparationTypeObject as SeparationTypePattern;
                // Each page is copied into a new one-page Document and saved to a single temp PDF
                // beside the source, which is overwritten for every page and deleted after the
                // loop.
                var sourceFilePath = $"{srcFile.FileName}_tmp.pdf";
                var allOcrResults = new List<OcrResult>();
                using (var pdfDoc = new Document(srcFile.FileName))
                {
                    for (var i = 1; i <= pdfDoc.Pages.Count; i++)
                    {
                        _ct.ThrowIfCancellationRequested();
                        using (var newPdfDoc = new Document())
                        {
                            newPdfDoc.Pages.Add(pdfDoc.Pages[i]);
                            newPdfDoc.Save(sourceFilePath);
                            var newWf = new WorkflowDocument(Path.GetFileName(sourceFilePath), sourceFilePath);
                            newWf.Children.Add(new WorkflowDocument(Path.GetFileName(sourceFilePath), sourceFilePath));
                            foreach (var ocrResult in srcFile.OcrResults)
                            {
                                // Source OCR indexes are 0-based, hence i - 1 for page number i.
                                var page = ocrResult.Pages.FirstOrDefault(p => p.PageIndex == i - 1);
                                if (page is null)
                                {
                                    continue;
                                }
                                page.PageIndex = 0;
                                // The per-page OCR result records the temp file path as its
                                // MediaFileName.
                                var newFile = new OcrResult { MediaFileName = sourceFilePath, ProfileId = ocrResult.ProfileId };
                                newFile.Pages.Add(page);
                                newFile.ResultType = ocrResult.ResultType;
                                newWf.Children.Last().Media[0].OcrResults.Add(newFile);
                            }
                            if (patternType.Pattern.IsMatch(newWf, true, _progress, _ct, settings.ProjectId, docProcess, true))
                            {
                                // Split points are stored 0-based, so page number i becomes i - 1,
                                // the index scheme the copy loop searches for.
                                separators.Add(new Alternative { PageIndex = i - 1 });
                            }
                            foreach (var res in newWf.Children.First().Media[0].OcrResults)
                            {
                                res.Pages.First().PageIndex = i - 1;
                                var r = allOcrResults.FirstOrDefault(p => p.ProfileId.Equals(res.ProfileId));
                                if (r is not null)
                                {
                                    r.Pages.Add(res.Pages.First());
                                }
                                else
                                {
                                    allOcrResults.Add(res);
                                }
                            }
                        }
                    }
                }
                UpdateOcrResults(srcFile, mainDoc, allOcrResults);
                File.Delete(sourceFilePath);
                break;
        }
        switch (settings.SeparationPosition)
        {
            case SeparationPositions.After:
                separators.ForEach(p => p.PageIndex += 1);
                goto case SeparationPositions.Before;
            case SeparationPositions.Both:
                var newData = new List<IAlternative>();
                foreach (var a in separators)
                {
                    newData.Add(a);
                    newData.Add(new Alternative() { Value = "", PageIndex = a.PageIndex + 1 });
                }
                separators = newData;
                goto case SeparationPositions.Before;
            case SeparationPositions.Before:
                if (separators.Count > 0 || settings.SeparationType == SeparationTypes.Fixed)
                {
                    _progress.Report(new ProgressMessage($"Separators found: {separators.Count}", _processId, ProgressTypes.Normal));
                    // The source is reopened for copying, and pages are collected in outDoc until
                    // a part is closed.
                    using var pdfDoc = new Document(srcFile.FileName);
                    Document outDoc = new();
                    IAlternative lastSeparator = null;
                    List<int> pagesToSplit = null;
                    if (settings.SeparationTypeObject is SeparationTypeFixed fixedType)
                    {
                        pagesToSplit = ProcessPagesGenerator.GenerateProcessPages(fixedType.SeparationPages, pdfDoc.Pages.Count, fixedType.Step);
                    }
                    for (var i = 1; i <= pdfDoc.Pages.Count; i++)
                    {
                        // Each source page is disposed at the end of its iteration, after it has
                        // been added to outDoc.
                        using var current = pdfDoc.Pages[i];
                        switch (settings.SeparationType)
                        {
                            case SeparationTypes.Fixed:
                                outDoc.Pages.Add(current);
                                // i is already 1-based, so i + 1 is the next page's number. For
                                // example, with 3 listed, pages 1 and 2 are saved when i is 2.
                                var pagesIndex = pagesToSplit.IndexOf(i + 1);
                                if (pagesIndex >= 0)
                                {
                                    if (settings.RemoveFirstPageSeparator)
                                    {
                                        // Delete(1) removes the part's first page, because Aspose
                                        // page numbers start at 1.
                                        outDoc.Pages.Delete(1);
                                    }
                                    // PDF parts also copy the source's FileNameUnmodified and
                                    // FileNameUnredacted, which the TIFF parts do not set.
                                    Medium outFile = new(srcFile.FileName.Replace(Path.GetFileName(srcFile.FileName), $"{Path.GetFileNameWithoutExtension(srcFile.FileName)}_sep{++docIndex}.pdf")) { FileNameUnmodified = srcFile.FileNameUnmodified, FileNameUnredacted = srcFile.FileNameUnredacted };
                                    _progress.Report(new ProgressMessage($"Separating at page {currentStart}: {Path.GetFileName(outFile.FileName)}", _processId, ProgressTypes.Normal));
                                    if (outDoc.Pages.Count == 0)
                                    {
                                        switch (settings.EmptyMediaHandling)
                                        {
                                            case EmptyMediaHandling.RemoveDocument:
                                                _progress.Report(new ProgressMessage($"Document separated at page {currentStart}: {Path.GetFileName(outFile.FileName)} contains no pages and will be ignored", _processId, ProgressTypes.Warning));
                                                break;
                                            case EmptyMediaHandling.ThrowError:
                                                throw new Exception($"Document separated at page {currentStart}: {Path.GetFileName(outFile.FileName)} contains no pages");
                                        }
                                    }
                                    else
                                    {
                                        outDoc.Save(outFile.FileName);
                                        separationDatas.Add(new SeparationData(currentStart - 1, pagesToSplit[pagesIndex] - 2, outFile, settings.RemoveFirstPageSeparator));
                                    }
                                    outDoc.Dispose();
                                    outDoc = new Document();
                                    currentStart = pageCount + 1;
                                }
                                break;
                            case SeparationTypes.Complex:
                            case SeparationTypes.Locator:
                                // pageCount equals i here, so pageCount - 1 is the current page's
                                // 0-based index, the scheme used by the split points.
                                var separator = separators.FirstOrDefault(p => p.PageIndex == pageCount - 1);
                                if (separator is not null)
                                {
                                    if ((separator.PageIndex == 0) || (settings.SeparationPosition == SeparationPositions.After && separator.PageIndex == 1))
                                    {
                                        lastSeparator = separator;
                                    }
                                    if (outDoc.Pages.Count > 0)
                                    {
                                        var docNoSeparator = true;
                                        // The first page is dropped only for a part opened by a
                                        // separator, so pages before the first split point are
                                        // saved whole.
                                        if (settings.RemoveFirstPageSeparator && (lastSeparator is not null || settings.SeparationType == SeparationTypes.Media))
                                        {
                                            outDoc.Pages.Delete(1);
                                            docNoSeparator = false;
                                        }
                                        if (lastSeparator is null)
                                        {
                                            lastSeparator = new Alternative();
                                            docNoSeparator = true;
                                        }
                                        Medium outFile = new(srcFile.FileName.Replace(Path.GetFileName(srcFile.FileName), $"{Path.GetFileNameWithoutExtension(srcFile.FileName)}_sep{++docIndex}.pdf")) { FileNameUnmodified = srcFile.FileNameUnmodified, FileNameUnredacted = srcFile.FileNameUnredacted };
                                        _progress.Report(new ProgressMessage($"Separating at page {currentStart}: {Path.GetFileName(outFile.FileName)}", _processId, ProgressTypes.Normal));
                                        if (outDoc.Pages.Count == 0)
                                        {
                                            switch (settings.EmptyMediaHandling)
                                            {
                                                case EmptyMediaHandling.RemoveDocument:
                                                    _progress.Report(new ProgressMessage($"Document separated at page {currentStart}: {Path.GetFileName(outFile.FileName)} contains no pages and will be ignored", _processId, ProgressTypes.Warning));
                                                    break;
                                                case EmptyMediaHandling.ThrowError:
                                                    throw new Exception($"Document separated at page {currentStart}: {Path.GetFileName(outFile.FileName)} contains no pages");
                                            }
                                        }
                                        else
                                        {
                                            outDoc.Save(outFile.FileName);
                                            separationDatas.Add(new SeparationData(currentStart - 1, separator.PageIndex - 1, outFile, settings.RemoveFirstPageSeparator)
                                            {
                                                SeparationValue = lastSeparator.Value,
                                                DocNoSeparator = docNoSeparator
                                            });
                                        }
                                        outDoc.Dispose();
                                        outDoc = new Document();
                                        currentStart = pageCount;
                                    }
                                    lastSeparator = separator;
                                }
                                outDoc.Pages.Add(current);
                                break;
                            default:
                                throw new Exception($"Unknown separation type: {settings.SeparationType}");
                        }
                        pageCount += 1;
                    }
                    if (outDoc.Pages.Count > 0)
                    {
                        var docNoSeparator = true;
                        if (settings.RemoveFirstPageSeparator && (lastSeparator is not null || settings.SeparationType == SeparationTypes.Fixed))
                        {
                            outDoc.Pages.Delete(1);
                            docNoSeparator = false;
                        }
                        Medium outFile = new(srcFile.FileName.Replace(Path.GetFileName(srcFile.FileName), $"{Path.GetFileNameWithoutExtension(srcFile.FileName)}_sep{++docIndex}.pdf")) { FileNameUnmodified = srcFile.FileNameUnmodified, FileNameUnredacted = srcFile.FileNameUnredacted };
                        _progress.Report(new ProgressMessage($"Separating at page {currentStart}: {Path.GetFileName(outFile.FileName)}", _processId, ProgressTypes.Normal));
                        if (outDoc.Pages.Count == 0)
                        {
                            switch (settings.EmptyMediaHandling)
                            {
                                case EmptyMediaHandling.RemoveDocument:
                                    _progress.Report(new ProgressMessage($"Document separated at page {currentStart}: {Path.GetFileName(outFile.FileName)} contains no pages and will be ignored", _processId, ProgressTypes.Warning));
                                    break;
                                case EmptyMediaHandling.ThrowError:
                                    throw new Exception($"Document separated at page {currentStart}: {Path.GetFileName(outFile.FileName)} contains no pages");
                            }
                        }
                        else
                        {
                            outDoc.Save(outFile.FileName);
                            // Pages.Count - 1 is the last 0-based index, so the final part ends at
                            // the document's last page.
                            separationDatas.Add(new SeparationData(currentStart - 1, pdfDoc.Pages.Count - 1, outFile, settings.RemoveFirstPageSeparator)
                            {
                                SeparationValue = lastSeparator is not null ? lastSeparator.Value : null,
                                DocNoSeparator = docNoSeparator
                            });
                        }
                        outDoc.Dispose();
                    }
                }
                break;
            default:
                throw new Exception($"Unhandled separation position: {settings.SeparationPosition}");
        }
        return separationDatas;
    }

    /// <summary>
    /// Nothing is held between calls; image collections and PDF documents are opened and released
    /// within the separation methods.
    /// </summary>
    public void Dispose()
    {
    }

    /// <summary>
    /// Merges gathered OCR into the source medium by ProfileId. For a profile the source already
    /// has, only pages with an index it lacks are appended, unsorted; a profile it lacks is added
    /// as the whole result. For example, source pages 0 and 1 plus gathered pages 0 to 2 adds only
    /// page 2.
    /// </summary>
    private static void UpdateOcrResults(Medium srcFile, WorkflowDocument mainDoc, List<OcrResult> ocrResults)
    {
        foreach (var res in ocrResults)
        {
            var r = srcFile.OcrResults.FirstOrDefault(p => p.ProfileId.Equals(res.ProfileId));
            if (r is not null)
            {
                foreach (var page in res.Pages)
                {
                    if (!r.Pages.Any(p => p.PageIndex == page.PageIndex))
                    {
                        r.Pages.Add(page);
                    }
                }
                continue;
            }
            srcFile.OcrResults.Add(res);
        }
    }
}
