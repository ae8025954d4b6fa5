/*
 * Keeps the page list for the first medium of one tree document and lets the validation view
 * select pages, delete a page or split the document in two. Pages is rebuilt from
 * Media[0].ValidationPages whenever the Document setter gets a different non-null document. A
 * selection change flags the pages, reports the index to Parent and redraws every view region.
 * RemovePage and SplitDocument act only after the user confirms a popup; they then renumber page
 * indexes, detach extraction alternatives that point at dropped or moved pages, trim OCR results
 * and rebuild the page models.
 */
using Brateria.Enterprise.Activities.Validation;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.ValidationPreview.Data.Validation.StructureViewModels;
using Serilog;
using System.Runtime.ConstrainedExecution;

namespace Brateria.Enterprise.ValidationPreview.Data.Validation.PagesViewModels;

/// <summary>
/// Owns the TreePageViewModel objects it creates and disposes them in Dispose(bool).
/// </summary>
public class PagesViewModel : IDisposable
{
    internal TreeDocumentViewModel document;

    private TreePageViewModel _selectedPage;
    /// <summary>
    /// Pager position, computed from the selected index and ItemsPerPage.
    /// </summary>
    private int                _pagerIndex;
    private List<TreePageViewModel> _pages;
    private bool _isDisposed;


    /// <summary>
    /// SelectedPageIndex divides by this value, so it must not be zero.
    /// </summary>
    public int ItemsPerPage { get; set; } = 8;
    /// <summary>
    /// Document is assigned after Settings and Parent, so the LoadPages call from its setter loads
    /// the pages and selects the first.
    /// </summary>
    public PagesViewModel(TreeDocumentViewModel doc, SettingsProfile settings, BaseBatchViewModel parent)
    {
        Settings = settings;
        Parent   = parent;
        Document = doc;
    }

    internal BaseBatchViewModel Parent { get; set; }
    public TreeDocumentViewModel Document
    {
        get => document;
        set
        {
            // Assigning the same document does nothing, so the selection is kept; assigning null
            // keeps the old page list.
            if (document != value)
            {
                document = value;
                if (document != null)
                {
                    LoadPages();
                }
            }
        }
    }
    public SettingsProfile Settings { get; set; }

    /// <summary>
    /// Write-only: selects the page at the given position and moves the pager to the block holding
    /// it. Example: with 8 items per page, index 10 gives 10 / 8 + 1 = 2. An index outside Pages
    /// throws from the list indexer.
    /// </summary>
    public int SelectedPageIndex
    {
        set
        {
            if (value != Pages.IndexOf(_selectedPage))
            {
                SelectedPage = Pages[value];
            }
            // Writes the field directly rather than through PagerIndex, so no extra redraw is
            // triggered here.
            _pagerIndex = value / ItemsPerPage + 1;
        }
    }
    public TreePageViewModel SelectedPage
    {
        get => _selectedPage;
        set
        {
            // Choosing the same page again returns early, with no parent notification and no
            // redraw.
            if (_selectedPage == value)
            {
                return;
            }
            // Every flag is cleared first, so only the new value ends up marked as selected.
            foreach (var page in Pages)
            {
                page.IsSelected = false;
            }
            if (value != null)
            {
                value.IsSelected = true;
            }
            _selectedPage = value;
            // A null selection reports -1, since IndexOf finds nothing.
            Parent.SetCurrentPageIndex(Pages.IndexOf(_selectedPage));
            Parent.StateHasChanged(ViewRegions.All);
        }
    }

    public int PagerIndex
    {
        get => _pagerIndex;
        set
        {
            if (_pagerIndex != value)
            {
                _pagerIndex = value;
                Parent.StateHasChanged(ViewRegions.All);
            }
        }
    }
    /// <summary>
    /// Created on first use, so callers before LoadPages get an empty list rather than null.
    /// </summary>
    internal List<TreePageViewModel> Pages
    {
        get
        {
            if (_pages == null)
            {
                _pages = new List<TreePageViewModel>();
            }
            return _pages;
        }
    }

    /// <summary>
    /// Builds one page model per page of the first medium, in ValidationPages order, then selects
    /// the first. Without Settings the list stays empty and the selection is unchanged. With a page
    /// count of zero, First throws on the empty list.
    /// </summary>
    public void LoadPages()
    {
        Pages.Clear();
        var items = new List<TreePageViewModel>();

        if (Settings != null)
        {
            // Pages are read from ValidationPages by position, so PageCount must not exceed its
            // count.
            for (var i = 0; i < Document.Document.Media[0].PageCount; i++)
            {
                items.Add(new TreePageViewModel(Document.Document.Media[0], Document.Document.Media[0].ValidationPages[i], Document));
            }
            // Replaces the backing list instead of refilling the one cleared above.
            _pages       = items;
            SelectedPage = items.First();
        }
    }

    /// <summary>
    /// After confirmation, deletes the selected page of the first medium. The PDF is updated first,
    /// then later pages shift down one index: deleting index 2 turns page 4 into page 3.
    /// </summary>
    internal void RemovePage()
    {
        Parent.ModalService.ShowPopupConfirm(Parent.GetTranslation("Confirm_PageDelete_Title"), Parent.GetTranslation("Confirm_PageDelete_Message"), () =>
        {
            var medium = document.Document.Media[0];
            medium.IsZonesUpdated = true;

            var page  = SelectedPage;
            // Captured before any renumbering; every later shift and OCR lookup uses this value.
            var index = page.PageIndex;

            try
            {
                page.PdfPage = new Validator(null).UpdateDocumentPdf(medium, index);
                medium.ValidationPages.Remove(page.Page);

                foreach (var p in medium.ValidationPages.Where(p => p.Index > index))
                {
                    p.Index--;
                }

                foreach (var extractionResult in document.Document.ExtractionResults.Results)
                {
                    foreach (var alt in extractionResult.Alternatives.Where(p => p.Line != null))
                    {
                        // Alternatives on the deleted page lose their line and are then skipped by
                        // the shift test. Only the clearing test checks MediaIndex 0; the shift
                        // applies to any alternative with a later page index.
                        if ((alt.MediaIndex == 0) && (alt.PageIndex == index))
                        {
                            alt.Line = null;
                        }
                        if (alt.Line != null && alt.PageIndex > index)
                        {
                            alt.PageIndex -= 1;
                        }
                    }
                }

                // Reloads OCR results before trimming, so each profile's page list still holds the
                // deleted page.
                Parent.LoadOcrResults(document.Document);

                foreach (var result in document.Document.Media[0].OcrResults)
                {
                    // The deleted page's OCR data is kept in the removed page model, keyed by
                    // profile id, before DeletePage drops it.
                    page.StoredOcrPages.Add(result.ProfileId, result.Pages[index]);
                    result.DeletePage(index);
                }

                // The count follows the shortened ValidationPages, so the rebuild loop below stays
                // in range.
                medium.PageCount = medium.ValidationPages.Count;

                // Rebuilds the models like LoadPages but leaves SelectedPage alone; the parent
                // index is clamped to the last page, so deleting index 4 of 5 pages reports index
                // 3.
                Pages.Clear();
                var items = new List<TreePageViewModel>();

                if (Settings != null)
                {
                    for (var i = 0; i < Document.Document.Media[0].PageCount; i++)
                    {
                        items.Add(new TreePageViewModel(Document.Document.Media[0], Document.Document.Media[0].ValidationPages[i], Document));
                    }
                    _pages = items;

                    Parent.SetCurrentPageIndex(Math.Min(index, items.Count - 1));
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and reported by translation key; steps applied before the
                // exception are not rolled back.
                Log.Error(ex, $"Error removing page {index} in document {Parent.DocumentIndexViewer - 1}");
                Parent.SendError("Message_Error_PageDeletion");
            }
        }, true);
    }


    /// <summary>
    /// After confirmation, cuts the document before the selected page: the original keeps the
    /// earlier pages and a deep copy with a new id keeps the rest. T is built for the copy through
    /// a constructor taking the document, batch view, process and settings.
    /// </summary>
    internal void SplitDocument<T>(bool clearFields) where T: TreeDocumentViewModel
    {
        Parent.ModalService.ShowPopupConfirm(Parent.GetTranslation("Confirm_SplitDocument_Title"), Parent.GetTranslation("Confirm_SplitDocument_Message"), () =>
        {
            var batchView = Parent;
            var docView   = Document;
            var index     = Pages.IndexOf(_selectedPage);
            // Selecting the first page, or none (index -1), leaves nothing to split.
            if (index <= 0)
            {
                return;
            }

            var medium = Document.Document.Media[0];

            try
            {
                  // clone doc first
                  var splitDoc = ObjectCopier.Clone(Document.Document);
                  splitDoc.DocumentId = Guid.NewGuid();
                  var newMedium = splitDoc.Media[0];

                  // The PDF split runs on the untrimmed media, before any page or OCR trimming.
                  new Validator(null).SplitDocumentPdf(Document.Document.Media[0], newMedium, index);
                  newMedium.IsZonesUpdated = true;

                  // The copy gets its own OCR export file, with a fresh name in the same folder,
                  // filled from the original file.
                  newMedium.OcrResultsExportFile = Path.Combine(Path.GetDirectoryName(medium.OcrResultsExportFile), Guid.NewGuid().ToString());
                  // we can't use Hardlink as we don't want to share the same list object
                  File.Copy(medium.OcrResultsExportFile, newMedium.OcrResultsExportFile);
                  
                  batchView.LoadOcrResults(Document.Document);

                  foreach (var result in medium.OcrResults)
                  {
                      // The original keeps OCR pages 0 to index-1. Deleting from the end keeps
                      // lower positions stable: 5 pages split at 2 deletes 4, then 3, then 2.
                      for (var i = result.Pages.Count - 1; i >= index; i--)
                      {
                          result.DeletePage(i);
                      }
                  }
                  // Results are written to a .tmp path; the suffix is added only when it is
                  // missing.
                  Crypto.SerializeOcrResults(medium.OcrResultsExportFile + (medium.OcrResultsExportFile.EndsWith(".tmp") ? "" : ".tmp"), medium.OcrResults, batchView.DocProcess.ProcessId);

                  batchView.LoadOcrResults(splitDoc);
                  foreach (var result in newMedium.OcrResults)
                  {
                      // The copy drops OCR pages index-1 down to 0, so its remaining pages start
                      // at position 0.
                      for (var i = index - 1; i >= 0; i--)
                      {
                          result.DeletePage(i);
                      }
                  }
                  Crypto.SerializeOcrResults(newMedium.OcrResultsExportFile + (newMedium.OcrResultsExportFile.EndsWith(".tmp") ? "" : ".tmp"), newMedium.OcrResults, batchView.DocProcess.ProcessId);

                  medium.ValidationPages.RemoveAll(p => p.Index >= index);
                  newMedium.ValidationPages.RemoveAll(p => p.Index < index);

                  foreach (var p in newMedium.ValidationPages)
                  {
                      // Renumbers the copy's pages from zero: with split index 2, page 3 becomes
                      // 1.
                      p.Index = p.Index - index;
                  }

                  foreach (var extractionResult in Document.Document.ExtractionResults.Results)
                  {
                      foreach (var alt in extractionResult.Alternatives.Where(p => p.Line != null))
                      {
                          // In the original, alternatives on moved pages lose their line but keep
                          // their page index.
                          if ((alt.MediaIndex == 0) && (alt.PageIndex >= index))
                          {
                              alt.Line = null;
                          }
                      }
                  }

                  foreach (var extractionResult in splitDoc.ExtractionResults.Results)
                  {
                      foreach (var alt in extractionResult.Alternatives.Where(p => p.Line != null))
                      {
                          // In the copy, alternatives on pages that stayed behind are detached and
                          // reset to page 0; later ones move down by the split index.
                          if ((alt.MediaIndex == 0) && (alt.PageIndex < index))
                          {
                              alt.Line = null;
                              alt.PageIndex = 0;
                          }
                          if ((alt.MediaIndex == 0) && (alt.PageIndex >= index))
                          {
                              alt.PageIndex = alt.PageIndex - index;
                          }
                      }
                  }

                  // if we have to clear the fields for the split document ...
                  if (clearFields)
                  {
                      // iterate through the extraction fields
                      foreach (var extractionResult in splitDoc.ExtractionResults.Results)
                      {
                          // and clear all values for the fields except of the first alternative
                          var first = extractionResult.Alternatives.FirstOrDefault();
                          // Only the first alternative survives, with blanked values; a true rule
                          // flag becomes false, while a false or null flag is left as is.
                          extractionResult.Alternatives.Clear();
                          if (first != null)
                          {
                              extractionResult.Alternatives.Add(first);
                              first.Value = "";
                              first.DisplayValue = "";
                              first.DescriptionValue = "";
                              if (first.IsValidationRuleValid == true)
                              {
                                  first.IsValidationRuleValid = false;
                              }
                          }
                          // Fields not marked always valid are flagged as modified.
                          if (!extractionResult.IsValidationAlwaysValid)
                          {
                              extractionResult.IsValidationModified = true;
                          }
                      }
                  }

                  medium.PageCount = medium.ValidationPages.Count;
                  newMedium.PageCount = newMedium.ValidationPages.Count;

                  // Activator picks the constructor of T that matches these four arguments; the
                  // cast yields null if the created object is not a T.
                  var newDocViewModel = Activator.CreateInstance(typeof(T), new object[] { splitDoc, batchView, batchView.DocProcess, Settings }) as T;
                  // The new view model is placed right after the original and then becomes the
                  // current viewer.
                  Parent.Documents.Insert(Parent.Documents.IndexOf(Document) + 1, newDocViewModel);

                  batchView.CurrentDocumentViewer = batchView.Documents.First(p => p != null && p.Document == splitDoc);

                  batchView.ScriptEventHelper.ProcessAfterDocumentSplit(splitDoc, Document.Document, Settings.Name, clearFields);
              }
            catch (Exception ex)
            {
                Log.Error(ex, $"Error splitting document {Parent.DocumentIndexViewer - 1} at page {index}");
                Parent.SendError("Message_Error_SplitDocument");
            }
        }, true);
    }


    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
    /// <summary>
    /// Setting Document to null does not reload pages, since the setter loads only for non-null
    /// values; the pages are then disposed and the list cleared.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (_isDisposed)
        {
            return;
        }
        if (disposing)
        {
            Document = null;
            Settings = null;
            Parent   = null;
            _pages?.ForEach(p => p?.Dispose());
            _pages?.Clear();
        }
        _isDisposed = true;
    }
}
