/*
 * Keeps one document, one medium and one page index, and turns them into what the zone selection
 * viewer draws. Setting PageIndex reads the page's image file, takes its pixel size with
 * SkiaSharp, embeds it as a data URI, and rebuilds the zones (located alternatives of the
 * document's fields plus the parent's content search hits) and the comment markers. Each zone
 * action edits the alternatives of extraction results or the parent's dossier value lists, pushes
 * an UndoItem onto a private list that Undo takes back last-first, and then calls
 * UpdateZoneSelectionZones and RefreshActions. Redraws go through the parent's StateHasChanged
 * callback with a ViewRegions value. CurrentMedium has to be set before PageIndex, because the
 * PageIndex setter ignores every value while no medium is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Brateria.Enterprise.Activities.ZoneSelection.Helpers;
using Brateria.Enterprise.Activities.ZoneSelection.Settings;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Portal.Data.ZoneSelection.ContentSearch;
using Brateria.Enterprise.Portal.Data.ZoneSelection.Dialogs;
using SkiaSharp;

using Translation = Brateria.Enterprise.Portal.Resources.Pages.ZoneSelectionStrings;

namespace Brateria.Enterprise.Portal.Data.ZoneSelection.ImageViewerViewModels
{
    /// <summary>
    /// View model behind the zone selection image viewer (written from its callers, as the validation viewer
    /// ImageViewerViewModel beside it): the shown document, medium and page with its image, the zones of the
    /// located alternatives and search hits on that page, the page comments, and the zone actions (draw, delete,
    /// merge, promote, black- and whitelist, description values, undo).
    /// </summary>
    public class ImageViewerViewModelZ : IDisposable, IImageViewerViewModelBase
    {
        /// <summary>
        /// Changing it through the Document property empties Zones and PageCommentZones; they are
        /// rebuilt only by the next page load or update call.
        /// </summary>
        private WorkflowDocument _document;
        private Medium _currentMedium;
        /// <summary>
        /// -1 stands for no page loaded, so a first assignment of 0 differs from the stored value
        /// and loads the page.
        /// </summary>
        private int _pageIndex = -1;
        private string _currentImageBase64;
        private bool _isMouseSelection = true;
        private ZoneHeaderTypes _zoneHeaderType = ZoneHeaderTypes.DescriptionValue;
        /// <summary>
        /// Works as a stack: Undo takes the last entry, and RefreshActions enables the UNDO action
        /// while the list holds any entry.
        /// </summary>
        private readonly List<UndoItem> _undoItems = new();
        /// <summary>
        /// Lets Dispose run its clean-up only once.
        /// </summary>
        private bool _isDisposed;

        /// <summary>
        /// Only stores what it is given; no image, zones or comments exist until CurrentMedium and
        /// then PageIndex are set.
        /// </summary>
        public ImageViewerViewModelZ(WorkflowDocument doc, ZoneSelectionSettings settings, ZoneSelectionBatchViewModel parent, Services.ModalService modalService)
        {
            Document = doc;
            Settings = settings;
            Parent = parent;
            ModalService = modalService;
        }

        /// <summary>
        /// Supplies the zone selection field, the content search hits, the dossier value lists, the
        /// action items and the redraw callback that every action here depends on.
        /// </summary>
        internal ZoneSelectionBatchViewModel Parent { get; set; }
        private Services.ModalService ModalService { get; set; }

        public ZoneSelectionSettings Settings { get; set; }

        public ZoomingModes ZoomingMode { get; set; } = ZoomingModes.PageWhole;

        public WorkflowDocument Document
        {
            get => _document;
            set
            {
                // Assigning the same document again keeps the current zones and comment markers.
                if (_document != value)
                {
                    _document = value;
                    Zones.Clear();
                    PageCommentZones.Clear();
                }
            }
        }

        /// <summary>
        /// Stays 0 until a page image is read; UpdateZoneSelectionZones builds no zones while the
        /// width is 0, because zones are scaled by it.
        /// </summary>
        public int ImageWidth { get; set; }
        public int ImageHeight { get; set; }

        public List<SelectionZoneZ> Zones { get; } = new();

        public List<PageCommentZone> PageCommentZones { get; } = new();

        /// <summary>
        /// The selected zones as the zones grid shows them.
        /// </summary>
        public List<SelectionZoneZ> SelectedZonesGrid { get; } = new();

        /// <summary>
        /// Zones are matched by this position in the document's media, so it has to agree with the
        /// MediaIndex the alternatives carry; it is 0 when the medium or the document is missing.
        /// </summary>
        private int CurrentMediaIndex => _currentMedium == null || _document == null ? 0 : _document.Media.IndexOf(_currentMedium);

        public Medium CurrentMedium
        {
            get => _currentMedium;
            set
            {
                if (_currentMedium != value)
                {
                    _currentMedium = value;
                    // The next PageIndex assignment then loads the new medium's image, even at the same number.
                    _pageIndex = -1;
                }
            }
        }

        /// <summary>
        /// Looks the page up by its Index property, not by its position in the list, and gives null
        /// with no medium, a negative index, or no page carrying that Index.
        /// </summary>
        public ValidationPage CurrentValidationPage => _currentMedium == null || PageIndex < 0 ? null : _currentMedium.ValidationPages.FirstOrDefault(p => p.Index == PageIndex);

        public string CurrentImageBase64
        {
            get => _currentImageBase64;
            set
            {
                // Only a different string raises the image redraw.
                if (_currentImageBase64 != value)
                {
                    _currentImageBase64 = value;
                    Parent?.StateHasChanged?.Invoke(ViewRegions.Image);
                }
            }
        }

        /// <summary>
        /// With no medium this is 0, so the PageIndex setter rejects every value of 0 or more.
        /// </summary>
        public int PageCount => CurrentMedium?.ValidationPages.Count ?? 0;

        /// <summary>
        /// 1-based page number for display.
        /// </summary>
        public int PageIndexViewer
        {
            // Example: PageIndex -1 displays as 0, and entering 3 sets PageIndex 2.
            get => PageIndex + 1;
            set => PageIndex = value - 1;
        }

        /// <summary>
        /// Setting a page loads its image (its pixel size and a data URI) and rebuilds the zones and page comments.
        /// A negative index means no page.
        /// </summary>
        public int PageIndex
        {
            get => _pageIndex;
            set
            {
                // Ignores the value without a medium, when it equals the current index (which is
                // why CurrentMedium resets the index to -1), or past the last page: with 4 pages,
                // 4 is ignored while 3 loads. Negative values pass this check.
                if (_currentMedium == null || _pageIndex == value || value >= PageCount)
                {
                    return;
                }

                // Stored before loading so that CurrentValidationPage already resolves to the new
                // page.
                _pageIndex = value;
                // A negative index is kept but nothing is loaded or rebuilt, so the previous image
                // and zones stay as they were.
                if (_pageIndex < 0)
                {
                    return;
                }

                try
                {
                    // If no page carries this Index, CurrentValidationPage is null here and the
                    // resulting exception is handled by the catch below.
                    var image = File.ReadAllBytes(CurrentValidationPage.FileName);
                    // The codec is opened only to read the image's width and height; the full
                    // bytes are embedded as they are below.
                    using (var codec = SKCodec.Create(new MemoryStream(image)))
                    {
                        ImageWidth = codec.Info.Width;
                        ImageHeight = codec.Info.Height;
                    }

                    // The whole file goes into the page as a base64 data URI, and setting the
                    // property raises the Image redraw.
                    CurrentImageBase64 = "data:image/jpg;base64," + Convert.ToBase64String(image);
                }
                catch (Exception ex)
                {
                    // A failed read or decode is only logged; the zones and comments below are
                    // still rebuilt with whatever ImageWidth and ImageHeight hold.
                    Parent.LogError(ex, $"Could not load image {_pageIndex}");
                }

                // Both rebuilds use the size just read, so they must follow the image load.
                UpdateZoneSelectionZones();
                UpdatePageCommentZones(true);
            }
        }

        /// <summary>
        /// Every assignment redraws the zones, even when the value does not change.
        /// </summary>
        public bool IsMouseSelection
        {
            get => _isMouseSelection;
            set
            {
                _isMouseSelection = value;
                Parent.StateHasChanged?.Invoke(ViewRegions.Zones);
            }
        }

        /// <summary>
        /// Each change rebuilds the page's zones; the zones are constructed with this view model as
        /// their owner.
        /// </summary>
        public ZoneHeaderTypes ZoneHeaderType
        {
            get => _zoneHeaderType;
            set
            {
                _zoneHeaderType = value;
                UpdateZoneSelectionZones();
            }
        }

        /// <summary>
        /// Reads false when no page is shown, and a write without a shown page is ignored.
        /// </summary>
        public bool IsPageConfirmed
        {
            get => CurrentValidationPage?.IsZoneSelectionConfirmed ?? false;
            set
            {
                if (CurrentValidationPage != null)
                {
                    CurrentValidationPage.IsZoneSelectionConfirmed = value;
                }
            }
        }

        /// <summary>
        /// Unlike IsPageConfirmed, the setter expects a shown page; after the flag is set it
        /// redraws the image overlay.
        /// </summary>
        public bool IsPageDeleteFlagged
        {
            get => CurrentValidationPage?.IsFlaggedDeletion ?? false;
            set
            {
                CurrentValidationPage.IsFlaggedDeletion = value;
                Parent.StateHasChanged(ViewRegions.ImageOverlay);
            }
        }

        /// <summary>
        /// Set only by ComposeContextMenuActions: true while the PAGECOMMENT action is open.
        /// </summary>
        public bool IsCommentAdding { get; set; }

        /// <summary>
        /// The selected zone of a field (not a search hit), which moving to the next field confirms.
        /// </summary>
        public SelectionZoneZ SelectedResizableZone => Zones.FirstOrDefault(p => p.GetIsSelected() && !p.GetSearchResultVisibility());

        /// <summary>
        /// Builds a fresh list on each call, so callers hold a snapshot that survives the zone
        /// rebuilds their own edits cause.
        /// </summary>
        private List<SelectionZoneZ> SelectedFieldZones => Zones.Where(p => p.GetIsSelected() && !p.GetSearchResultVisibility()).ToList();

        public int ZonesCount => Zones.Count;

        /// <summary>
        /// 1-based position of the first selected zone, 0 when none is selected.
        /// </summary>
        public int SelectedZoneIndex => Zones.FindIndex(p => p.GetIsSelected()) + 1;

        /// <summary>
        /// SelectedZoneIndex is 1-based, so subtracting 2 gives the previous 0-based position: a
        /// selected zone at position 3 has index 4, which leads to 2. With none selected, -2 wraps
        /// to the second-last zone.
        /// </summary>
        internal void SelectPrevZone() => SelectZone(SelectedZoneIndex - 2);

        /// <summary>
        /// The 1-based index equals the next 0-based position: none selected gives 0 (the first
        /// zone), and the last zone wraps to 0 in SelectZone.
        /// </summary>
        internal void SelectNextZone() => SelectZone(SelectedZoneIndex);

        private void SelectZone(int index)
        {
            if (!Zones.Any())
            {
                return;
            }

            // Wraps any index from -Count upward: with 5 zones, -1 becomes 4 and 5 becomes 0.
            index = (index + Zones.Count) % Zones.Count;
            for (var i = 0; i < Zones.Count; i++)
            {
                // Exactly one zone ends up selected and active; every other zone, search hits
                // included, is cleared.
                Zones[i].IsSelected = i == index;
                Zones[i].IsActive = i == index;
            }

            RefreshActions();
            // Redraws the zones first and then asks the page to scroll the active zone into view.
            Parent.StateHasChanged(ViewRegions.Zones);
            Parent.StateHasChanged?.Invoke(ViewRegions.ActiveZoneIntoView);
        }

        /// <summary>
        /// Rebuilds the zones of the shown page: every located alternative of the document's fields, then the
        /// content search hits. Selected alternatives stay selected. Nothing is built before the image size is
        /// known, since zones are scaled by it.
        /// </summary>
        public void UpdateZoneSelectionZones()
        {
            // Selection is remembered by alternative, because the rebuild creates new zone objects
            // while the alternatives stay in the extraction results.
            var selected = Zones.Where(p => p.GetIsSelected()).Select(p => p.GetCurrentAlternative()).ToList();
            Zones.Clear();
            if (ImageWidth != 0 && _document != null && CurrentValidationPage != null)
            {
                foreach (var result in _document.ExtractionResults.Results)
                {
                    // Only alternatives with a Line (a location) on this page and medium get a
                    // zone.
                    foreach (var alt in result.Alternatives.Where(p => p.Line != null && p.PageIndex == PageIndex && p.MediaIndex == CurrentMediaIndex))
                    {
                        Zones.Add(new SelectionZoneZ(ImageWidth, ImageHeight, alt, result, Settings, CurrentValidationPage, false, this));
                    }
                }

                // Search hits are matched by document and page index and are attached to the zone
                // selection field; they are built with the flag true, unlike the field zones
                // above.
                foreach (var alt in Parent.ContentSearchResults.Where(p => p.Document == _document && p.PageIndex == PageIndex).SelectMany(p => p.Alternatives))
                {
                    Zones.Add(new SelectionZoneZ(ImageWidth, ImageHeight, alt, Parent.ZoneSelectionField, Settings, CurrentValidationPage, true, this));
                }

                // Alternatives removed since the last rebuild no longer have a zone, so their
                // selection is dropped.
                Zones.Where(p => selected.Contains(p.GetCurrentAlternative())).ToList().ForEach(p => p.IsSelected = true);
            }

            // Runs even when no zones were built, so the grid is emptied along with them.
            SelectedZonesGrid.Clear();
            SelectedZonesGrid.AddRange(Zones.Where(p => p.GetIsSelected()));
            Parent.StateHasChanged?.Invoke(ViewRegions.Zones);
        }

        /// <summary>
        /// Rebuilds the comment markers of the shown page; the selected comment stays selected.
        /// </summary>
        public void UpdatePageCommentZones(bool refreshView)
        {
            // Remembered by comment Id, since the markers are rebuilt as new objects.
            var selected = PageCommentZones.FirstOrDefault(p => p.GetIsSelected())?.Id;
            PageCommentZones.Clear();
            // Unlike the zones, the markers are built without checking the image size; no shown
            // page leaves the list empty.
            if (CurrentValidationPage != null)
            {
                foreach (var comment in CurrentValidationPage.Comments)
                {
                    PageCommentZones.Add(new PageCommentZone(ImageWidth, ImageHeight, comment, CurrentValidationPage, this) { IsSelected = comment.Id == selected });
                }
            }

            // Passing false lets a caller rebuild the markers and redraw later itself.
            if (refreshView)
            {
                Parent.StateHasChanged?.Invoke(ViewRegions.Zones);
            }
        }

        /// <summary>
        /// The OCR lines of the shown page within the rectangle (fractions of the page), each cut to its words
        /// inside it. A page without lines gives its words inside the rectangle as one line.
        /// </summary>
        internal List<OcrLine> GetZonesInSelection(double left, double top, double right, double bottom)
        {
            // Prefers an OCR result with a profile, then any OCR result, then whatever result
            // comes first.
            var ocrResult = CurrentMedium?.OcrResults?.FirstOrDefault(p => p.ResultType == RecogResultTypes.Ocr && p.ProfileId != Guid.Empty)
                            ?? CurrentMedium?.OcrResults?.FirstOrDefault(p => p.ResultType == RecogResultTypes.Ocr)
                            ?? CurrentMedium?.OcrResults?.FirstOrDefault();
            // Without a matching OCR page the method gives null, not an empty list, so callers
            // have to check for null.
            var ocrPage = ocrResult?.Pages.FirstOrDefault(p => p.PageIndex == PageIndex);
            if (ocrPage == null)
            {
                return null;
            }

            // An overlap test: a word that touches or partly crosses the rectangle counts as
            // inside.
            bool Inside(OcrWord w) => w.Right >= left && w.Left <= right && w.Bottom >= top && w.Top <= bottom;
            // A page with no lines has all its words treated as one line.
            var lines = ocrPage.Lines.Any() ? ocrPage.Lines : new List<OcrLine> { new OcrLine { Words = ocrPage.Words } };
            // Builds new OcrLine objects, so the OCR result is not changed; lines with no word
            // inside are dropped. Example: a rectangle over two words of a three-word line gives
            // one line of those two words.
            return lines.Select(line => new OcrLine { Words = line.Words.Where(Inside).ToList() })
                .Where(line => line.Words.Any())
                .ToList();
        }

        /// <summary>
        /// A zone drawn on the page becomes a located alternative of the zone selection field, with the text under
        /// it as its value and the last description value given, and is selected.
        /// </summary>
        public void SetFieldValue(string value, double x1, double y1, double width, double height, int pageIndex, bool isMultiZone)
        {
            // Without a zone selection field the drawn zone is discarded.
            var field = Parent.ZoneSelectionField;
            if (field == null)
            {
                return;
            }

            // The drawn zone becomes a full-confidence alternative marked as changed in
            // validation, with the parent's LastRefusalGround as its description value.
            var alt = new Alternative
            {
                Value = value,
                Confidence = 100,
                PageIndex = pageIndex,
                MediaIndex = CurrentMediaIndex,
                DescriptionValue = Parent.LastRefusalGround,
                IsValidationModified = true,
                Line = new OcrLine { Words = { new OcrWord { PageIndex = pageIndex, Left = x1, Top = y1, Width = width, Height = height, Text = value } } },
            };
            alt.InheritPropertiesFromResult(field);
            field.Alternatives.Add(alt);
            // Undo of this entry removes the alternative from the field again.
            _undoItems.Add(new UndoItem(_document, new List<IAlternative> { alt }, UndoItem.UndoActions.Added, field));

            // Deselecting first keeps the rebuild from restoring the old selection, so only the
            // new zone ends up selected.
            Zones.ForEach(p => p.IsSelected = false);
            UpdateZoneSelectionZones();
            Zones.Where(p => p.GetCurrentAlternative() == alt).ToList().ForEach(p => p.IsSelected = true);
            // The grid is refilled because the rebuild above ran before the new zone was selected.
            SelectedZonesGrid.Clear();
            SelectedZonesGrid.AddRange(Zones.Where(p => p.GetIsSelected()));
        }

        public void DeleteSelectedZones()
        {
            var zones = SelectedFieldZones;
            foreach (var zone in zones)
            {
                // Each zone gets its own undo entry, so deleting three zones takes three Undo
                // calls to restore; Undo adds them back at the end of the list.
                zone.GetExtractionResult().Alternatives.Remove(zone.GetCurrentAlternative());
                _undoItems.Add(new UndoItem(_document, new List<IAlternative> { zone.GetCurrentAlternative() }, UndoItem.UndoActions.Removed, zone.GetExtractionResult()));
            }

            UpdateZoneSelectionZones();
            RefreshActions();
        }

        /// <summary>
        /// The zones of the same field that overlap the selected zone are joined into it: one box around them all
        /// and their texts in reading order.
        /// </summary>
        internal void MergeOverlapToSelectedZone()
        {
            // Merging needs a selected field zone; search hits alone do nothing.
            var zone = SelectedResizableZone;
            if (zone == null)
            {
                return;
            }

            var alt = zone.GetCurrentAlternative();
            var result = zone.GetExtractionResult();
            // Only alternatives of the same field on the same page and medium count, and boxes
            // that merely touch also count as overlapping.
            var overlapping = result.Alternatives.Where(p => p != alt && p.Line != null && p.PageIndex == alt.PageIndex && p.MediaIndex == alt.MediaIndex
                && p.Line.Left <= alt.Line.Right && p.Line.Right >= alt.Line.Left && p.Line.Top <= alt.Line.Bottom && p.Line.Bottom >= alt.Line.Top).ToList();
            if (!overlapping.Any())
            {
                return;
            }

            // Reading order is top first, then left. Example: A at top 0.1 left 0.5, B at top 0.1
            // left 0.2 and C at top 0.3 give the text "B A C".
            var joined = overlapping.Append(alt).OrderBy(p => p.Line.Top).ThenBy(p => p.Line.Left).ToList();
            alt.Value = string.Join(" ", joined.Select(p => p.Value));
            alt.Line = new OcrLine { Words = joined.SelectMany(p => p.Line.Words).ToList() };
            alt.Line.MergeWords();
            alt.IsValidationModified = true;
            // Undo of this entry re-adds the absorbed alternatives; it does not change the merged
            // value and line of the selected one.
            overlapping.ForEach(p => result.Alternatives.Remove(p));
            _undoItems.Add(new UndoItem(_document, overlapping, UndoItem.UndoActions.Removed, result));
            UpdateZoneSelectionZones();
        }

        /// <summary>
        /// A selected search hit becomes a zone of the zone selection field.
        /// </summary>
        internal void PromoteSelectedZone()
        {
            var field = Parent.ZoneSelectionField;
            // Only selected zones built as search hits are promoted.
            var hits = Zones.Where(p => p.GetIsSelected() && p.GetSearchResultVisibility()).ToList();
            if (field == null || !hits.Any())
            {
                return;
            }

            // All promoted hits share one undo entry, so one Undo removes them together.
            var added = hits.Select(p => AddAlternative(field, p.GetCurrentAlternative(), Parent.LastRefusalGround)).ToList();
            _undoItems.Add(new UndoItem(_document, added, UndoItem.UndoActions.Added, field));
            UpdateZoneSelectionZones();
            RefreshActions();
        }

        /// <summary>
        /// Copies the found value and location into a new full-confidence alternative of the given
        /// result, adds it there and returns it for the undo entry.
        /// </summary>
        private static IAlternative AddAlternative(IExtractionResult result, IAlternative found, string descriptionValue)
        {
            var alt = new Alternative
            {
                Value = found.Value,
                Line = found.Line,
                PageIndex = found.PageIndex,
                MediaIndex = found.MediaIndex,
                Confidence = 100,
                DescriptionValue = descriptionValue,
                IsValidationModified = true,
            };
            alt.InheritPropertiesFromResult(result);
            result.Alternatives.Add(alt);
            return alt;
        }

        /// <summary>
        /// The documents of a scope, each with the page it is limited to (-1 for all its pages).
        /// </summary>
        private List<(WorkflowDocument Document, int PageIndex)> Targets(SearchLocations location)
        {
            // Page limits to the shown page, Document to all its pages, BatchInvalid to documents
            // not marked externally valid; Batch and any other value take every document of the
            // batch.
            switch (location)
            {
                case SearchLocations.Page:
                    return new() { (_document, PageIndex) };
                case SearchLocations.Document:
                    return new() { (_document, -1) };
                case SearchLocations.BatchInvalid:
                    return Parent.Documents.Select(p => p.Document).Where(p => !p.IsExternalProcessValid).Select(p => (p, -1)).ToList();
                default:
                    return Parent.Documents.Select(p => (p.Document, -1)).ToList();
            }
        }

        /// <summary>
        /// Removes, within the scope, every zone of the selected zones' fields whose value matches one of them
        /// (cleaned, ignoring case). With storeValues the values are kept in the dossier's blacklist of that scope.
        /// </summary>
        internal void DeleteField(SearchLocations location, bool storeValues)
        {
            // Values are taken once each and blank texts are skipped; if no value is left, nothing
            // matches.
            var selected = SelectedFieldZones;
            var values = selected.Select(p => p.GetText()).Where(p => !string.IsNullOrWhiteSpace(p)).Distinct().ToList();
            var count = 0;
            foreach (var (document, pageIndex) in Targets(location))
            {
                // Fields are matched by name, because each document holds its own extraction
                // results.
                foreach (var result in document.ExtractionResults.Results.Where(r => selected.Any(z => z.GetExtractionResult().ExtractionField.Name == r.ExtractionField.Name)))
                {
                    // A page index below 0 covers every page; alternatives without a Line are
                    // never removed.
                    var removed = result.Alternatives.Where(p => p.Line != null && (pageIndex < 0 || p.PageIndex == pageIndex)
                        && values.Any(v => BwListingHelper.IsCleanedMatch(v, p.Value, true))).ToList();
                    removed.ForEach(p => result.Alternatives.Remove(p));
                    if (removed.Any())
                    {
                        // One entry per field per document: blacklisting across three documents
                        // can need three Undo calls.
                        _undoItems.Add(new UndoItem(document, removed, UndoItem.UndoActions.BlackListed, result));
                        count += removed.Count;
                    }
                }
            }

            // The or pattern applies to location only, so values are stored only for the two batch
            // scopes and never for Page or Document.
            if (storeValues && location is SearchLocations.Batch or SearchLocations.BatchInvalid)
            {
                var list = location == SearchLocations.Batch ? Parent.DossierRemoveValuesAll : Parent.DossierRemoveValuesInvalid;
                list.AddRange(values);
                _undoItems.Add(new UndoItem(_document, null, location == SearchLocations.Batch ? UndoItem.UndoActions.DossierRemoveValuesAllAdd : UndoItem.UndoActions.DossierRemoveValuesInvalidAdd, null) { Values = values });
            }

            // The count is reported even when it is 0.
            Parent.SendMessage(Translation.Message_BlackList_Zones_Result, new[] { count.ToString() });
            UpdateZoneSelectionZones();
            RefreshActions();
        }

        /// <summary>
        /// Finds, within the scope, the text of each selected zone (the content search's whole-word match) and adds
        /// every hit that its field does not hold yet as a zone with the same description value. With storeValues
        /// the values are kept in the dossier's whitelist of that scope.
        /// </summary>
        internal async Task ExtrapolateField(SearchLocations location, bool storeValues)
        {
            var selected = SelectedFieldZones;
            var targets = Targets(location);
            var count = 0;
            foreach (var zone in selected.Where(p => !string.IsNullOrWhiteSpace(p.GetText())))
            {
                var fieldName = zone.GetExtractionResult().ExtractionField.Name;
                // One search runs per selected zone over every target document; the page limit is
                // applied to the hits afterwards.
                var response = await new ContentSearchService().SearchAsync(new ContentSearchRequest(zone.GetText(), targets.Select(p => p.Document)), null, CancellationToken.None);
                foreach (var (document, pageIndex) in targets)
                {
                    // Documents without a field of that name are skipped.
                    var result = document.ExtractionResults.Results.FirstOrDefault(p => p.ExtractionField.Name == fieldName);
                    if (result == null)
                    {
                        continue;
                    }

                    // A hit overlapping any located alternative of the field is skipped, which
                    // also keeps the selected zone itself from being added again. Since each hit
                    // is added before the next is tested, two overlapping hits in one response
                    // yield one zone.
                    var added = response.Results.Where(p => p.Document == document && (pageIndex < 0 || p.PageIndex == pageIndex))
                        .SelectMany(p => p.Alternatives)
                        .Where(found => !result.Alternatives.Any(p => p.Line != null && p.PageIndex == found.PageIndex && p.MediaIndex == found.MediaIndex
                            && p.Line.Left <= found.Line.Right && p.Line.Right >= found.Line.Left && p.Line.Top <= found.Line.Bottom && p.Line.Bottom >= found.Line.Top))
                        .Select(found => AddAlternative(result, found, zone.GetDescriptionValue()))
                        .ToList();
                    if (added.Any())
                    {
                        _undoItems.Add(new UndoItem(document, added, UndoItem.UndoActions.Added, result));
                        count += added.Count;
                    }
                }

                // Stored per zone, so each value gets its own undo entry.
                if (storeValues && location is SearchLocations.Batch or SearchLocations.BatchInvalid)
                {
                    var pair = new KeyValuePair<string, string>(zone.GetText(), zone.GetDescriptionValue());
                    (location == SearchLocations.Batch ? Parent.DossierExtrapolateValuesAll : Parent.DossierExtrapolateValuesInvalid).Add(pair);
                    _undoItems.Add(new UndoItem(_document, null, location == SearchLocations.Batch ? UndoItem.UndoActions.DossierExtrapolateValuesAllAdd : UndoItem.UndoActions.DossierExtrapolateValuesInvalidAdd, null)
                    {
                        ValueDescriptionPairs = new() { new(pair.Key, pair.Value) }
                    });
                }
            }

            Parent.SendMessage(Translation.Message_WhiteList_Result, new[] { count.ToString() });
            UpdateZoneSelectionZones();
            RefreshActions();
        }

        /// <summary>
        /// Keeps the selected zones' values in the blacklist of every batch (global) or of this dossier.
        /// </summary>
        internal void AssignToBlackList(bool isGlobal)
        {
            // isGlobal picks the global blacklist; otherwise the values go to the dossier's
            // batch-wide list.
            var values = SelectedFieldZones.Select(p => p.GetText()).Where(p => !string.IsNullOrWhiteSpace(p)).Distinct().ToList();
            (isGlobal ? Parent.DossierRemoveValuesGlobal : Parent.DossierRemoveValuesAll).AddRange(values);
            _undoItems.Add(new UndoItem(_document, null, isGlobal ? UndoItem.UndoActions.DossierRemoveValuesGlobalAdd : UndoItem.UndoActions.DossierRemoveValuesAllAdd, null) { Values = values });
            RefreshActions();
        }

        /// <summary>
        /// Keeps the selected zones' values, with their description values, in the whitelist of every batch.
        /// </summary>
        internal void AssignToWhiteList()
        {
            // Unlike the blacklist values, the pairs are not deduplicated.
            var pairs = SelectedFieldZones.Where(p => !string.IsNullOrWhiteSpace(p.GetText()))
                .Select(p => new KeyValuePair<string, string>(p.GetText(), p.GetDescriptionValue())).ToList();
            Parent.DossierExtrapolateValuesGlobal.AddRange(pairs);
            // The pairs are copied into the nullable pair type that UndoItem holds; Undo converts
            // them back to find them.
            _undoItems.Add(new UndoItem(_document, null, UndoItem.UndoActions.DossierExtrapolateValuesGlobalAdd, null)
            {
                ValueDescriptionPairs = pairs.Select(p => new KeyValuePair<string?, string?>(p.Key, p.Value)).ToList()
            });
            RefreshActions();
        }

        /// <summary>
        /// Removes every zone of the shown page or document.
        /// </summary>
        private void ClearAllZones(SearchLocations location)
        {
            // Only the Page scope limits to the shown page; any other scope clears the whole
            // document.
            var pageIndex = location == SearchLocations.Page ? PageIndex : -1;
            foreach (var result in _document.ExtractionResults.Results)
            {
                var removed = result.Alternatives.Where(p => p.Line != null && (pageIndex < 0 || p.PageIndex == pageIndex)).ToList();
                removed.ForEach(p => result.Alternatives.Remove(p));
                if (removed.Any())
                {
                    _undoItems.Add(new UndoItem(_document, removed, UndoItem.UndoActions.Removed, result));
                }
            }

            // The parent is told after all removals are done and recorded.
            Parent.RegisterClearAllFieldsActivity(_document);
            UpdateZoneSelectionZones();
            RefreshActions();
        }

        /// <summary>
        /// Also disables the UNDO action through RefreshActions.
        /// </summary>
        internal void ClearUndoItems()
        {
            _undoItems.Clear();
            RefreshActions();
        }

        /// <summary>
        /// Takes back the last change.
        /// </summary>
        private void Undo()
        {
            // Entries are taken back last-first.
            var item = _undoItems.LastOrDefault();
            if (item == null)
            {
                return;
            }

            _undoItems.Remove(item);
            switch (item.UndoAction)
            {
                case UndoItem.UndoActions.Added:
                    // Alternatives that were removed or blacklisted come back at the end of their
                    // field's list, not at their old position.
                    item.Alternatives.ForEach(p => item.ExtractionResult.Alternatives.Remove(p));
                    break;
                case UndoItem.UndoActions.Removed:
                case UndoItem.UndoActions.BlackListed:
                    item.ExtractionResult.Alternatives.AddRange(item.Alternatives);
                    break;
                case UndoItem.UndoActions.SetDescriptionValue:
                    // Each of these entries holds one alternative and its previous description
                    // value.
                    item.Alternatives.ForEach(p => p.DescriptionValue = item.OldDescriptionValue);
                    break;
                case UndoItem.UndoActions.DossierRemoveValuesGlobalAdd:
                case UndoItem.UndoActions.DossierRemoveValuesAllAdd:
                case UndoItem.UndoActions.DossierRemoveValuesInvalidAdd:
                    // The kind of the entry picks which dossier list gets the values back out.
                    var removeList = item.UndoAction == UndoItem.UndoActions.DossierRemoveValuesGlobalAdd ? Parent.DossierRemoveValuesGlobal
                        : item.UndoAction == UndoItem.UndoActions.DossierRemoveValuesAllAdd ? Parent.DossierRemoveValuesAll : Parent.DossierRemoveValuesInvalid;
                    // Loops over a copy of the recorded values.
                    item.Values.ToList().ForEach(p => removeList.Remove(p));
                    break;
                case UndoItem.UndoActions.DossierExtrapolateValuesGlobalAdd:
                case UndoItem.UndoActions.DossierExtrapolateValuesAllAdd:
                case UndoItem.UndoActions.DossierExtrapolateValuesInvalidAdd:
                    var extrapolateList = item.UndoAction == UndoItem.UndoActions.DossierExtrapolateValuesGlobalAdd ? Parent.DossierExtrapolateValuesGlobal
                        : item.UndoAction == UndoItem.UndoActions.DossierExtrapolateValuesAllAdd ? Parent.DossierExtrapolateValuesAll : Parent.DossierExtrapolateValuesInvalid;
                    // Converts each recorded pair back to the non-nullable type so it matches the
                    // entry that was added.
                    item.ValueDescriptionPairs.ForEach(p => extrapolateList.Remove(new KeyValuePair<string, string>(p.Key, p.Value)));
                    break;
            }

            UpdateZoneSelectionZones();
            RefreshActions();
        }

        /// <summary>
        /// Enables the actions that the selection allows and redraws them.
        /// </summary>
        public void RefreshActions()
        {
            // Only selected field zones count; a selected search hit alone does not enable these
            // actions.
            var hasSelection = SelectedFieldZones.Any();
            foreach (var item in Parent.ActionItems)
            {
                // Actions not named here stay enabled.
                item.IsEnabled = item.Name switch
                {
                    "SETDESCRIPTIONVALUE" or "BLACKLIST" or "WHITELIST" => hasSelection,
                    "UNDO" => _undoItems.Any(),
                    "CLEARALLFIELDS" => _document?.ExtractionResults.Results.Any(r => r.Alternatives.Any(p => p.Line != null)) == true,
                    _ => true,
                };
            }

            Parent.StateHasChanged?.Invoke(ViewRegions.Actions);
        }

        /// <summary>
        /// Opens an action (closing the others) with its choices, or closes it when it was open. The page comment
        /// action has no choices: while it is open, the next click on the page places a comment.
        /// </summary>
        internal void ComposeContextMenuActions(ActionItem item)
        {
            // Clicking an open action closes it; clicking another one opens that one and closes
            // the rest.
            var open = !item.IsSelected;
            foreach (var actionItem in Parent.ActionItems)
            {
                actionItem.IsSelected = false;
                actionItem.Items.Clear();
            }

            // The next click on the page places a comment only while PAGECOMMENT is open.
            IsCommentAdding = open && item.Name == "PAGECOMMENT";
            item.IsSelected = open;
            if (open)
            {
                switch (item.Name)
                {
                    case "CLEARALLFIELDS":
                        // Keys have the form "CLEARALLFIELDS|Page"; RunContext splits them and
                        // parses the scope back from the enum name.
                        item.Items.Add(new ActionSubItem(item.Name + "|" + SearchLocations.Page, Parent.GetTranslation(Translation.Action_Sub_CurrentPage)));
                        item.Items.Add(new ActionSubItem(item.Name + "|" + SearchLocations.Document, Parent.GetTranslation(Translation.Action_Sub_CurrentDocument)));
                        break;
                    case "PAGECOMMENT":
                        break;
                    default:
                        // Other actions get one choice whose key is the action name itself.
                        item.Items.Add(new ActionSubItem(item.Name, item.DisplayName));
                        break;
                }
            }

            Parent.StateHasChanged?.Invoke(ViewRegions.Actions);
        }

        /// <summary>
        /// Runs the choice of an open action and closes it.
        /// </summary>
        internal void RunContext(string key)
        {
            // Every action closes before the choice runs.
            foreach (var actionItem in Parent.ActionItems)
            {
                actionItem.IsSelected = false;
                actionItem.Items.Clear();
            }

            // Only CLEARALLFIELDS keys carry a second part.
            var parts = key.Split('|');
            switch (parts[0])
            {
                case "SETDESCRIPTIONVALUE":
                    ShowDescriptionValueDialog(false);
                    break;
                case "BLACKLIST":
                    Parent.ShowBwListingOptionsDialog(true);
                    break;
                case "WHITELIST":
                    Parent.ShowBwListingOptionsDialog(false);
                    break;
                case "UNDO":
                    Undo();
                    break;
                case "CLEARALLFIELDS":
                    var location = Enum.Parse<SearchLocations>(parts[1]);
                    // The zones are cleared only in the confirm callback, after the user agrees.
                    ModalService.ShowPopupConfirm(Parent.GetTranslation(Translation.Message_ClearFields_Title), Parent.GetTranslation(Translation.Message_ClearFields_Confirm),
                        () => ClearAllZones(location), false, false, false, true);
                    break;
            }

            Parent.StateHasChanged?.Invoke(ViewRegions.Actions);
        }

        /// <summary>
        /// Shows the selected page comment, read-only or to edit. Saving stores its text; an emptied comment is
        /// removed.
        /// </summary>
        public void ShowPageCommentDialog(bool isReadOnly)
        {
            var zone = PageCommentZones.FirstOrDefault(p => p.GetIsSelected());
            if (zone == null)
            {
                return;
            }

            // The save callback below holds on to this comment and page, not to the selected
            // marker.
            var comment = zone.GetActiveComment();
            var page = zone.GetActiveValidationPage();
            Parent.PageCommentDialogVm = new PageCommentDialogViewModel(comment.Text, comment.CreatedBy, comment.Created, () =>
            {
                // Keeps the old text if the dialog view model is gone.
                comment.Text = Parent.PageCommentDialogVm?.Comment ?? comment.Text;
                // An emptied or whitespace-only comment is taken off the page.
                if (string.IsNullOrWhiteSpace(comment.Text))
                {
                    page.Comments.Remove(comment);
                }

                Parent.PageCommentDialogVm = null;
                UpdatePageCommentZones(true);
                Parent.StateHasChanged(ViewRegions.Dialogs);
            }, isReadOnly);
            Parent.StateHasChanged(ViewRegions.Dialogs);
        }

        /// <summary>
        /// Asks the description value of the selected zones, from the settings' dictionary or as free text.
        /// </summary>
        public void ShowDescriptionValueDialog(bool isFreeText)
        {
            // This snapshot is what the save callback later changes, even if the selection changes
            // while the dialog is open.
            var zones = SelectedFieldZones;
            if (!zones.Any())
            {
                return;
            }

            // The dialog starts from the first selected zone's description value.
            Parent.ZoneDescriptionTextDialogVm = new ZoneDescriptionTextDialogViewModel(zones[0].GetDescriptionValue(), Settings.DescriptionValueDictionary, () =>
            {
                var value = Parent.ZoneDescriptionTextDialogVm.DescriptionValue;
                foreach (var zone in zones)
                {
                    // Each zone is recorded before its value changes, so OldDescriptionValue holds
                    // the previous value; changing three zones needs three Undo calls to take
                    // back.
                    _undoItems.Add(new UndoItem(_document, new List<IAlternative> { zone.GetCurrentAlternative() }, UndoItem.UndoActions.SetDescriptionValue, zone.GetExtractionResult())
                    {
                        OldDescriptionValue = zone.GetDescriptionValue()
                    });
                    zone.DescriptionValue = value;
                }

                Parent.ZoneDescriptionTextDialogVm = null;
                UpdateZoneSelectionZones();
                RefreshActions();
                Parent.StateHasChanged(ViewRegions.Dialogs);
            }, Parent.Localize, isFreeText);
            Parent.StateHasChanged(ViewRegions.Dialogs);
        }

        /// <summary>
        /// Only drops references and empties the lists; a second call does nothing.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            Zones.Clear();
            PageCommentZones.Clear();
            SelectedZonesGrid.Clear();
            _undoItems.Clear();
            _currentMedium = null;
            _currentImageBase64 = null;
            _document = null;
            Settings = null;
            ModalService = null;
            Parent = null;
            _isDisposed = true;
        }
    }
}
