/*
 * Removes whole documents, or selected pages of their single media file, from a workflow process.
 * Execute loops over the current export documents and, depending on the removal type, calls
 * RemoveDocument or RemovePages. A failure on one document either marks that document as an error
 * and moves on, or is rethrown. Page removal picks a PDF or TIF path by file extension. Each path
 * collects zero-based page indexes by one of four methods, records them on the first medium,
 * deletes those pages from the highest index down and rewrites the file in place. If no page is
 * left, the document is taken out of the document tree, and parents left without children are
 * pruned.
 */
using Aspose.Pdf;
using ImageMagick;
using Brateria.Enterprise.Abbyy.Abstractions;
using Brateria.Enterprise.Activities.Removal.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using PageRemovalType = Brateria.Enterprise.Activities.Removal.Settings.PageRemovalType;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Brateria.Enterprise.Activities.Removal
{
    /// <summary>
    /// Keeps no state besides the values passed to the constructor, so the same settings and
    /// document give the same result on each call.
    /// </summary>
    public class Remover : IActivity, IDisposable
    {
        /// <summary>
        /// Receives every status and warning message reported while removing.
        /// </summary>
        private readonly IProgress<ProgressMessage> _progress;
        /// <summary>
        /// Process id attached to most progress messages and passed to the detection and locator
        /// calls.
        /// </summary>
        private readonly int _processId;
        /// <summary>
        /// Checked once per page in the pattern loops; it is also handed to blank-page detection,
        /// the locator and pattern matching.
        /// </summary>
        private readonly CancellationToken _ct;

        /// <summary>
        /// When true, the file is still rewritten, but the document's deleted-page bookkeeping via
        /// UpdateDeletedPages is skipped.
        /// </summary>
        public bool IsTest { get; set; } = false;

        public Remover(IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
        {
            _progress = progress;
            _processId = processId;
            _ct = ct;
        }

        public bool Execute(IDocumentProcess docProcess, SettingsProfile baseSettings, IFieldPopulator pop)
        {
            // The as-cast yields null for any other settings type, and the switch below would then
            // throw a NullReferenceException.
            RemovalSettings settings = baseSettings as RemovalSettings;

            // Any RemovalType other than the two cases below does nothing, and Execute still
            // returns true.
            switch (settings.RemovalType)
            {
                case RemovalTypes.RemoveDocument:

                    foreach (WorkflowDocument doc in docProcess.CurrentExportDocuments)
                    {
                        try
                        {
                            RemoveDocument(docProcess, doc, settings);
                        }
                        catch (Exception e)
                        {
                            // An error is swallowed only when the workflow ignores error documents
                            // and the process holds at least one other document; with a single
                            // document the exception is always rethrown.
                            if (docProcess.ISelectedWorkflow.IgnoreErrorDocuments)
                            {
                                //it is not the only document, ignore error and set docstate to ignored
                                if (docProcess.AllExportDocuments.Any(p => p != doc))
                                {
                                    // The document stays in the process but is marked Error, with
                                    // the exception message as its note; the loop continues with
                                    // the next document.
                                    doc.DocumentState.State = DocumentState.DocumentStates.Error;
                                    doc.DocumentState.Note = e.Message;
                                    _progress.Report(new ProgressMessage("Error processing file: " + doc.Media[0].FileName + ". File will be ignored from further processing. Message: " + e.Message, docProcess.ProcessId, ProgressTypes.Warning));
                                    continue;
                                }
                            }
                            // Rethrowing stops the loop, so later documents are not processed.
                            throw;
                        }
                    }
                    break;

                case RemovalTypes.RemovePages:

                    foreach (WorkflowDocument doc in docProcess.CurrentExportDocuments)
                    {
                        // This check runs outside the try block, so a document with zero or
                        // several media files always aborts Execute, even when errors are ignored.
                        if (doc.Media.Count != 1)
                        {
                            throw new Exception("Page removal requires 1 file as media");
                        }

                        try
                        {
                            _progress.Report(new ProgressMessage("Performing page removal: " + Path.GetFileName(doc.Media[0].FileName), _processId, ProgressTypes.Normal));

                            // RemovalTypeObject is cast with as, so a mismatched type reaches the
                            // page code as null.
                            RemovePages(docProcess, doc, settings.RemovalTypeObject as PageRemovalSettings, settings.ProjectId);
                        }
                        catch (Exception e)
                        {
                            if (docProcess.ISelectedWorkflow.IgnoreErrorDocuments)
                            {
                                //it is not the only document, ignore error and set docstate to ignored
                                if (docProcess.AllExportDocuments.Any(p => p != doc))
                                {
                                    doc.DocumentState.State = DocumentState.DocumentStates.Error;
                                    doc.DocumentState.Note = e.Message;
                                    _progress.Report(new ProgressMessage("Error processing file: " + doc.Media[0].FileName + ". File will be ignored from further processing. Message: " + e.Message, docProcess.ProcessId, ProgressTypes.Warning));
                                    continue;
                                }
                            }
                            throw;
                        }
                    }
                    break;
            }

            return true;
        }

        public List<int> RemovePages(IDocumentProcess docProcess, WorkflowDocument doc, PageRemovalSettings settings, Guid projectId)
        {
            List<int> removePages;
            // The whole file name is lowercased before its extension is taken, so "A.PDF" and
            // "b.TIFF" both match; only the first medium is looked at.
            switch (Path.GetExtension(doc.Media.First().FileName.ToLower()))
            {
                case ".pdf":
                    removePages = RemovePagesPdf(doc.Media.First(), settings, doc, docProcess, projectId);
                    break;
                case ".tiff":
                case ".tif":
                    removePages = RemovePagesTif(doc.Media.First(), settings, doc, docProcess, projectId);
                    break;
                default:
                    throw new Exception("Page removal requires document media to be TIF or PDF");
            }
            return removePages;
        }

        public void RemoveDocument(IDocumentProcess docProcess, WorkflowDocument currDoc, RemovalSettings settings)
        {
            // A null process is a silent no-op; nothing is reported or removed.
            if (docProcess == null)
            {
                return;
            }

            // Media.First() throws if the document has no media.
            _progress.Report(new ProgressMessage("Removing document: " + Path.GetFileName(currDoc.Media.First().FileName)));

            //open docs struct and remove the incoming document
            WorkflowDocument parent = currDoc.Parent;
            // A document with a parent is detached from that parent's children; a top-level
            // document is taken from the process attachments instead.
            if (parent != null)
            {
                parent.Children.Remove(currDoc);
            }
            else
            {
                docProcess.Attachments.Remove(currDoc);
            }

            // Walks upward while the current ancestor has just become childless. Example:
            // attachment G holds only P, which holds only D. Removing D empties P, so P is removed
            // from G. G is then empty and is removed from Attachments. Parent then becomes null
            // and the loop ends.
            while (parent != null && !parent.Children.Any())
            {
                //parent document has no more children, remove it
                if (parent.Parent != null)
                {
                    //parent has a parent as well, remove document there as children
                    parent.Parent.Children.Remove(parent);
                }
                else
                {
                    //this was the last child of the parent document, rmove it as well
                    docProcess.Attachments.Remove(parent);
                }
                // The removed node keeps its own Parent reference, which is what lets the walk
                // climb one level.
                parent = parent.Parent;
            }
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Returns the zero-based indexes chosen for removal, in the order they were found, not
        /// sorted.
        /// </summary>
        private List<int> RemovePagesPdf(Medium srcFile, PageRemovalSettings settings, WorkflowDocument mainDoc, IDocumentProcess docProcess, Guid projectId)
        {
            List<IAlternative> removePages = new List<IAlternative>();

            switch (settings.PageRemovalType)
            {
                case PageRemovalTypes.Fixed:


                    // The file is opened here only to count pages; GenerateProcessPages works on
                    // one-based page numbers, which are shifted to zero-based below.
                    PageRemovalType.PageRemovalTypeFixed pageRemovalTypeFixed = settings.PageRemovalTypeObject as PageRemovalType.PageRemovalTypeFixed;
                    int TotalPageCount = 0;
                    using (Document doc = new Document(srcFile.FileName))
                    {
                        TotalPageCount = doc.Pages.Count;
                    }
                    List<int> pages = ProcessPagesGenerator.GenerateProcessPages(pageRemovalTypeFixed.PagesToRemove, TotalPageCount, pageRemovalTypeFixed.Step);
                    foreach (int i in pages)
                    {
                        removePages.Add(new Alternative()
                        {
                            PageIndex = i - 1
                        });
                    }
                    break;
                case PageRemovalTypes.Blank:

                    PageRemovalType.PageRemovalTypeBlankPage pageRemovalTypeBlankPage = settings.PageRemovalTypeObject as PageRemovalType.PageRemovalTypeBlankPage;
                    // The blank-page detector returns its alternatives directly as the removal
                    // list, without the duplicate filtering the locator branch applies.
                    removePages = AbbyyEngineServiceFactory.Create().DetectBlankPages(srcFile.FileName, pageRemovalTypeBlankPage.BlankPageRemoval, _progress, _processId, _ct);
                    break;

                case PageRemovalTypes.Locator:

                    PageRemovalType.PageRemovalTypeLocator pageRemovalTypeLocator = settings.PageRemovalTypeObject as PageRemovalType.PageRemovalTypeLocator;
                    // The medium is wrapped in a stand-alone WorkflowDocument so the locator can
                    // run on this one file.
                    var wd = new WorkflowDocument(Path.GetFileName(srcFile.FileName), srcFile);

                    List<IAlternative> locatorResult = pageRemovalTypeLocator.Locator.Execute(null, [wd], _processId, _progress, _ct, true, ".*", docProcess, false);
                    if (locatorResult != null)
                    {
                        // Keeps the first hit per page index so no page is deleted twice. Hits on
                        // pages 2, 2 and 5 become 2 and 5; a duplicate would make the descending
                        // delete remove an extra page.
                        removePages = locatorResult.GroupBy(p => p.PageIndex).Select(g => g.First()).ToList();
                    }
                    break;

                case PageRemovalTypes.Complex:

                    PageRemovalType.PageRemovalTypePattern pageRemovalTypePattern = settings.PageRemovalTypeObject as PageRemovalType.PageRemovalTypePattern;

                    // One temporary file next to the source is reused, and overwritten, for every
                    // page.
                    string tmpFile = srcFile.FileName + "_tmp.pdf";

                    List<OcrResult> updatedOcrResults = new List<OcrResult>();

                    using (var pdf = new Document(srcFile.FileName))
                    {
                        // PDF pages are numbered from one here, so i - 1 is the zero-based index
                        // used for OCR results and the removal list.
                        for (int i = 1; i <= pdf.Pages.Count; i++)
                        {
                            _ct.ThrowIfCancellationRequested();

                            using (var pdf2 = new Document())
                            {
                                // Copies page i into a fresh one-page document so the pattern is
                                // matched against that page alone.
                                pdf2.Pages.Add(pdf.Pages[i]);
                                pdf2.Save(tmpFile);
                                var workflowDocument = new WorkflowDocument(Path.GetFileName(tmpFile), tmpFile);
                                // The pattern is evaluated on a parent holding one child for the
                                // temporary file; the child's medium carries the page's OCR
                                // results.
                                workflowDocument.Children.Add(new WorkflowDocument(Path.GetFileName(tmpFile), tmpFile));

                                // add relevant Ocr results
                                foreach (var ocrResult in srcFile.OcrResults)
                                {
                                    var ocrPage = ocrResult.Pages.FirstOrDefault(p => p.PageIndex == i - 1);
                                    if (ocrPage != null)
                                    {
                                        ocrPage.PageIndex = 0;
                                        var res = new OcrResult() { MediaFileName = tmpFile, ProfileId = ocrResult.ProfileId };
                                        res.Pages.Add(ocrPage);
                                        res.ResultType = ocrResult.ResultType;
                                        workflowDocument.Children.Last().Media[0].OcrResults.Add(res);
                                    }
                                }

                                // IsMatch may add OCR results to the child's medium, which is why
                                // results are collected from the child after matching rather than
                                // reused from the source.
                                if (pageRemovalTypePattern.Pattern.IsMatch(workflowDocument, true, _progress, _ct, projectId, docProcess, true))
                                {
                                    // Every page that matches the pattern is marked for removal;
                                    // pages that do not match are kept.
                                    removePages.Add(new Alternative() { PageIndex = i - 1 });
                                }
                                // Each result from the one-page child gets its real index back and
                                // is merged by profile. Page 3 of a document ends up as index 2 in
                                // one combined result per ProfileId.
                                foreach (var res in workflowDocument.Children.First().Media[0].OcrResults)
                                {
                                    res.Pages.First().PageIndex = i - 1;
                                    var ocrRes = updatedOcrResults.FirstOrDefault(p => p.ProfileId.Equals(res.ProfileId));
                                    if (ocrRes != null)
                                    {
                                        ocrRes.Pages.Add(res.Pages.First());
                                    }
                                    else
                                    {
                                        updatedOcrResults.Add(res);
                                    }
                                }
                            }
                        }
                    }
                    // Merges the gathered per-page results back into the source medium before any
                    // page is deleted.
                    UpdateOcrResults(srcFile, mainDoc, updatedOcrResults);
                    // Deleted only after the loop completes; an exception or cancellation inside
                    // the loop skips this line.
                    File.Delete(tmpFile);

                    break;
            }

            List<int> remPages = removePages.Select(p => p.PageIndex).ToList();
            // RemovedPages is replaced before the file is touched, and is also set, to an empty
            // list, when nothing matched.
            mainDoc.Media.First().RemovedPages.Clear();
            mainDoc.Media.First().RemovedPages.AddRange(remPages);

            // Deleting from the highest index down keeps the remaining indexes valid. To remove
            // zero-based 1 and 3 from five pages, page 4 is deleted first, then page 2
            // (one-based).
            List<IAlternative> sortedPages = removePages.OrderByDescending(p => p.PageIndex).ToList();

            _progress.Report(new ProgressMessage("Pages to remove found: " + removePages.Count, _processId, ProgressTypes.Normal));
            //------------ actual removal -------------
            if (sortedPages.Count > 0)
            {
                using (var pdf = new Document(srcFile.FileName))
                {
                    foreach (IAlternative pdfPage in sortedPages)
                    {
                        // Delete takes a one-based page number, hence the + 1.
                        pdf.Pages.Delete(pdfPage.PageIndex + 1);
                    }

                    // Every page was selected; what happens now depends on EmptyMediaHandling. For
                    // any value other than the two handled here, the file is left as it was.
                    if (pdf.Pages.Count == 0)
                    {
                        switch (settings.EmptyMediaHandling)
                        {
                            case EmptyMediaHandling.RemoveDocument:
                                _progress.Report(new ProgressMessage("Document '" + Path.GetFileName(srcFile.FileName) + "' contains no more pages and will be removed", _processId, ProgressTypes.Normal));
                                // RemoveDocument does not read its settings argument, so null is
                                // accepted; the method returns before any save, leaving the file
                                // on disk as it was.
                                RemoveDocument(docProcess, mainDoc, null);
                                return remPages;
                            case EmptyMediaHandling.ThrowError:
                                throw new Exception("Document '" + Path.GetFileName(srcFile.FileName) + "' contains no more pages");
                        }
                    }
                    else
                    {
                        // Saves to a sibling file, then replaces the original with it, so the
                        // medium keeps its file name.
                        pdf.Save(srcFile.FileName + "_rem.pdf");

                        File.Delete(srcFile.FileName);
                        File.Move(srcFile.FileName + "_rem.pdf", srcFile.FileName);

                        if (!IsTest)
                        {
                            // Passes zero-based indexes in detection order.
                            mainDoc.UpdateDeletedPages(srcFile, remPages);
                        }
                    }
                }
            }
            //------------ actual removal -------------

            return remPages;
        }

        /// <summary>
        /// Adds each gathered result to the medium: a profile already present only gains pages
        /// whose index it lacks, and existing pages are never replaced; a new profile is added
        /// whole.
        /// </summary>
        private static void UpdateOcrResults(Medium srcFile, WorkflowDocument mainDoc, List<OcrResult> ocrResults)
        {
            foreach (var res in ocrResults)
            {
                var ocrRes = srcFile.OcrResults.FirstOrDefault(p => p.ProfileId.Equals(res.ProfileId));
                if (ocrRes != null)
                {
                    foreach (var page in res.Pages)
                    {
                        if (!ocrRes.Pages.Any(p => p.PageIndex == page.PageIndex))
                        {
                            ocrRes.Pages.Add(page);
                        }
                    }
                }
                else
                {
                    srcFile.OcrResults.Add(res);
                }
            }
        }

        /// <summary>
        /// Same flow as the PDF path, but frames of the image collection are indexed from zero, so
        /// no index shift is needed.
        /// </summary>
        private List<int> RemovePagesTif(Medium srcFile, PageRemovalSettings settings, WorkflowDocument mainDoc, IDocumentProcess docProcess, Guid projectId)
        {
            List<IAlternative> removePages = new List<IAlternative>();

            switch (settings.PageRemovalType)
            {
                case PageRemovalTypes.Fixed:

                    PageRemovalType.PageRemovalTypeFixed pageRemovalTypeFixed = settings.PageRemovalTypeObject as PageRemovalType.PageRemovalTypeFixed;
                    int TotalPageCount = 0;
                    // The collection is loaded only to count frames for the fixed page list.
                    using (MagickImageCollection imageCollection = new MagickImageCollection(srcFile.FileName))
                    {
                        TotalPageCount = imageCollection.Count;
                    }
                    List<int> pages = ProcessPagesGenerator.GenerateProcessPages(pageRemovalTypeFixed.PagesToRemove, TotalPageCount, pageRemovalTypeFixed.Step);
                    foreach (int i in pages)
                    {
                        removePages.Add(new Alternative()
                        {
                            PageIndex = i - 1
                        });
                    }
                    break;
                case PageRemovalTypes.Blank:

                    PageRemovalType.PageRemovalTypeBlankPage pageRemovalTypeBlankPage = settings.PageRemovalTypeObject as PageRemovalType.PageRemovalTypeBlankPage;
                    // Same blank-page detection as for PDF, applied to the TIF file name.
                    removePages = AbbyyEngineServiceFactory.Create().DetectBlankPages(srcFile.FileName, pageRemovalTypeBlankPage.BlankPageRemoval, _progress, _processId, _ct);
                    break;

                case PageRemovalTypes.Locator:

                    PageRemovalType.PageRemovalTypeLocator pageRemovalTypeLocator = settings.PageRemovalTypeObject as PageRemovalType.PageRemovalTypeLocator;
                    var wd = new WorkflowDocument(Path.GetFileName(srcFile.FileName), srcFile);

                    List<IAlternative> locatorResult = pageRemovalTypeLocator.Locator.Execute(null, [wd], _processId, _progress, _ct, true, ".*", docProcess, false);
                    if (locatorResult != null)
                    {
                        removePages = locatorResult.GroupBy(p => p.PageIndex).Select(g => g.First()).ToList();
                    }
                    break;

                case PageRemovalTypes.Complex:

                    PageRemovalType.PageRemovalTypePattern pageRemovalTypePattern = settings.PageRemovalTypeObject as PageRemovalType.PageRemovalTypePattern;

                    // A single temporary TIF next to the source is overwritten with each frame in
                    // turn.
                    string tmpFile = srcFile.FileName + "_tmp.tif";

                    List<OcrResult> updatedOcrResults = new List<OcrResult>();

                    using (MagickImageCollection imageCollection = new MagickImageCollection())
                    {
                        // All frames are read into memory at once before the per-frame loop.
                        imageCollection.Read(srcFile.FileName);

                        for (int i = 0; i < imageCollection.Count; i++)
                        {
                            _ct.ThrowIfCancellationRequested();

                            using (var pdf2 = new Document())
                            {
                                // Writes only frame i, giving a one-page image for pattern
                                // matching.
                                imageCollection[i].Write(tmpFile);
                                var workflowDocument = new WorkflowDocument(Path.GetFileName(tmpFile), tmpFile);
                                workflowDocument.Children.Add(new WorkflowDocument(Path.GetFileName(tmpFile), tmpFile));

                                // add relevant Ocr results
                                foreach (var ocrResult in srcFile.OcrResults)
                                {
                                    // Frame index i is already zero-based and is matched directly
                                    // against the OCR page indexes.
                                    var ocrPage = ocrResult.Pages.FirstOrDefault(p => p.PageIndex == i);
                                    if (ocrPage != null)
                                    {
                                        ocrPage.PageIndex = 0;
                                        // Unlike the PDF path, MediaFileName is not set on these
                                        // per-page results.
                                        var res = new OcrResult() { ProfileId = ocrResult.ProfileId };
                                        res.Pages.Add(ocrPage);
                                        res.ResultType = ocrResult.ResultType;
                                        workflowDocument.Children.Last().Media[0].OcrResults.Add(res);
                                    }
                                }
                                if (pageRemovalTypePattern.Pattern.IsMatch(workflowDocument, true, _progress, _ct, projectId, docProcess, true))
                                {
                                    removePages.Add(new Alternative() { PageIndex = i });
                                }
                                foreach (var res in workflowDocument.Children.First().Media[0].OcrResults)
                                {
                                    // Restores the frame's own index on each result before merging
                                    // it by ProfileId.
                                    res.Pages.First().PageIndex = i;
                                    var ocrRes = updatedOcrResults.FirstOrDefault(p => p.ProfileId.Equals(res.ProfileId));
                                    if (ocrRes != null)
                                    {
                                        ocrRes.Pages.Add(res.Pages.First());
                                    }
                                    else
                                    {
                                        updatedOcrResults.Add(res);
                                    }
                                }
                            }
                        }
                    }
                    // Merges back into the source medium exactly as in the PDF path.
                    UpdateOcrResults(srcFile, mainDoc, updatedOcrResults);
                    File.Delete(tmpFile);
                    break;
            }

            List<int> remPages = removePages.Select(p => p.PageIndex).ToList();
            mainDoc.Media.First().RemovedPages.Clear();

            mainDoc.Media.First().RemovedPages.AddRange(remPages);

            List<IAlternative> sortedPages = removePages.OrderByDescending(p => p.PageIndex).ToList();

            _progress.Report(new ProgressMessage("Pages to remove found: " + removePages.Count, _processId, ProgressTypes.Normal));
            //------------ actual removal -------------
            if (removePages.Any())
            {
                // Reloads the file so that the frames removed are those of the current file on
                // disk.
                using (MagickImageCollection imageCollection = new MagickImageCollection(srcFile.FileName))
                {
                    foreach (IAlternative page in sortedPages)
                    {
                        // RemoveAt takes the zero-based index; the descending order keeps later
                        // indexes valid.
                        imageCollection.RemoveAt(page.PageIndex);
                    }

                    // All frames were selected; the empty-media setting decides whether the
                    // document is removed or an error is thrown.
                    if (imageCollection.Count == 0)
                    {
                        switch (settings.EmptyMediaHandling)
                        {
                            case EmptyMediaHandling.RemoveDocument:
                                _progress.Report(new ProgressMessage("Document '" + Path.GetFileName(srcFile.FileName) + "' contains no more pages and will be removed", _processId, ProgressTypes.Normal));
                                RemoveDocument(docProcess, mainDoc, null);
                                return remPages;
                            case EmptyMediaHandling.ThrowError:
                                throw new Exception("Document '" + Path.GetFileName(srcFile.FileName) + "' contains no more pages");
                        }
                    }
                    else
                    {
                        // Writes the remaining frames to a sibling file, then swaps it in under
                        // the original name.
                        imageCollection.Write(srcFile.FileName + "_rem.tif");

                        File.Delete(srcFile.FileName);
                        File.Move(srcFile.FileName + "_rem.tif", srcFile.FileName);

                        if (!IsTest)
                        {
                            // Skipped in test mode, so only the file and RemovedPages reflect the
                            // removal.
                            mainDoc.UpdateDeletedPages(srcFile, remPages);
                        }
                    }
                }
            }
            //------------ actual removal -------------

            return remPages;
        }
    }
}
