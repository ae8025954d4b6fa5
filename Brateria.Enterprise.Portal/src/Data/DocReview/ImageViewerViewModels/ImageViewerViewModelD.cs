/*
 * Keeps the viewer state for one workflow document: the shown medium and page, that page's image
 * as a base64 data URL with its pixel size, and the overlay zones built from field extraction
 * alternatives. Choosing a medium resets the page to -1 without loading anything. Setting
 * PageIndex then reads the image file, records its width and height and rebuilds the zones, which
 * scale page fractions by those pixels. Changing the active field can jump to the page of its
 * alternative. Redraws are requested through the parent's StateHasChanged with the region that
 * changed, and GetZoneFromRect turns a drawn rectangle or a click into OCR words.
 */
using Brateria.Components;
using Brateria.Enterprise.Activities.DocReview.Settings;
using Brateria.Enterprise.Activities.Inventory;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Portal.Data.Validation.ImageViewerViewModels;
using Brateria.Enterprise.Core.Exceptions;
using Brateria.Enterprise.Portal.Data.Validation.FieldsViewModels;
using Brateria.Enterprise.Processing.Contracts;
using Brateria.Enterprise.Structures;
using Serilog;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Brateria.Enterprise.Portal.Data.DocReview.ImageViewerViewModels
{
    public class ImageViewerViewModelD : IDisposable, IImageViewerViewModelBase
    {       
        public ImageViewerViewModelD(WorkflowDocument doc, DocReviewSettings settings, DocReviewBatchViewModel parent)
        {
            Document = doc;
            Settings = settings;
            Parent = parent;
        }

        internal DocReviewBatchViewModel Parent { get; set; }        
        private WorkflowDocument _document;
        public ZoomingModes ZoomingMode { get; set; } = ZoomingModes.PageWhole;
        public WorkflowDocument Document
        {
            get
            {
                return _document;
            }

            set
            {             
                if (_document != value)
                {
                    // Swapping the document drops the old document's zones; new ones appear only
                    // after the next UpdateZoneSelectionZones.
                    _document = value;                    
                    _zones?.Clear();
                }
            }
        }

        /// <summary>
        /// Pixel size of the loaded page image, read from the file header when a page loads. It
        /// stays 0 until then, and a zero width stops UpdateZoneSelectionZones from building zones.
        /// </summary>
        public int ImageWidth { get; set; }
        public int ImageHeight { get; set; }
        public DocReviewSettings Settings { get; set; }

        private List<SelectionZoneD> _zones;
        /// <summary>
        /// Created on first read, so callers never get null; rebuilds clear and refill this same
        /// list instance.
        /// </summary>
        public List<SelectionZoneD> Zones
        {
            get
            {
                if (_zones == null)
                {
                    _zones = new List<SelectionZoneD>();
                }
                return _zones;
            }
        }

        /// <summary>
        /// Rebuilds the zones for the shown page and medium. Each other field's alternatives that
        /// have a line on this page and medium become plain zones, and the active field's matching
        /// alternatives are added last with IsSelected set. Fields whose Field is null are skipped.
        /// </summary>
        public void UpdateZoneSelectionZones()
        {         
            var bv = Parent;            
            _zones?.Clear();
            // Zones scale fractions by the image size, so nothing is built before a page image is
            // loaded; the list then stays empty while the redraw request below still runs.
            if (ImageWidth != 0)
            {                
                // The active field is left out here so that its zones appear only once, in the
                // selected set added below.
                foreach (var item in bv.FieldsViewModel.Fields.Where(p => p.Field != null && p != Field))
                {
                    item.Field.ExtractionResult.Alternatives.Where(p =>
                        p.Line != null &&
                        p.PageIndex == PageIndex &&
                        p.MediaIndex == CurrentMediaIndex
                        ).ToList().ForEach(p =>
                            {
                                Zones.Add(new SelectionZoneD(ImageWidth, ImageHeight, p,item.Field.ExtractionResult));
                            }
                        );
                }

                

                var curField = Field;
                // Without an active field only the other fields' zones are kept.
                if (null == curField)
                    return;

                curField.Field.ExtractionResult.Alternatives.Where(p =>
                        p.Line != null &&
                        p.PageIndex == PageIndex &&
                        p.MediaIndex == CurrentMediaIndex
                        ).ToList().ForEach(p =>
                            {
                                Zones.Add(new SelectionZoneD(ImageWidth, ImageHeight, p, Field.Field.ExtractionResult) { IsSelected = true });
                            }
                        );
            }
            Parent.StateHasChanged?.Invoke(ViewRegions.Zones);
        }

        private FieldBaseViewModel _field;
        public FieldBaseViewModel Field
        {
            get
            {
                return _field;
            }
            set
            {
                if (_field != value)
                {
                    // The backing field is set before CurrentAlternative is read, because that
                    // property is derived from Field.
                    _field = value;
                    if (CurrentAlternative is not null && CurrentAlternative.Line is not null)
                    {
                        // If this differs from the shown page, assigning it loads that page, which
                        // already rebuilds the zones. The call below rebuilds them for the new
                        // field in every case.
                        PageIndex = CurrentAlternative.PageIndex;
                    }
                    UpdateZoneSelectionZones();
                }
            }
        }

        private Medium _currentMedium;
        public Medium CurrentMedium
        {
            get { return _currentMedium; }
            set
            {
                // CurrentMediaIndex is refreshed before the equality check, so it follows the
                // medium even when the same one is set again. A medium missing from Document.Media
                // gives -1 from IndexOf, and null gives 0.
                CurrentMediaIndex = value == null? 0 : Document.Media.IndexOf(value);
                if (_currentMedium == null || !_currentMedium.Equals(value))
                {
                    _currentMedium = value;
                    // The backing field is written directly, so no image loads here. Meanwhile
                    // CurrentImage and CurrentValidationPage return null. Because -1 differs from
                    // any real page, the next PageIndex assignment (for example PageFirst setting
                    // 0) passes the change check and loads the page.
                    _pageIndex = -1;                    
                    // Clearing the medium skips the rebuild, so the previous medium's zones stay
                    // until the next rebuild.
                    if (_currentMedium is not null )
                    {
                        UpdateZoneSelectionZones();                        
                    }
                }
            }
        }

        /// <summary>
        /// Index of the shown medium in Document.Media; alternatives are matched against it by
        /// MediaIndex when zones are built.
        /// </summary>
        private int CurrentMediaIndex { get; set; }

        public string CurrentImage
        {
            get
            {
                // Maps the stored page path from the session working folder to the grandparent of
                // the folder that holds the external object. For .../a/b/c/obj.ext that is .../a.
                // The replace ignores case, and the rest of the path keeps its case.
                var workingFolder = Directory.GetParent(Parent.CurrentExternalObjectPath).Parent.Parent.FullName;
                if (_currentMedium is null || PageIndex < 0) {
                    return null;
                }
                
                // First throws when no validation page has Index equal to PageIndex; the PageIndex
                // setter, which opens this path, catches and logs that.
                return CurrentMedium.ValidationPages.First(p => p.Index == PageIndex).FileName
                    .Replace(Parent.DocProcess.SessionWorkingFolder, workingFolder, StringComparison.OrdinalIgnoreCase);
            }
        }

        private string _currentImageBase64;
        public string CurrentImageBase64
        {
            get
            {
                return _currentImageBase64;
            }
            set
            {
                // Every assignment, including the same value or null, asks the parent to redraw
                // the image region.
                _currentImageBase64 = value;
                Parent?.StateHasChanged?.Invoke(ViewRegions.Image);
            }
        }
        /// <summary>
        /// Unlike CurrentImage this uses FirstOrDefault, so a page index with no matching page
        /// yields null instead of an exception.
        /// </summary>
        public ValidationPage CurrentValidationPage =>
            _currentMedium is null || PageIndex < 0
            ? null
            : CurrentMedium.ValidationPages.FirstOrDefault(p => p.Index == PageIndex);

        private bool _isMousePanning;
        public bool IsMousePanning
        {
            get
            {
                return _isMousePanning;
            }
            set
            { 
                // Panning and selection are kept opposite. This setter flips IsMouseSelection,
                // whose setter then assigns this property the value already stored, so the
                // inequality guard stops the recursion. One change therefore raises two Zones
                // redraw requests.
                if (_isMousePanning != value)
                {
                    _isMousePanning = value;
                    IsMouseSelection = !value;
                    Parent.StateHasChanged?.Invoke(ViewRegions.Zones);
                }
            }
        }

        /// <summary>
        /// Mirror of IsMousePanning. It starts true, so the viewer opens in selection mode with
        /// panning off.
        /// </summary>
        private bool _isMouseSelection = true;
        public bool IsMouseSelection
        {
            get
            {
                return _isMouseSelection;
            }
            set
            {
                if (_isMouseSelection != value)
                {
                    _isMouseSelection = value;
                    IsMousePanning = !value;
                    Parent.StateHasChanged?.Invoke(ViewRegions.Zones);
                }
            }
        }

        bool _isShowAllZones = true;
        /// <summary>
        /// Maps a drawn rectangle, or a click when width or height is zero, to OCR words of the
        /// shown page. Coordinates are compared directly with the word boxes, so they must use the
        /// same units. It returns the words as a new line and whether they lie at more than one
        /// vertical position, or (null, false) when nothing matches or an error occurs.
        /// </summary>
        internal (OcrLine line, bool isMultiZone) GetZoneFromRect(double x1, double y1, double x2, double y2)
        {

            Parent.LogDebug("Start GetZoneFromRext");            
            // An OCR result with a non-empty ProfileId is preferred; any OCR result is the
            // fallback.
            var res = CurrentMedium.OcrResults?.FirstOrDefault(p => p.ResultType == RecogResultTypes.Ocr && p.ProfileId != Guid.Empty);
            if (res == null)
            {
                res = CurrentMedium.OcrResults?.FirstOrDefault(p => p.ResultType == RecogResultTypes.Ocr);
            }
            if (res != null)
            {
                try
                {
                    var pages = res.Pages.FirstOrDefault(p => p.PageIndex == PageIndex);
                    if (pages != null)
                    {
                        var line = new OcrLine();
                        // Degenerate rectangle: the first word whose box contains the point (x1,
                        // y1), edges included. A point inside a removed zone yields no word, even
                        // when a word is there.
                        if (x2 == x1 || y2 == y1)
                        {
                            var word = pages.Words.FirstOrDefault(p => p.Left <= x1
                            && p.Left + p.Width >= x1
                            && p.Top <= y1
                            && p.Top + p.Height >= y1);
                            if (word != null)
                            {
                                if (Document.RemovedZones is null || !Document.RemovedZones.Any(p => p.Left <= x1
                                                               && p.Left + p.Width >= x1
                                                               && p.Top <= y1
                                                               && p.Top + p.Height >= y1))
                                {
                                    line.Words.Add(word);
                                    return (line, false);
                                }
                                else
                                {
                                    return (null, false);
                                }
                            }
                        }
                        else if (x2 > x1 && y2 > y1)
                        {
                            var words = pages.Words.Where(p => p.Left + p.Width >= x1
                                        && p.Left <= x2
                                        && p.Top + p.Height >= y1
                                        && p.Top <= y2);

                            foreach (var item in words)
                            {
                                // A word is dropped when its top-left corner lies inside a removed
                                // zone; the rest of its box is not checked.
                                if (Document.RemovedZones is null || !Document.RemovedZones.Any(p => p.Left <= item.Left
                                                               && p.Left + p.Width >= item.Left
                                                               && p.Top <= item.Top
                                                               && p.Top + p.Height >= item.Top))
                                {
                                    line.Words.Add(item);
                                }
                            }
                        }

                        // isMultiZone is true when any word's Top or Bottom differs from the first
                        // word's. Example: two words with Top 0.10 and Bottom 0.12 plus one with
                        // Top 0.20 give true, while all three at Top 0.10 and Bottom 0.12 give
                        // false.
                        if (line.Words.Any())
                        {
                            var top = line.Words[0].Top;
                            var bottom = line.Words[0].Bottom;
                            if (line.Words.Any(p => p.Top != top || p.Bottom != bottom))
                            {
                                return (line, true);
                            }
                            else
                            {
                                return (line, false);
                            }
                        }
                    }
                    Parent.LogDebug("End GetZoneFromRect");
                }
                catch (Exception ex)
                {
                    // Failures are logged and reported to the user through the parent as a general
                    // error, then the method falls through to (null, false).
                    Log.Error(ex, "Words not collected from the OCRresults");
                    Parent.SendError("Message_Error_GeneralError", null, "");
                }
            }
            return (null, false);
        }

        public bool IsShowAllZones
        {
            get { return _isShowAllZones; }
            set
            {
                // Every assignment rebuilds the zones, even when the value is unchanged.
                _isShowAllZones = value;
                UpdateZoneSelectionZones();
            }
        }

        #region Pages and bitmaps
        public int PageCount
        {
            get
            {
                // Zero without a medium, which makes PageLast set -1.
                return (CurrentMedium is not null)? CurrentMedium.ValidationPages.Count : 0;
            }
        }

        /// <summary>
        /// Parses 1-based text from the page box. For example, "3" with 5 pages sets PageIndex 2.
        /// Text that is not a number, null input and numbers outside 1..PageCount are ignored
        /// silently.
        /// </summary>
        internal void SetPageIndexViewer(object s)
        {
            try
            {
                var newInt = int.Parse(s.ToString());
                if (newInt > 0 && newInt <= PageCount)
                {
                    PageIndexViewer = newInt;
                }
            }
            catch (Exception)
            {
                //ignored
            }
        }

        /// <summary>
        /// 1-based page number for display over the 0-based PageIndex.
        /// </summary>
        public int PageIndexViewer
        {
            get { return PageIndex + 1; } 
            set  {  PageIndex =  value-1;}
        }

        public string PageIndexViewerString { get { return PageIndexViewer.ToString(); } }
        
        private int _pageIndex;
        public int PageIndex {
            get { return _pageIndex; }
            set {
                // Without a medium the value is not stored; only the zones are rebuilt.
                if (CurrentMedium is null)
                {
                    UpdateZoneSelectionZones();
                    return;
                }
                if(PageIndex != value)
                {
                    if (value <= PageCount)
                    {
                        _pageIndex = value;
                        // Negative values are stored but load nothing; -1 means no page is shown.
                        if (_pageIndex <  0)
                        {
                            return;
                        }
                        else
                        {
                            Parent.LogDebug("Set PageIndex, load image {@pageindex}", new { pageindex = _pageIndex });
                            // Keeps the page list's selection in step with the viewer.
                            Parent.PagesViewModel.SelectedPageIndex = _pageIndex;
                            try
                            {                      
                                // SKCodec reads the image header here to get width and height. The
                                // size is set before the zone rebuild so that zones scale to the
                                // new page.
                                using var skiStream = File.OpenRead(CurrentImage);
                                using var skiData = SKCodec.Create(skiStream);
                                ImageWidth = skiData.Info.Width;
                                ImageHeight = skiData.Info.Height;

                                // The file is then read again in full and embedded as a data URL;
                                // the prefix names JPEG whatever the file's format.
                                byte[] imageArray = File.ReadAllBytes(CurrentImage);
                                CurrentImageBase64 = "data:image/jpg;base64," + Convert.ToBase64String(imageArray);
                                UpdateZoneSelectionZones();
                                Parent.LogDebug("PageIndex set");
                            }
                            catch (Exception ex)
                            {                                
                                // On failure _pageIndex keeps the new value, while the image, and
                                // possibly its size and the zones, remain those of the previous
                                // page.
                                Log.Error(ex, "Could not load image {pageIndex}", _pageIndex);
                            }
                        }
                    }
                }
            }
        }

        internal void PagePrev()
        {
            // Stops at the first page instead of wrapping.
            if (PageIndex > 0)
            {
                PageIndex--;
            }
        }

        internal void PageFirst()
        {
            PageIndex = 0;
        }

        internal void PageLast()
        {
            // With no pages this sets -1, which shows nothing.
            PageIndex = PageCount - 1;
        }

        internal void PageNext()
        {
            // Stops at the last page instead of wrapping.
            if (PageIndex < (PageCount - 1))
            {
                PageIndex++;
            }
        }

        public bool PageDeleteVisibility {
            get { return true; } }

        public bool IsPageDeleteFlagged
        {
            get
            {
                return CurrentValidationPage?.IsFlaggedDeletion ?? false;
            }
            set
            {
                // Needs a current validation page. The flag only marks the page, and the overlay
                // region is redrawn to show it.
                CurrentValidationPage.IsFlaggedDeletion = value;
                Parent.StateHasChanged(ViewRegions.ImageOverlay);
            }
        }

        public bool IsPageEditable
        {
            get
            {
                return !IsPageDeleteFlagged;
            }
        }

        public bool CanDeletePage
        {
            get
            {
                // Pages can be flagged only in a single-medium document whose current medium is a
                // PDF by extension, ignoring case. The count keeps at least one unflagged page,
                // while a flagged page can still be unflagged. Example: with 3 pages and 2
                // flagged, one page is unflagged, so this is true only while a flagged page is
                // shown.
                if (Document is not null
                    && Document.Media.Count == 1
                    && _currentMedium is not null
                    && (CurrentMedium.ValidationPages.Count(q => !q.IsFlaggedDeletion) > 1
                            || IsPageDeleteFlagged))
                    return System.IO.Path.GetExtension(_currentMedium.FileName).Equals(".pdf", StringComparison.InvariantCultureIgnoreCase);
                return false;
            }
        }

        public bool ImageOverlayVisibility { get { return IsPageDeleteFlagged; } }
        #endregion
        #region field-value-input

        /// <summary>
        /// Alternative used to find the field's page: none for a whole table, the cell's own
        /// alternative for a table field, otherwise the first alternative only when it has a line.
        /// </summary>
        private IAlternative CurrentAlternative
        {
            get
            {
                if (Field is FieldTableViewModel)
                {
                    return null;
                }
                else if (Field is not null 
                    && Field.Field.ExtractionResult.Alternatives.Any())
                {
                    if (Field is FieldTableFieldViewModel)
                    {
                        return (Field as FieldTableFieldViewModel).Alternative;
                    }
                    else if (Field.Field.ExtractionResult.Alternatives.First().Line != null)
                    {
                        return Field.Field.ExtractionResult.Alternatives.FirstOrDefault();
                    }
                }
                return null;
            }
        }

        public void SetFieldValue(string value, double x1, double y1, double width, double height, int pageIndex, bool isMultiZone)
        {
            // The active field receives the value and box with the viewer's current page and the
            // index of the current medium in Document.Media; the rebuild then shows the new box.
            Field?.UpdateFieldValue(value, x1, y1, width, height, PageIndex, Document.Media.IndexOf(CurrentMedium));
            UpdateZoneSelectionZones();
        }
        #endregion

        #region Dispose

        public void Dispose()
        {
            Dispose(true);         
            GC.SuppressFinalize(this);
        }

        private bool _isDisposed;
        /// <summary>
        /// The guard turns repeated calls into no-ops. Parent is cleared last because the
        /// assignments before it still notify it; clearing CurrentImageBase64 asks it for an image
        /// redraw. Setting CurrentMedium to null does not read Document, and it resets the page to
        /// -1.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_isDisposed)
            {                
                return;
            }
            if (disposing)
            {
                CurrentMedium = null;
                CurrentImageBase64 = null;
                Document = null;
                Settings = null;                
                CurrentMedium = null;
                Parent = null;
            }
            _isDisposed = true;
        }
        #endregion
    }
}
