/*
 * Drives the page image viewer for one workflow document. It tracks the current medium and page,
 * loads the page image from disk into a base64 data URI and records its pixel size, and rebuilds
 * the selection zones drawn over it from the parent's field view models. Setting Field,
 * CurrentMedium, PageIndex, IsShowAllZones or ZoneHeaderType rebuilds the zones, and each rebuild
 * reports ViewRegions.Zones through the parent's StateHasChanged callback. GetZoneFromRect turns a
 * clicked point or dragged rectangle into OCR words of the current page, skipping words inside the
 * document's removed zones. SelectionZone exposes an alternative's page-relative line box in
 * pixels and writes edits back as fractions. CurrentMedium has to be set before PageIndex can load
 * anything, and Parent must be set, because most members dereference it.
 */
using Microsoft.AspNetCore.Components;
using Brateria.Enterprise.Activities.Validation;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.ValidationPreview.Data.Validation.FieldsViewModels;
using Brateria.Enterprise.ValidationPreview.Services;
using Serilog;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Brateria.Enterprise.ValidationPreview.Data.Validation.ImageViewerViewModels
{
    public class ImageViewerViewModel : IDisposable
    {
        #region private
        /// <summary>
        /// Replacing the document through the Document setter clears the zones built for the old
        /// one.
        /// </summary>
        WorkflowDocument _document;
        List<SelectionZone> _zones;
        FieldBaseViewModel _field;

        Medium _currentMedium;
        string _currentImageBase64;
        /// <summary>
        /// Selection and panning are kept opposite by their setters, and selection is the starting
        /// mode.
        /// </summary>
        bool _isMouseSelection = true;
        bool _isMousePanning = false;
        bool _isShowAllZones = true;
        /// <summary>
        /// -1 means no page is shown. The CurrentMedium setter writes -1 directly, bypassing the
        /// PageIndex setter, so no image is loaded.
        /// </summary>
        int _pageIndex;
        ZoneHeaderTypes _zoneHeaderType = ZoneHeaderTypes.FieldName;

        #endregion

        #region constructors
        public ImageViewerViewModel(WorkflowDocument doc, ValidationSettings settings, ValidationBatchViewModel parent, ModalService modalService)
        {
            // Zones are created lazily, so Document's clear step is a no-op at this point.
            Document = doc;
            Settings = settings;
            Parent = parent;
        }

        internal ValidationBatchViewModel Parent { get; set; }
        ModalService ModalService { get; set; }

        #endregion



        #region public

        /// <summary>
        /// Used by view to determine mouse mode.
        /// </summary>
        public ZoomingModes ZoomingMode { get; set; } = ZoomingModes.PageWhole;

        public WorkflowDocument Document
        {
            get
            {
                return _document;
            }
            set
            {
                // Only the contents of the zone list are dropped; the list object itself is kept.
                if (_document != value)
                {
                    _document = value;
                    _zones?.Clear();
                }
            }
        }

        public int ImageWidth { get; set; }
        public int ImageHeight { get; set; }

        /// <summary>
        /// Created on first access. Dispose sets the field to null, so a later access creates a
        /// fresh empty list.
        /// </summary>
        public List<SelectionZone> Zones
        {
            get
            {
                if (_zones == null)
                {
                    _zones = new List<SelectionZone>();
                }
                return _zones;
            }
        }

        /// <summary>
        /// Rebuilds the zones from scratch. While ImageWidth is 0 (no page image loaded yet), the
        /// list stays empty, but the parent is still notified so the view clears its overlay.
        /// </summary>
        public void UpdateZoneSelectionZones()
        {
            var par = this.Parent;
            _zones?.Clear();
            if (this.ImageWidth != 0)
            {

                //Collect the content of all zones.
                if (this.IsShowAllZones)
                {
                    // The expanded field is excluded here so that its zones are added once, below,
                    // as selected ones. Fields whose Field is null or not visible are skipped.
                    par.FieldsViewModel.Fields.Where(p => p.Field != null && p.Field.IsVisible && p != Field).ToList().ForEach(field =>
                    {
                        // Only alternatives that have a line and lie on the shown page of the
                        // shown medium get a zone.
                        field.Field.ExtractionResult.Alternatives.Where(p => p.Line != null && p.PageIndex == PageIndex && p.MediaIndex == CurrentMediaIndex).ToList()
                        .ForEach(altern => Zones.Add(new SelectionZone(ImageWidth, ImageHeight, altern, field.Field.ExtractionResult, ZoneHeaderType)));
                    });
                }
                if (Field != null)
                {
                    // Unlike the loop above, this does not check Field.Field for null, so the
                    // expanded view model must carry a field.
                    Field.Field.ExtractionResult.Alternatives.Where(p => p.Line != null && p.PageIndex == PageIndex && p.MediaIndex == CurrentMediaIndex).ToList()
                    .ForEach(altern => Zones.Add(new SelectionZone(ImageWidth, ImageHeight, altern, Field.Field.ExtractionResult, ZoneHeaderType) { IsSelected = true }));
                }
            }

            par.StateHasChanged?.Invoke(ViewRegions.Zones);
        }

        /// <summary>
        /// Reflects the currently txpanded field view model - may be null
        /// </summary>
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
                    _field = value;
                    // Moves to the page of the field's alternative first. A page change triggers
                    // its own rebuild inside the PageIndex setter, so zones may be rebuilt twice
                    // here.
                    if (CurrentAlternative != null && CurrentAlternative.Line != null)
                    {
                        PageIndex = CurrentAlternative.PageIndex;
                    }
                    UpdateZoneSelectionZones();
                }
            }
        }

        public ValidationSettings Settings { get; set; }

        public Medium CurrentMedium
        {
            get
            {
                return _currentMedium;
            }
            set
            {
                // Updated even when the medium is unchanged. IndexOf yields -1 for a medium that
                // is not in Document.Media, and Document must be non-null for any non-null value.
                CurrentMediaIndex = value == null ? 0 : Document.Media.IndexOf(value);
                if (_currentMedium == null || !_currentMedium.Equals(value))
                {
                    _currentMedium = value;
                    // Forces the caller to choose a page afterwards. Until then, the rebuild below
                    // filters on page -1.
                    _pageIndex = -1;
                    if (_currentMedium != null)
                    {
                        UpdateZoneSelectionZones();
                    }
                }
            }
        }

        private int CurrentMediaIndex { get; set; }


        /// <summary>
        /// Combines the lowercased directory of the parent's external object path with the
        /// lowercased file name of the shown page. For example, "C:\Jobs\B1\obj.xml" and
        /// "Page1.JPG" give "c:\jobs\b1\page1.jpg". First() throws when no validation page has the
        /// current index.
        /// </summary>
        public string CurrentImage
        {
            get
            {
                string path;
                path = Path.GetDirectoryName(Parent.CurrentExternalObjectPath).ToLower();
                if (_currentMedium == null || PageIndex < 0)
                {
                    return null;
                }
                var tmp = CurrentMedium.ValidationPages.Where(p => p.Index == PageIndex).First().FileName.ToLower();
                return Path.Combine(path, tmp);
            }
        }

        public string CurrentImageBase64
        {
            get
            {
                return _currentImageBase64;
            }
            set
            {
                // Notifies ViewRegions.Image on every assignment, including null and repeated
                // values.
                _currentImageBase64 = value;
                Parent.StateHasChanged?.Invoke(ViewRegions.Image);
            }
        }

        public ValidationPage CurrentValidationPage
        {
            get
            {
                // Uses FirstOrDefault, so a missing page gives null here, whereas CurrentImage
                // throws.
                return (_currentMedium == null || PageIndex < 0) ? null : CurrentMedium.ValidationPages.
                    FirstOrDefault(p => p.Index == PageIndex);
            }
        }

        public bool IsMousePanning
        {
            get
            {
                return _isMousePanning;
            }
            set
            {
                // The equality guard ends the mutual update: setting this to true sets
                // IsMouseSelection to false, which tries to set this to true again and stops. The
                // parent is notified once by each setter.
                if (_isMousePanning != value)
                {
                    _isMousePanning = value;
                    IsMouseSelection = !value;
                    Parent.StateHasChanged?.Invoke(ViewRegions.Zones);

                }
            }
        }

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

        public bool IsShowAllZones
        {
            get
            {
                return _isShowAllZones;
            }
            // Rebuilds the zones on every assignment, even when the value is unchanged.
            set
            {
                _isShowAllZones = value;
                UpdateZoneSelectionZones();
            }
        }

        public ZoneHeaderTypes ZoneHeaderType
        {
            get
            {
                return _zoneHeaderType;
            }
            set
            {
                if (_zoneHeaderType != value)
                {
                    _zoneHeaderType = value;
                    UpdateZoneSelectionZones();
                }
            }
        }

        #endregion

        #region methods
        /// <summary>
        /// Chooses the OCR result of the current medium, preferring one of type Ocr with a
        /// non-empty ProfileId and otherwise taking any of type Ocr. The coordinates are compared
        /// directly with word Left/Top/Width/Height, so they must be in the same units as the OCR
        /// words. The flag is true when the collected words do not all share the first word's top
        /// and bottom. For example, two words at top 0.10 and bottom 0.12 give false, and adding
        /// one at top 0.20 gives true.
        /// </summary>
        internal (OcrLine line, bool isMultiZoneSelection) GetZoneFromRect(double x1, double y1, double x2, double y2)
        {
            Log.Debug("Start GetZoneFromRext");
            var res = CurrentMedium.OcrResults?.FirstOrDefault(p => p.ResultType == RecogResultTypes.Ocr &&
            p.ProfileId != Guid.Empty)
                ?? CurrentMedium.OcrResults?.FirstOrDefault(p => p.ResultType == RecogResultTypes.Ocr);
            if (res != null)
            {
                try
                {
                    var ocrpage = res?.Pages.FirstOrDefault(p => p.PageIndex == PageIndex);
                    if (ocrpage != null)
                    {
                        var line = new OcrLine();
                        // Zero width or zero height is treated as a click. When no word contains
                        // the point, the line stays empty and the method returns (null, false) at
                        // the end.
                        if (x2 == x1 || y2 == y1)//point selection
                        {
                            var wrd0 = ocrpage.Words.FirstOrDefault(p => p.Left <= x1 && p.Left + p.Width >= x1
                            && p.Top <= y1 && p.Top + p.Height >= y1);
                            if (wrd0 != null)
                            {
                                // For a click, the removed-zone test uses the clicked point, not
                                // the word's box.
                                if (Document.RemovedZones == null || Document.RemovedZones.Any(p => p.Left <= x1 && p.Left + p.Width >= x1
                                && p.Top <= y1 && p.Top + p.Height >= y1) == false)
                                {
                                    line.Words.Add(wrd0);
                                    return (line, false);
                                }
                                else
                                {
                                    return (null, false);
                                }
                            }
                        }
                        else if (x2 > x1 && y2 > y1)//define rectangle
                        {
                            // Keeps every word that overlaps the rectangle even partly, not only
                            // words fully inside it.
                            var wordsInArea = ocrpage.Words.Where(p => p.Left + p.Width >= x1 && p.Left <= x2
                                                                    && p.Top + p.Height >= y1 && p.Top <= y2);
                            foreach (var wrd in wordsInArea)
                            {
                                // A word is dropped when its top-left corner lies inside any
                                // removed zone.
                                if (Document.RemovedZones == null || Document.RemovedZones.Any(p => p.Left <= wrd.Left && p.Left + p.Width >= wrd.Left
                                && p.Top <= wrd.Top && p.Top + p.Height >= wrd.Top) == false)
                                {
                                    line.Words.Add(wrd);
                                }
                            }
                        }
                        if (line.Words.Any())
                        {
                            var wrd = line.Words[0];
                            var tp = wrd.Top;
                            var bt = wrd.Bottom;
                            if (line.Words.Any(p => p.Top != tp || p.Bottom != bt))
                            {
                                return (line, true);
                            }
                            return (line, false);
                        }
                    }
                    Log.Debug("End GetZoneFromRect");
                }
                catch (Exception exc)
                {
                    // Errors are logged and reported to the parent under a message key, then the
                    // method returns (null, false).
                    Log.Error(exc, "Words not collected from the OCRresults");
                    Parent.SendError("Message_Error_GeneralError", null, "");

                }
            }
            return (null, false);
        }

        public int PageCount
        {
            get
            {
                return CurrentMedium == null ? 0 : CurrentMedium.ValidationPages.Count;
            }
        }

        /// <summary>
        /// Takes a one-based page number from the view. A non-numeric value or one outside
        /// 1..PageCount is ignored silently. For example, "3" with 5 pages sets PageIndex to 2.
        /// </summary>
        internal void SetPageIndexViewer(object s)
        {
            try
            {
                int num = int.Parse(s.ToString());
                if (num > 0 && num <= PageCount)
                {
                    PageIndexViewer = num;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// One-based wrapper over PageIndex, so -1 shows as 0.
        /// </summary>
        public int PageIndexViewer
        {
            get
            {
                return PageIndex + 1;
            }
            set
            {
                PageIndex = value - 1;
            }
        }

        public string PageIndexViewerString
        {
            get { return PageIndexViewer.ToString(); }
        }

        /// <summary>
        /// With no medium, this only rebuilds the zones. Otherwise a different value up to
        /// PageCount is stored first. A negative value stops there without loading. _pageIndex
        /// keeps the new value even when loading the image fails.
        /// </summary>
        public int PageIndex
        {
            get
            {
                return _pageIndex;
            }
            set
            {
                if (CurrentMedium == null)
                {
                    UpdateZoneSelectionZones();
                    return;
                }
                if ((PageIndex != value) && (value <= PageCount))
                {

                    _pageIndex = value;
                    if (_pageIndex < 0) return;
                    Log.Debug("Set PageIndex, load image {@pageindex}", _pageIndex);
                    try
                    {
                        string src;
                        src = CurrentImage;
                        // Falls back to a file of the same name under wwwroot/images/temppages in
                        // the application directory.
                        if (!File.Exists(src))
                        {
                            src = Path.Combine(AppContext.BaseDirectory, "wwwroot", "images", "temppages", Path.GetFileName(CurrentImage));
                        }
                        using (FileStream fs = File.OpenRead(src))
                        {
                            // Passing false keeps the file stream open after the codec is
                            // disposed, so it can be rewound and read again below.
                            using (var codec = SKCodec.Create(new SKManagedStream(fs, false)))
                            {
                                ImageWidth = codec.Info.Width;
                                ImageHeight = codec.Info.Height;
                            }
                            // The codec has advanced the stream while reading the header, so the
                            // stream is rewound before the whole file is read.
                            fs.Seek(0, SeekOrigin.Begin);
                            byte[] bytes = new byte[fs.Length];
                            fs.ReadExactly(bytes);
                            fs.Close();
                            // The MIME label is jpg whatever the file type; only the bytes are
                            // encoded.
                            CurrentImageBase64 = "data:image/jpg;base64," + Convert.ToBase64String(bytes);
                        }
                        // Rebuilt after ImageWidth and ImageHeight are known, so the zones are
                        // sized to the new image.
                        UpdateZoneSelectionZones();
                        Log.Debug("PageIndex set");
                    }
                    catch (Exception exc)
                    {
                        Log.Error(exc, "Could not load image {pageIndex}", _pageIndex);
                    }
                }
            }
        }

        internal void PagePrev()
        {
            if (this.PageIndex > 0) this.PageIndex -= 1;
        }

        internal void PageFirst()
        {
            this.PageIndex = 0;
        }

        /// <summary>
        /// With no pages, this sets -1, which leaves no page loaded.
        /// </summary>
        internal void PageLast()
        {
            this.PageIndex = this.PageCount - 1;
        }

        internal void PageNext()
        {
            if (this.PageIndex < this.PageCount - 1) this.PageIndex += 1;
        }

        public bool IsPageDeleteFlagged
        {
            get { return CurrentValidationPage?.IsFlaggedDeletion ?? false; }
            // Requires a current validation page. Notifies ViewRegions.ImageOverlay so the
            // deletion overlay can redraw.
            set { CurrentValidationPage.IsFlaggedDeletion = value; Parent.StateHasChanged(ViewRegions.ImageOverlay); }
        }
        public bool IsPageEditable
        {
            get { return !IsPageDeleteFlagged; }
        }
        /// <summary>
        /// True only for a document with exactly one medium whose file extension is .pdf
        /// (case-insensitive), when more than one page is still unflagged or the shown page is
        /// already flagged. For example, 3 unflagged pages in "a.PDF" give true, and 1 unflagged
        /// page that is not the shown flagged one gives false.
        /// </summary>
        public bool CanDeletePage
        {
            get
            {
                if (this.Document != null)
                {
                    if (this.Document.Media.Count == 1)
                    {
                        if (CurrentMedium != null && (CurrentMedium.ValidationPages.Where(q => q.IsFlaggedDeletion == false).Count() > 1 || IsPageDeleteFlagged))
                        {
                            // removal of last page is not allowed here
                            return Path.GetExtension(_currentMedium.FileName).Equals(".pdf", StringComparison.InvariantCultureIgnoreCase);
                        }
                    }
                }
                return false;
            }
        }

        public bool ImageOverlayVisibility
        {
            get { return IsPageDeleteFlagged; }
        }
        #endregion


        #region private methods


        /// <summary>
        /// Reflects the transient alternative object , value mau be null
        /// </summary>
        private IAlternative CurrentAlternative
        {
            // Table view models yield null. A table-cell view model yields its own alternative.
            // Any other field yields its first alternative, provided that alternative has a line.
            get
            {
                if (Field is FieldTableViewModel) return null; //ignore multiline
                if (Field != null && Field.Field.ExtractionResult.Alternatives.Any())
                {
                    if (Field is FieldTableFieldViewModel)
                    {
                        return (Field as FieldTableFieldViewModel).Alternative;
                    }
                    else
                    {
                        if (Field.Field.ExtractionResult.Alternatives.First().Line != null)
                        {
                            return Field.Field.ExtractionResult.Alternatives.FirstOrDefault();
                        }
                    }
                }
                return null;
            }
        }


        #endregion

        /// <summary>
        /// Passes the viewer's own PageIndex and the current medium's position in Document.Media to
        /// the field, then rebuilds the zones. The field is left untouched when none is expanded.
        /// </summary>
        public void SetFieldValue(string value, double x1, double y1, double width, double height,
            int pageIndex, bool isMultiZone)
        {
            this.Field?.UpdateFieldValue(value, x1, y1, width, height, this.PageIndex, Document!.Media.IndexOf(CurrentMedium));

            UpdateZoneSelectionZones();
        }



        #region IDisposable Support
        private bool _isDisposed = false; // To detect redundant calls

        /// <summary>
        /// Parent is cleared last because the CurrentMedium and CurrentImageBase64 setters still
        /// call into it. Setting CurrentMedium to null also resets CurrentMediaIndex to 0 and, if a
        /// medium was set, the page to -1.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                if (disposing)
                {
                    _zones?.Clear();
                    _zones = null;
                    CurrentMedium = null;
                    CurrentImageBase64 = null;
                    Document = null;
                    Settings = null;
                    CurrentMedium = null;
                    ModalService = null;
                    Parent = null;
                }

                _isDisposed = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

    }

    /// <summary>
    /// Pixel view of one alternative's line box. The line stores Left/Top/Width/Height as fractions
    /// of the page, and these are scaled by the image size given at construction.
    /// </summary>
    public class SelectionZone
    {
        public SelectionZone()
        {
            this.Id = Guid.NewGuid();
        }

        /// <summary>
        /// Each zone gets a new Guid, so rebuilding the zone list gives every zone a new Id.
        /// </summary>
        public SelectionZone(double imgWidth, double imgHeight, IAlternative item, IExtractionResult res, ZoneHeaderTypes headerType)
        {
            this.ImgWidth = imgWidth;
            this.ImgHeight = imgHeight;
            this.CurrentAlternative = item;
            this.ExtractionResult = res;
            this.ZoneHeaderType = headerType;
            this.Id = Guid.NewGuid();
        }

        public Guid Id { get; set; }
        IAlternative CurrentAlternative { get; set; }
        IExtractionResult ExtractionResult { get; set; }
        ZoneHeaderTypes ZoneHeaderType { get; set; }
        double ImgWidth { get; set; }
        double ImgHeight { get; set; }



        public string Header
        {
            get
            {
                // Header text depends on the header type. An enum value not listed here throws.
                switch (ZoneHeaderType)
                {
                    case ZoneHeaderTypes.DescriptionValue:
                        {
                            return CurrentAlternative.DescriptionValue != null ? CurrentAlternative.DescriptionValue : "";
                        }
                    case ZoneHeaderTypes.FieldName:
                        {
                            return ExtractionResult.ExtractionField.Name;
                        }
                    case ZoneHeaderTypes.NoHeader:
                        {
                            return "";
                        }
                    default:
                        throw new Exception("Unhandled ZoneHeaderType: " + ZoneHeaderType.ToString());
                }
            }
        }

        private bool _isSelected = false;

        public virtual double X
        {
            get
            {
                // For example, an image width of 2000 and a line Left of 0.25 give 500.
                return CurrentAlternative.Line == null ? 0 : this.ImgWidth * CurrentAlternative.Line.Left;
            }
            set
            {
                // Writes go to the first word of the line. The setter, unlike the getter, needs a
                // non-null line. The value is clamped so the box stays on the page: with a line
                // width of 0.3 and an image width of 2000, a value of 1600 would reach 1.1, so
                // Left becomes 0.7.
                if (value < 0)
                {
                    CurrentAlternative.Line.Words.First().Left = 0;
                }
                else
                {
                    if ((value / ImgWidth) + CurrentAlternative.Line.Width > 1)
                    {
                        CurrentAlternative.Line.Words.First().Left = 1 - CurrentAlternative.Line.Width;
                    }
                    else
                    {
                        CurrentAlternative.Line.Words.First().Left = value / ImgWidth;
                    }
                }
            }
        }

        public virtual double Y
        {
            get
            {
                return CurrentAlternative.Line == null ? 0 : this.ImgHeight * CurrentAlternative.Line.Top;
            }
            set
            {
                // Same clamping as X, vertically: negative values pin the top to 0, and the bottom
                // edge is kept within the page height.
                if (value < 0)
                {
                    CurrentAlternative.Line.Words.First().Top = 0;
                }
                else
                {
                    if ((value / ImgHeight) + CurrentAlternative.Line.Height > 1)
                    {
                        CurrentAlternative.Line.Words.First().Top = 1 - CurrentAlternative.Line.Height;
                    }
                    else
                    {
                        CurrentAlternative.Line.Words.First().Top = value / ImgHeight;
                    }
                }
            }
        }

        public double Width
        {
            get
            {
                return CurrentAlternative.Line == null ? 0 : this.ImgWidth * CurrentAlternative.Line.Width;
            }
            set
            {
                // Clamped so that the right edge stays within the page. For example, with an image
                // width of 2000 and Left 0.7, a value of 1000 gives min(0.5, 0.3) = 0.3.
                CurrentAlternative.Line.Words.First().Width = Math.Min((value / ImgWidth), 1 - CurrentAlternative.Line.Left);
            }
        }

        public double Height
        {
            get
            {
                return CurrentAlternative.Line == null ? 0 : this.ImgHeight * CurrentAlternative.Line.Height;
            }
            set
            {
                // Clamped against Top in the same way as Width is clamped against Left, writing to
                // the first word.
                CurrentAlternative.Line.Words[0].Height = Math.Min((value / ImgHeight), 1 - CurrentAlternative.Line.Top);
            }
        }

        /// <summary>
        /// The selection state can be read only through this method, because IsSelected has no
        /// getter.
        /// </summary>
        public bool GetIsSelected()
        {
            return this._isSelected;
        }

        public bool IsSelected
        {
            set
            {
                this._isSelected = value;
            }
        }
        public bool IsActive { get; set; }

        public string Color
        {
            get
            {
                // A selected zone shows as selected even when its alternative is invalid.
                // Otherwise, either invalid flag gives "r", and everything else gives "g".
                if (_isSelected)
                {
                    return "green";
                }
                if (CurrentAlternative.IsValidationValid == false || CurrentAlternative.IsValidationZoneInvalid)
                {
                    return "r";
                }
                return "g";
            }
        }


    }

    /// <summary>
    /// Container class for javascript - might bw obsolete
    /// </summary>
    public class ZonesCollection
    {
        /// <summary>
        /// Plain settable holder for the zones and view flags. The parameterless constructor leaves
        /// Zones null.
        /// </summary>
        public List<SelectionZone> Zones { get; set; }
        public ZoneHeaderTypes ZoneHeaderType { get; set; }
        public bool IsZoneMoveLocked { get; set; }
        public bool IsModeSelection { get; set; }
        public bool IsHighContrast { get; set; }

        public ZonesCollection()
        {

        }

    }
}
