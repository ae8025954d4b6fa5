/*
 * Holds the page list of one tree document's first medium and lets the user select, reorder or
 * delete pages, or split the document in two. Setting Document calls LoadPages, which wraps each
 * entry of Media[0].ValidationPages in a TreePageViewModel and selects the first one. Each page
 * edit applies the same change in order to the PDF through Validator, to the medium's page
 * indexes, to the extraction result alternatives and to the OCR results loaded through Parent. It
 * then rebuilds the wrapper list and reports the new current index to Parent. Selection changes
 * and edits call back into Parent, so Parent must be set before any page is selected.
 */
namespace Brateria.Enterprise.Portal.Data.Shared.PagesViewModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Brateria.Enterprise.Activities.Validation;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Portal.Data.DocReview;
using Brateria.Enterprise.Portal.Data.Shared.StructureViewModels;
using Brateria.Enterprise.Portal.Data.Validation;
using Brateria.Enterprise.Processing.Contracts;
using Serilog;

/// <summary>
/// Every page operation works only on Media[0] of the wrapped document.
/// </summary>
public class PagesViewModel : IDisposable
{
    /// <summary>
    /// Internal so the page operations can reach the wrapped document directly without going
    /// through the Document setter.
    /// </summary>
    internal TreeDocumentViewModel document;
    private TreePageViewModel _selectedPage;
    /// <summary>
    /// One-based number of the pager page that holds the selected page.
    /// </summary>
    private int _pagerIndex;
    /// <summary>
    /// Created lazily by Pages and replaced by a new list on every reload, so callers should
    /// re-read Pages after an edit.
    /// </summary>
    private List<TreePageViewModel> _pages;
    private bool _isDisposed;

    /// <summary>
    /// Order matters. The Document setter runs LoadPages, which builds pages only when Settings is
    /// already set. Selecting the first page also calls Parent, so both Settings and Parent must be
    /// assigned first.
    /// </summary>
    public PagesViewModel(TreeDocumentViewModel doc, SettingsProfile settings, BaseBatchViewModel parent)
    {
        Settings = settings;
        Parent = parent;
        Document = doc;
    }

    internal BaseBatchViewModel Parent { get; set; }

    public TreeDocumentViewModel Document
    {
        get
        {
            return this.document;
        }

        set
        {
            // Assigning the same instance does not reload. Assigning null keeps the current pages
            // and selection.
            if (this.document != value)
            {
                this.document = value;
                if (this.document != null)
                {
                    this.LoadPages();
                }
            }
        }
    }

    public SettingsProfile Settings { get; set; }

    /// <summary>
    /// Write-only. An out-of-range value throws from the list indexer. The pager number is derived
    /// with integer division: with 8 items per pager page, indexes 0 to 7 give pager 1, and index 9
    /// gives 9 / 8 + 1 = 2.
    /// </summary>
    public int SelectedPageIndex
    {
        set
        {
            // When nothing is selected, IndexOf returns -1, so any valid index triggers a
            // selection.
            if (value != this.Pages.IndexOf(_selectedPage))
            {
                this.SelectedPage = this.Pages[value];
            }

            // Writes the field directly, so no redraw comes from here. A redraw only happens
            // through SelectedPage when the selection actually changed.
            this._pagerIndex = value / this.ItemsPerPage + 1;
        }
    }

    public TreePageViewModel SelectedPage
    {
        get
        {
            return this._selectedPage;
        }

        set
        {
            // Reference comparison, so reselecting the current page skips the flag reset and the
            // Parent callbacks.
            if (this._selectedPage == value)
            {
                return;
            }

            // Clears every flag first so at most one page carries IsSelected.
            foreach (var page in this.Pages)
            {
                page.IsSelected = false;
            }

            if (value != null)
            {
                value.IsSelected = true;
            }

            this._selectedPage = value;
            // A null selection reports index -1 to Parent.
            this.Parent.SetCurrentPageIndex(this.Pages.IndexOf(this._selectedPage));
            this.Parent.StateHasChanged(ViewRegions.All);
        }
    }

    /// <summary>
    /// Page thumbnails shown per pager page. SelectedPageIndex uses this to compute PagerIndex.
    /// </summary>
    public int ItemsPerPage { get; set; } = 8;

    public int PagerIndex
    {
        get
        {
            return this._pagerIndex;
        }

        set
        {
            if (this._pagerIndex != value)
            {
                this._pagerIndex = value;
                // Only a real change triggers a redraw.
                this.Parent.StateHasChanged(ViewRegions.All);
            }
        }
    }

    internal List<TreePageViewModel> Pages
    {
        get
        {
            // Lazily creates an empty list, so Pages is never null, even after Dispose cleared the
            // field's contents.
            if (this._pages == null)
            {
                this._pages = [];
            }

            return this._pages;
        }
    }

    /// <summary>
    /// Builds one wrapper per page up to Media[0].PageCount, reading ValidationPages by position,
    /// so PageCount must not exceed ValidationPages.Count. When Settings is null the list is just
    /// cleared and the selection is left as it was. With zero pages, First() throws.
    /// </summary>
    public void LoadPages()
    {
        // Empties the old list instance before it is swapped for the new one, so anything still
        // holding the old list sees it empty.
        this.Pages.Clear();
        var pages = new List<TreePageViewModel>();
        if (this.Settings != null)
        {
            for (int i = 0; i < this.Document.Document.Media[0].PageCount; i++)
            {
                pages.Add(new TreePageViewModel(this.Document.Document.Media[0], this.Document.Document.Media[0].ValidationPages[i], this.Document));
            }

            this._pages = pages;
            this.SelectedPage = this.Pages.First();
        }
    }

    /// <summary>
    /// Swaps the selected page with the one before it. Example: with index 3, page 3 becomes 2 and
    /// page 2 becomes 3 in the PDF, the validation pages, the extraction alternatives and every OCR
    /// result.
    /// </summary>
    internal void MovePagePrev()
    {
        var mediaDest = this.document.Document.Media[0];
        // Set before the early return, so the medium is flagged even when the first page is
        // selected and nothing moves.
        mediaDest.IsZonesUpdated = true;
        var oldPage = this.SelectedPage;
        var index = oldPage.PageIndex;
        // The first page cannot move up. Returning here happens before the spinner is shown, so
        // nothing needs to be hidden.
        if (index < 1)
        {
            return;
        }

        this.Parent.SpinnerService.Show(this.Parent.GetTranslation("Message_Spinner_MovingPagePrev"), 500);
        try
        {
            // Yes, really, this is what it takes to move pages in one medium in a PDF document.
            new Validator(null).MovePagesPdf(mediaDest, index + 2, index);

            // Move the page in the medium
            mediaDest.ValidationPages.Remove(oldPage.Page);
            // The page was just removed, so inserting at index - 1 places it one slot earlier.
            mediaDest.ValidationPages.Insert(index - 1, oldPage.Page);

            // Renumbers every page so each Index matches its list position again.
            for (int i = 0; i < mediaDest.ValidationPages.Count; i++)
            {
                mediaDest.ValidationPages[i].Index = i;
            }

            // Move it too in the extraction results
            foreach (var result in this.document.Document.ExtractionResults.Results)
            {
                // Only alternatives bound to a line are remapped. The two branches swap the page
                // numbers of the moved page and its predecessor.
                foreach (var alternative in result.Alternatives.Where(p => p.Line != null))
                {
                    if (alternative.MediaIndex == 0 && alternative.PageIndex == index)
                    {
                        alternative.PageIndex = index - 1;
                    }
                    else if (alternative.PageIndex == index - 1)
                    {
                        alternative.PageIndex = index;
                    }
                }
            }

            // Move page in all ocr results too and put them again on disk
            this.Parent.LoadOcrResults(document.Document);
            // The OCR results are reloaded from Parent first, so the swap works on current data.
            // The moved page's OCR page is also kept in StoredOcrPages under the profile id.
            foreach (var ocrResult in document.Document.Media[0].OcrResults)
            {
                oldPage.StoredOcrPages.Add(ocrResult.ProfileId, ocrResult.Pages[index]);
                var pg = ocrResult.Pages[index];
                var prev = ocrResult.Pages[index - 1];
                ocrResult.Pages.Remove(pg);
                ocrResult.Pages.Insert(index - 1, pg);
                pg.PageIndex = index - 1;
                prev.PageIndex = index;
            }

            // Keeps PageCount in step with the list, since the rebuild loop below counts by
            // PageCount.
            mediaDest.PageCount = mediaDest.ValidationPages.Count;

            // Simple solution, we drop all pages and create a new list of them to force view redraw
            this.Pages.Clear();
            var pages = new List<TreePageViewModel>();
            if (this.Settings != null)
            {
                for (int i = 0; i < this.Document.Document.Media[0].PageCount; i++)
                {
                    pages.Add(new TreePageViewModel(this.Document.Document.Media[0], this.Document.Document.Media[0].ValidationPages[i], this.Document));
                }

                this._pages = pages;
                // Points Parent at the moved page's new position. Math.Min keeps the index inside
                // the rebuilt list.
                this.Parent.SetCurrentPageIndex(Math.Min(index - 1, pages.Count - 1));
            }
        }
        catch (Exception e)
        {
            // Any failure in the PDF, list or OCR steps is logged and shown to the user as a
            // translated error. The edits already applied are not rolled back.
            Log.Error(e, $"Error removing page {index} in document {this.Parent.DocumentIndexViewer - 1}");
            this.Parent.SendError("Message_Error_PageDeletion");
        }
        finally
        {
            // Runs after success or failure, so the spinner always closes and every view region
            // redraws.
            this.Parent.SpinnerService?.Hide();
            this.Parent.StateHasChanged(ViewRegions.All);
        }
    }

    /// <summary>
    /// Mirror of MovePagePrev. It swaps the selected page with the one after it. Example: in a
    /// 5-page medium, index 2 becomes 3 and page 3 becomes 2.
    /// </summary>
    internal void MovePageNext()
    {
        var mediaDest = this.document.Document.Media[0];
        mediaDest.IsZonesUpdated = true;
        var oldPage = this.SelectedPage;
        var index = oldPage.PageIndex;
        // The last page cannot move down. Example: with 5 pages, index 4 returns here before any
        // change except the zones flag.
        if (index >= mediaDest.ValidationPages.Count - 1)
        {
            return;
        }

        this.Parent.SpinnerService.Show(this.Parent.GetTranslation("Message_Spinner_MovingPageNext"), 500);
        try
        {
            // Yes, really, this is what it takes to move pages in one medium in a PDF document.
            new Validator(null).MovePagesPdf(mediaDest, index + 1, index + 3);

            // Move the page in the medium
            mediaDest.ValidationPages.Remove(oldPage.Page);
            // The page was just removed, so inserting at index + 1 places it one slot later.
            mediaDest.ValidationPages.Insert(index + 1, oldPage.Page);

            for (int i = 0; i < mediaDest.ValidationPages.Count; i++)
            {
                mediaDest.ValidationPages[i].Index = i;
            }

            // Move it too in the extraction results
            foreach (var result in this.document.Document.ExtractionResults.Results)
            {
                // Swaps the page numbers of alternatives on the moved page and on its successor.
                foreach (var alternative in result.Alternatives.Where(p => p.Line != null))
                {
                    if (alternative.MediaIndex == 0 && alternative.PageIndex == index)
                    {
                        alternative.PageIndex = index + 1;
                    }
                    else if (alternative.PageIndex == index + 1)
                    {
                        alternative.PageIndex = index;
                    }
                }
            }

            // Move page in all ocr results too and put them again on disk
            this.Parent.LoadOcrResults(document.Document);
            // Same OCR swap as in MovePagePrev, but with the following page.
            foreach (var ocrResult in document.Document.Media[0].OcrResults)
            {
                oldPage.StoredOcrPages.Add(ocrResult.ProfileId, ocrResult.Pages[index]);
                var pg = ocrResult.Pages[index];
                var next = ocrResult.Pages[index + 1];
                ocrResult.Pages.Remove(pg);
                ocrResult.Pages.Insert(index + 1, pg);
                pg.PageIndex = index + 1;
                next.PageIndex = index;
            }

            mediaDest.PageCount = mediaDest.ValidationPages.Count;

            // Simple solution, we drop all pages and create a new list of them to force view redraw
            this.Pages.Clear();
            var pages = new List<TreePageViewModel>();
            if (this.Settings != null)
            {
                for (int i = 0; i < this.Document.Document.Media[0].PageCount; i++)
                {
                    pages.Add(new TreePageViewModel(this.Document.Document.Media[0], this.Document.Document.Media[0].ValidationPages[i], this.Document));
                }

                this._pages = pages;
                // Follows the moved page to index + 1, clamped to the last page.
                this.Parent.SetCurrentPageIndex(Math.Min(index + 1, pages.Count - 1));
            }
        }
        catch (Exception e)
        {
            Log.Error(e, $"Error removing page {index} in document {this.Parent.DocumentIndexViewer - 1}");
            this.Parent.SendError("Message_Error_PageDeletion");
        }
        finally
        {
            this.Parent.SpinnerService?.Hide();
            this.Parent.StateHasChanged(ViewRegions.All);
        }
    }

    /// <summary>
    /// Deletes the selected page only after the user confirms. All work runs inside the
    /// confirmation callback.
    /// </summary>
    internal void RemovePage()
    {
        this.Parent.ModalService.ShowPopupConfirm(this.Parent.GetTranslation("Confirm_PageDelete_Title"), this.Parent.GetTranslation("Confirm_PageDelete_Message"), () =>
        {
            var mediaDest = this.document.Document.Media[0];
            mediaDest.IsZonesUpdated = true;
            var oldPage = this.SelectedPage;
            var index = oldPage.PageIndex;
            // A page without a position is ignored. This check comes before the spinner is shown.
            if (index == -1)
            {
                return;
            }

            this.Parent.SpinnerService.Show(this.Parent.GetTranslation("Message_Spinner_RemovingPage"), 500);
            try
            {
                // Regenerate PDF page
                oldPage.PdfPage = new Validator(null).UpdateDocumentPdf(mediaDest, index);

                // Remove page from the medium
                mediaDest.ValidationPages.Remove(oldPage.Page);

                // Move all the following pages indexes.
                foreach (var page in mediaDest.ValidationPages.Where(p => p.Index > index))
                {
                    // Closes the gap. Example: removing index 2 turns pages 3 and 4 into 2 and 3.
                    page.Index--;
                }

                // Clear results from the extraction results
                foreach (var result in this.document.Document.ExtractionResults.Results)
                {
                    foreach (var alternative in result.Alternatives.Where(p => p.Line != null))
                    {
                        // Alternatives on the deleted page lose their line.
                        if (alternative.MediaIndex == 0 && alternative.PageIndex == index)
                        {
                            alternative.Line = null;
                        }

                        // Rechecks Line, so alternatives cleared just above are not shifted.
                        // Example: removing page 2 moves an alternative on page 4 to page 3.
                        if (alternative.Line != null && alternative.PageIndex > index)
                        {
                            alternative.PageIndex = alternative.PageIndex - 1;
                        }
                    }
                }

                // Remove page in all ocr results too and put them again on disk
                this.Parent.LoadOcrResults(document.Document);
                foreach (var ocrResult in document.Document.Media[0].OcrResults)
                {
                    // The deleted OCR page is kept in StoredOcrPages before DeletePage drops it
                    // from each profile's result.
                    oldPage.StoredOcrPages.Add(ocrResult.ProfileId, ocrResult.Pages[index]);
                    ocrResult.DeletePage(index);
                }

                mediaDest.PageCount = mediaDest.ValidationPages.Count;

                // Simple solution, we drop all pages and create a new list of them to force view redraw
                this.Pages.Clear();
                var pages = new List<TreePageViewModel>();
                if (this.Settings != null)
                {
                    for (int i = 0; i < this.Document.Document.Media[0].PageCount; i++)
                    {
                        pages.Add(new TreePageViewModel(this.Document.Document.Media[0], this.Document.Document.Media[0].ValidationPages[i], this.Document));
                    }

                    this._pages = pages;
                    // Keeps the same position, so the following page becomes current. Example:
                    // deleting index 4 of 5 pages gives Math.Min(4, 3) = 3, the new last page.
                    this.Parent.SetCurrentPageIndex(Math.Min(index, pages.Count - 1));
                }
            }
            catch (Exception e)
            {
                Log.Error(e, $"Error removing page {index} in document {this.Parent.DocumentIndexViewer - 1}");
                this.Parent.SendError("Message_Error_PageDeletion");
            }
            finally
            {
                this.Parent.SpinnerService?.Hide();
                this.Parent.StateHasChanged(ViewRegions.All);
            }
        });
    }

    /// <summary>
    /// After confirmation, cuts the document before the selected page. The original keeps the
    /// earlier pages and a cloned document of type T gets the selected page and everything after
    /// it. The new document is inserted right after the original and becomes the current one.
    /// </summary>
    internal void SplitDocument<T>(bool clearFields)
        where T : TreeDocumentViewModel
    {
        this.Parent.ModalService.ShowPopupConfirm(this.Parent.GetTranslation("Confirm_SplitDocument_Title"), this.Parent.GetTranslation("Confirm_SplitDocument_Message"), async () =>
        {
            this.Parent.SpinnerService.Show(this.Parent.GetTranslation("Message_Spinner_SplittingDoc"), 500);
            // Uses the position in the wrapper list, not the page's stored PageIndex.
            var index = this.Pages.IndexOf(this._selectedPage);
            try
            {
                var parent = this.Parent;
                var doc = this.Document;

                // If the selected index is -1 (nothing selected) or zero (split the whole doc) we don't do anything.
                if (index <= 0)
                {
                    // Returning inside the try still runs the finally, so the spinner is hidden.
                    return;
                }

                // Copy the document
                var media = this.Document.Document.Media[0];
                // The clone gets a fresh id so both documents can coexist in the batch.
                var splitDoc = Common.ObjectCopier.Clone(doc.Document);
                splitDoc.DocumentId = Guid.NewGuid();
                var mediaDest = splitDoc.Media[0];
                new Validator(null).SplitDocumentPdf(this.Document.Document.Media[0], mediaDest, index);

                // Mark the zones as updated, otherwise we would redo the ocr and lose the ocr on the doc split
                mediaDest.IsZonesUpdated = true;

                // Split the ocr results and save them in two files
                mediaDest.OcrResultsExportFile = Path.Combine(Path.GetDirectoryName(media.OcrResultsExportFile), Guid.NewGuid().ToString());
                this.Parent.CopyFileWithRetry(media.OcrResultsExportFile, mediaDest.OcrResultsExportFile);
                parent.LoadOcrResults(doc.Document);
                foreach (var ocrResult in media.OcrResults)
                {
                    // Deletes from the end so each deletion does not shift the indexes still to be
                    // visited. This leaves pages 0 to index - 1 in the original.
                    for (int j = ocrResult.Pages.Count - 1; j >= index; j--)
                    {
                        ocrResult.DeletePage(j);
                    }
                }

                // Saves to the export path with ".tmp" appended, unless the path already ends with
                // it.
                this.Parent.SerializeOcrResultsWithRetry($"{media.OcrResultsExportFile}{(media.OcrResultsExportFile.EndsWith(".tmp") ? string.Empty : ".tmp")}", media.OcrResults, ((DocumentProcessState)parent.DocProcess).ProcessId);
                parent.LoadOcrResults(splitDoc);
                foreach (var ocrResult in mediaDest.OcrResults)
                {
                    // The copy drops the first index pages. Example: with 5 pages split at 2, it
                    // deletes page 1 and then page 0 and keeps the old pages 2 to 4 as 0 to 2.
                    for (int j = index - 1; j >= 0; j--)
                    {
                        ocrResult.DeletePage(j);
                    }
                }

                this.Parent.SerializeOcrResultsWithRetry($"{mediaDest.OcrResultsExportFile}{(mediaDest.OcrResultsExportFile.EndsWith(".tmp") ? string.Empty : ".tmp")}", mediaDest.OcrResults, ((DocumentProcessState)parent.DocProcess).ProcessId);

                // We remove the pages from the main doc and remove the ones before from the new doc.
                media.ValidationPages.RemoveAll(p => p.Index >= index);
                mediaDest.ValidationPages.RemoveAll(p => p.Index < index);
                // Rebases the kept pages so the new document starts at 0.
                foreach (var page in mediaDest.ValidationPages)
                {
                    page.Index = page.Index - index;
                }

                foreach (var result in doc.Document.ExtractionResults.Results)
                {
                    foreach (var alternative in result.Alternatives.Where(p => p.Line != null))
                    {
                        // In the original, lines on pages moved to the new document are cleared.
                        if (alternative.MediaIndex == 0 && alternative.PageIndex >= index)
                        {
                            alternative.Line = null;
                        }
                    }
                }

                foreach (var result in splitDoc.ExtractionResults.Results)
                {
                    foreach (var alternative in result.Alternatives.Where(p => p.Line != null))
                    {
                        // In the copy, lines on pages left in the original are cleared and parked
                        // on page 0. Because index is at least 1, the second check cannot also
                        // match them.
                        if (alternative.MediaIndex == 0 && alternative.PageIndex < index)
                        {
                            alternative.Line = null;
                            alternative.PageIndex = 0;
                        }

                        if (alternative.MediaIndex == 0 && alternative.PageIndex >= index)
                        {
                            // Example: splitting at 2, an alternative on page 3 becomes page 1 in
                            // the new document.
                            alternative.PageIndex -= index;
                        }
                    }
                }

                // When asked, each field of the new document keeps only a blanked first
                // alternative. A valid rule result is reset to false, and the field is marked
                // modified unless it always counts as valid.
                if (clearFields)
                {
                    // Clear all extractions and page associations.
                    foreach (var result in splitDoc.ExtractionResults.Results)
                    {
                        var firstAlternative = result.Alternatives.FirstOrDefault();
                        result.Alternatives.Clear();
                        if (firstAlternative != null)
                        {
                            result.Alternatives.Add(firstAlternative);
                            firstAlternative.Value = string.Empty;
                            firstAlternative.DisplayValue = string.Empty;
                            firstAlternative.DescriptionValue = string.Empty;
                            if (firstAlternative.IsValidationRuleValid.GetValueOrDefault())
                            {
                                firstAlternative.IsValidationRuleValid = false;
                            }
                        }

                        if (!result.IsValidationAlwaysValid)
                        {
                            result.IsValidationModified = true;
                        }
                    }
                }

                media.PageCount = media.ValidationPages.Count;
                mediaDest.PageCount = mediaDest.ValidationPages.Count;

                // Finally, we add a new document to the collection with the new split doc
                var settings = this.Settings;
                // Validation and doc review parents provide their own Settings, which replace this
                // view model's settings for the new document.
                if (parent is ValidationBatchViewModel valBatchViewModel)
                {
                    // If we are indeed in a validation page, we get the profile's settings instead of the pre vlidation's ones
                    settings = valBatchViewModel.Settings;
                }

                if (parent is DocReviewBatchViewModel docReviewBatchViewModel)
                {
                    // If we are indeed in a doc review page, we get the profile's settings instead of the pre vlidation's ones
                    settings = docReviewBatchViewModel.Settings;
                }

                // T must have a public constructor taking (document, parent, process, settings).
                // Otherwise Activator throws and the catch below reports the failure.
                var newDoc = Activator.CreateInstance(typeof(T), splitDoc, parent, parent.DocProcess, settings) as T;

                parent.Documents.Insert(parent.Documents.IndexOf(doc) + 1, newDoc);

                // Obviously, we select the new split document and not the old one, I forgot about this...
                parent.CurrentDocumentViewer = parent.Documents.First(p => p?.Document == splitDoc);

                // Call the script hook
                parent.ScriptEventHelper.ProcessAfterDocumentSplit(splitDoc, doc.Document, this.Settings.Name, clearFields);
            }
            catch (Exception e)
            {
                Log.Error(e, $"Error splitting document {this.Parent.DocumentIndexViewer - 1} at page {index}");
                this.Parent.SendError("Message_Error_SplitDocument");
            }
            finally
            {
                // Unlike the page edits, no redraw is requested here.
                this.Parent.SpinnerService?.Hide();
            }
        });
    }

    /// <summary>
    /// Standard dispose pattern. The finalizer is suppressed because all cleanup happens here.
    /// </summary>
    public void Dispose()
    {
        this.Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        // A second call does nothing.
        if (this._isDisposed)
        {
            return;
        }

        if (disposing)
        {
            // Setting null does not reload pages, because the Document setter only loads for
            // non-null values.
            this.Document = null;
            this.Settings = null;
            this.Parent = null;
            // Each page wrapper is disposed before the list is emptied.
            this._pages?.ForEach(p =>
            {
                p.Dispose();
            });
            this._pages?.Clear();
        }

        this._isDisposed = true;
    }
}
