/*
 * Drives the page image viewer for one workflow document during validation: it tracks the current
 * medium and page, loads the page file into a base64 data URL with its pixel size, and rebuilds
 * the selection zones drawn over it from field extraction alternatives. Setting CurrentMedium
 * resets the page to -1, so PageIndex has to be set afterwards before any image is loaded. Zones
 * are rebuilt whenever the field, page, header type or show-all flag changes, and each rebuild
 * reports ViewRegions.Zones through the parent's StateHasChanged. GetZoneFromRect maps a click or
 * dragged rectangle onto OCR words of the current page, skipping words inside the document's
 * removed zones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Portal.Data.Validation.FieldsViewModels;
using Brateria.Enterprise.Processing.Contracts;
using SkiaSharp;

namespace Brateria.Enterprise.Portal.Data.Validation.ImageViewerViewModels;

public class ImageViewerViewModel : IDisposable, IImageViewerViewModelBase
{
    /// <summary>
    /// Created on first read of Zones; cleared when the document changes and at the start of every
    /// rebuild.
    /// </summary>
    private List<SelectionZone> _zones;

    public ImageViewerViewModel(WorkflowDocument doc, Activities.Validation.Settings.ValidationSettings settings,
        ValidationBatchViewModel parent, Services.ModalService modalService)
    {
        Document = doc;
        Settings = settings;
        Parent = parent;
        ModalService = modalService;
    }

    internal ValidationBatchViewModel Parent { get; set; }
    private Services.ModalService ModalService { get; set; }
    private WorkflowDocument _document;

    public ZoomingModes ZoomingMode { get; set; } = ZoomingModes.PageWhole;

    public WorkflowDocument Document
    {
        get => _document;
        set
        {
            // Clearing drops zones built from the old document's alternatives; nothing is rebuilt
            // until the page or field changes.
            if (_document != value)
            {
                _document = value;
                _zones?.Clear();
            }
        }
    }

    /// <summary>
    /// Pixel size of the loaded page image, set by the PageIndex setter; while the width is 0 a
    /// rebuild adds no zones.
    /// </summary>
    public int ImageWidth { get; set; } = 0;
    public int ImageHeight { get; set; } = 0;

    public Activities.Validation.Settings.ValidationSettings Settings { get; set; }

    public List<SelectionZone> Zones
    {
        get
        {
            _zones ??= new List<SelectionZone>();
            return _zones;
        }
    }

    /// <summary>
    /// Rebuilds Zones from scratch for the current page and medium index. With show-all on, it adds
    /// zones for every visible field other than the selected one, then for every table cell. It
    /// then adds the selected field's zones marked as selected. The parent is notified even when
    /// nothing was added.
    /// </summary>
    public void UpdateZoneSelectionZones()
    {
        var validationBatchViewModel = Parent;
        _zones?.Clear();
        if (ImageWidth != 0)
        {
            if (IsShowAllZones)
            {
                // The selected field is left out here so that its zones are added only once, by
                // the block below with IsSelected set.
                foreach (var field in validationBatchViewModel.FieldsViewModel.Fields
                             .Where(p => p.Field != null && p.Field.IsVisible && p != Field))
                {
                    field.Field.ExtractionResult.Alternatives.Where(p => p.Line != null && p.PageIndex == PageIndex && p.MediaIndex == CurrentMediaIndex)
                        .ToList().ForEach(p =>
                        {
                            Zones.Add(new SelectionZone(ImageWidth, ImageHeight, p, field.Field.ExtractionResult,ZoneHeaderType));
                        });
                        
                }
                foreach (var field in validationBatchViewModel.FieldsViewModel.Fields.Where(p => p is FieldTableViewModel))
                {
                    foreach (var row in ((FieldTableViewModel)field).Rows)
                    {
                        // Table cells are filtered on each cell's own Alternative, not on the
                        // field's list of alternatives.
                        foreach (var tableField in row.Fields.Where(p => p.Alternative.Line != null && p.Alternative.PageIndex == PageIndex && p.Alternative.MediaIndex == CurrentMediaIndex).ToList())
                        {
                            Zones.Add(new SelectionZone(ImageWidth, ImageHeight, tableField.Alternative, tableField.Field.ExtractionResult, ZoneHeaderType));
                        }
                    }
                }
            }
            // A selected table field adds no highlighted zones; its cells show only through the
            // show-all loop above.
            if (Field != null && Field is not FieldTableViewModel)
            {
                Field.Field.ExtractionResult.Alternatives.Where(p => p.Line != null && p.PageIndex == PageIndex && p.MediaIndex == CurrentMediaIndex)
                    .ToList().ForEach(p =>
                        {
                            Zones.Add(new SelectionZone(ImageWidth, ImageHeight, p, Field.Field.ExtractionResult, ZoneHeaderType) { IsSelected = true });
                        });
                
            }
        }
        Parent.StateHasChanged?.Invoke(ViewRegions.Zones);
    }

    private FieldBaseViewModel _field;

    public FieldBaseViewModel Field
    {
        get => _field;
        set
        {
            if (_field != value)
            {
                _field = value;
                // Jumps to the page of the new field's first located alternative; a page change
                // loads that image and rebuilds the zones on its own.
                if (CurrentAlternative != null && CurrentAlternative.Line != null)
                    PageIndex = CurrentAlternative.PageIndex;
                // Runs even when the page stayed the same, because the selection highlight has
                // moved to another field.
                UpdateZoneSelectionZones();
            }
        }
    }

    private int CurrentMediaIndex { get; set; }

    private Medium _currentMedium;

    public Medium CurrentMedium
    {
        get => _currentMedium;
        set
        {
            // Updated before the equality check, so setting the same medium again still resyncs
            // the index; null maps to 0.
            CurrentMediaIndex = value is null ? 0 : Document.Media.IndexOf(value);
            if (_currentMedium is null || !_currentMedium.Equals(value))
            {
                _currentMedium = value;
                // Writes the field directly, bypassing the setter, so that the next PageIndex
                // assignment, even 0, counts as a change and loads an image; until then
                // CurrentImage and CurrentValidationPage return null.
                _pageIndex = -1;
                if (_currentMedium is not null)
                    UpdateZoneSelectionZones();
            }
        }
    }

    public string CurrentImage
    {
        get
        {
            // Maps the stored page file from the session working folder onto the folder three
            // levels above the current external object path. Replace matches regardless of case,
            // and the rest of the path keeps its case.
            var appPath = Directory.GetParent(Parent.CurrentExternalObjectPath)!.Parent!.Parent!.FullName;
            // appPath is computed before this guard, so every read needs Parent and a path with at
            // least three parent folders.
            if (_currentMedium == null || PageIndex < 0)
                return null;
            // First throws when no validation page has this index, unlike CurrentValidationPage,
            // which returns null.
            return CurrentMedium.ValidationPages.First(p => p.Index == PageIndex).FileName
                .Replace(((DocumentProcessState) Parent.DocProcess).SessionWorkingFolder, appPath, StringComparison.OrdinalIgnoreCase);
        }
    }

    private string _currentImageBase64;

    public string CurrentImageBase64
    {
        get => _currentImageBase64;
        set
        {
            // A null stored value always counts as a change, so the first assignment notifies even
            // if it is null.
            if (_currentImageBase64 == null || !_currentImageBase64.Equals(value))
            {
                _currentImageBase64 = value;
                Parent.StateHasChanged?.Invoke(ViewRegions.Image);
            }
        }
    }

    public ValidationPage CurrentValidationPage
    {
        get
        {
            if (_currentMedium == null || PageIndex < 0)
                return null;
            return CurrentMedium.ValidationPages.FirstOrDefault(p => p.Index == PageIndex);
        }
    }

    private bool _isMousePanning;

    public bool IsMousePanning
    {
        get => _isMousePanning;
        set
        {
            // Panning and selection are kept opposite: this flips IsMouseSelection, whose setter
            // sets this property back to the same value and stops there, so one change raises two
            // Zones notifications.
            if (_isMousePanning != value)
            {
                _isMousePanning = value;
                IsMouseSelection = !value;
                Parent.StateHasChanged?.Invoke(ViewRegions.Zones);
            }
        }
    }

    private bool _isMouseSelection = true;

    public bool IsMouseSelection
    {
        get => _isMouseSelection;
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

    private bool _isShowAllZones = true;

    public bool IsShowAllZones
    {
        get => _isShowAllZones;
        set
        {
            // No change check: assigning the same value still rebuilds the zones.
            _isShowAllZones = value;
            UpdateZoneSelectionZones();
        }
    }

    private ZoneHeaderTypes _zoneHeaderType = ZoneHeaderTypes.FieldName;

    public ZoneHeaderTypes ZoneHeaderType
    {
        get => _zoneHeaderType;
        set
        {
            if(_zoneHeaderType != value)
            {
                _zoneHeaderType = value;
                UpdateZoneSelectionZones();
            }
        }
    }

    /// <summary>
    /// Returns the OCR words hit by the rectangle, given in the same units as the OCR word boxes,
    /// together with a flag that is true when the words do not all share the first word's Top and
    /// Bottom. An OCR result with a non-empty ProfileId is preferred over any other OCR result.
    /// </summary>
    internal (OcrLine, bool) GetZoneFromRect(double x1, double y1, double x2, double y2)
    {
        Parent.LogDebug("Start GetZoneFromRext");
        var ocrRes = CurrentMedium.OcrResults?.FirstOrDefault(p => p.ResultType == RecogResultTypes.Ocr && p.ProfileId != Guid.Empty)
                     ?? CurrentMedium.OcrResults?.FirstOrDefault(p => p.ResultType == RecogResultTypes.Ocr);
        if (ocrRes != null)
        {
            try
            {
                var ocrPage = ocrRes.Pages.FirstOrDefault(p => p.PageIndex == PageIndex);
                if (ocrPage != null)
                {
                    var ocrLine = new OcrLine();
                    // A rectangle with zero width or height is treated as a click. It takes the
                    // first word containing the point, or returns null when the point lies in a
                    // removed zone.
                    if (x2 == x1 || y2 == y1)
                    {
                        //click select
                        var word = ocrPage.Words.FirstOrDefault(p =>
                            p.Left <= x1 && p.Left + p.Width >= x1 && p.Top <= y1 &&
                            p.Top + p.Height >= y1);
                        if (word != null)
                        {
                            if ((Document.RemovedZones == null) || !Document.RemovedZones.Any(p =>
                                p.Left <= x1 && p.Left + p.Width >= x1 && p.Top <= y1 &&
                                p.Top + p.Height >= y1))
                            {
                                ocrLine.Words.Add(word);
                                return (ocrLine, false);
                            }
                            else
                            {
                                return (null, false);
                            }
                        }
                    }
                    else if (x2 > x1 && y2 > y1)
                    {
                        // Keeps every word that overlaps the rectangle; touching edges count. The
                        // removed-zone test below checks only the word's top-left corner.
                        var obs = ocrPage.Words.Where(p => p.Left + p.Width >= x1 && p.Left <= x2 && p.Top + p.Height >= y1 && p.Top <= y2);
                        foreach (var ob in obs)
                        {
                            if ((Document.RemovedZones == null) || !Document.RemovedZones.Any(p =>
                                 p.Left <= ob.Left && p.Left + p.Width >= ob.Left && p.Top <= ob.Top && p.Top + p.Height >= ob.Top))
                            {
                                ocrLine.Words.Add(ob);
                            }
                        }
                    }

                    if (ocrLine.Words.Any())
                    {
                        var top = ocrLine.Words[0].Top;
                        var bottom = ocrLine.Words[0].Bottom;
                        // Example: words with Top 0.10 and 0.12 give true; all words on one text
                        // line give false.
                        if (ocrLine.Words.Any(p => p.Top != top || p.Bottom != bottom))
                        {
                            return (ocrLine, true);
                        }
                        else
                        {
                            return (ocrLine, false);
                        }
                    }
                }

                Parent.LogDebug("End GetZoneFromRect");
            }
            catch (Exception ex)
            {
                Parent.LogError(ex, "Words not collected from the OCRresults");
                Parent.SendError("Message_Error_WordsNotCollected");
            }
        }

        return (null, false);
    }

    public int PageCount => CurrentMedium?.ValidationPages.Count ?? 0;

    internal void SetPageIndexViewer(object s)
    {
        try
        {
            // s is the 1-based page number typed in the viewer; "3" with PageCount 5 sets
            // PageIndex 2. Values that do not parse or are out of range are ignored.
            var pageIndex = int.Parse(s.ToString());
            if (pageIndex > 0 && pageIndex <= PageCount)
                PageIndexViewer = pageIndex;
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// 1-based view of PageIndex, so the unset index -1 reads as 0.
    /// </summary>
    public int PageIndexViewer
    {
        get => PageIndex + 1;
        set => PageIndex = value - 1;
    }

    public string PageIndexViewerString => PageIndexViewer.ToString();

    private int _pageIndex = -1;

    public int PageIndex
    {
        get => _pageIndex;
        set
        {
            // Without a medium the index is not stored; only the zones are rebuilt, which also
            // notifies the parent.
            if (CurrentMedium == null)
            {
                UpdateZoneSelectionZones();
                return;
            }

            if (PageIndex != value && value <= PageCount)
            {
                _pageIndex = value;
                // A negative index is stored but loads no image, so the previous image and size
                // stay in place.
                if (_pageIndex < 0)
                    return;
                Parent.LogDebug($"Set PageIndex, load image {_pageIndex}");
                // The pages list is updated before the image loads, so it moves even if loading
                // fails; on failure ImageWidth, ImageHeight and CurrentImageBase64 keep the
                // previous page's values.
                Parent.PagesViewModel.SelectedPageIndex = _pageIndex;
                try
                {
                    using (var fi = File.OpenRead(CurrentImage))
                    {
                        // The codec is only used to read the image dimensions; the file is then
                        // read again in full for the data URL, which is always labelled image/jpg.
                        using (var codec = SKCodec.Create(fi))
                        {
                            ImageWidth = codec.Info.Width;
                            ImageHeight = codec.Info.Height;
                        }   
                    }

                    var imageArray = File.ReadAllBytes(CurrentImage);
                    CurrentImageBase64 = "data:image/jpg;base64," + Convert.ToBase64String(imageArray);
                    UpdateZoneSelectionZones();
                    Parent.LogDebug($"PageIndex set");
                }
                catch (Exception ex)
                {
                    Parent.LogError(ex, $"Could not load image {_pageIndex}");
                }
            }
        }
    }

    internal void PagePrev()
    {
        if (PageIndex > 0)
            PageIndex -= 1;
    }

    internal void PageFirst()
    {
        PageIndex = 0;
    }

    internal void PageLast()
    {
        // With no pages this sets -1, which stores the index but loads nothing.
        PageIndex = PageCount - 1;
    }

    internal void PageNext()
    {
        if (PageIndex < PageCount - 1)
            PageIndex += 1;
    }


    public bool PageDeleteVisibility => true;

    public bool IsPageDeleteFlagged
    {
        get => CurrentValidationPage?.IsFlaggedDeletion ?? false;
        set
        {
            // Throws when no current validation page exists, so callers need a loaded medium and
            // page.
            CurrentValidationPage.IsFlaggedDeletion = value;
            Parent.StateHasChanged(ViewRegions.ImageOverlay);
        }
    }

    public bool IsPageEditable => !IsPageDeleteFlagged;

    /// <summary>
    /// Deletion is offered only for a document with exactly one medium, and only when that file is
    /// a PDF. It also needs more than one unflagged page, or the current page already flagged so it
    /// can be unflagged. Example: 3 pages with 2 flagged and the current page unflagged gives
    /// false, so the last page left can't be flagged.
    /// </summary>
    public bool CanDeletePage
    {
        get
        {
            if (Document != null && Document.Media.Count == 1 && _currentMedium != null)
            {
                if (_currentMedium.ValidationPages.Count(q => !q.IsFlaggedDeletion) > 1 || IsPageDeleteFlagged)
                {
                    return Path.GetExtension(_currentMedium.FileName).Equals(".pdf",
                        StringComparison.InvariantCultureIgnoreCase);
                }
            }

            return false;
        }
    }

    public bool ImageOverlayVisibility => IsPageDeleteFlagged;

    /// <summary>
    /// Returns null for a table field. A table cell gives its own Alternative, but only when its
    /// field has alternatives. Any other field gives its first alternative, and only when that
    /// alternative has a Line.
    /// </summary>
    private IAlternative CurrentAlternative
    {
        get
        {
            if (Field is FieldTableViewModel)
                return null;
            if (Field != null && Field.Field.ExtractionResult.Alternatives.Any())
            {
                if (Field is FieldTableFieldViewModel)
                {
                    return (Field as FieldTableFieldViewModel)!.Alternative;
                }
                else if (Field.Field.ExtractionResult.Alternatives.First().Line != null)
                    return Field.Field.ExtractionResult.Alternatives.FirstOrDefault();
            }

            return null;
        }
    }

    /// <summary>
    /// Writes the value and box to the selected field using the current PageIndex and medium index,
    /// then rebuilds the zones. With no field selected, only the rebuild happens.
    /// </summary>
    public void SetFieldValue(string value, double x1, double y1, double width, double height,
        int pageIndex, bool isMultiZone)
    {
        if (Field != null)
        {
            Field.UpdateFieldValue(value, x1, y1, width, height, PageIndex,
                Document.Media.IndexOf(CurrentMedium));
        }

        UpdateZoneSelectionZones();
    }

    private bool _isDisposed;

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Parent is cleared last because the CurrentImageBase64 setter, run just before it, may still
    /// notify through Parent.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (_isDisposed)
            return;

        if (disposing)
        {
            _zones?.Clear();
            _zones = null;
            // With a null value the setter skips the IndexOf call and does no rebuild; it only
            // resets the page index.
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
