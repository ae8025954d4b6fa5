/*
 * Receives calls from the browser-side zone viewer through [JSInvokable] methods and applies them
 * to the batch view model and its ImageViewerViewModel. Clicks, double clicks, drawn rectangles,
 * zone moves and key presses change the IsSelected and IsActive flags on zones and page comment
 * zones, and may add page comments or field values. Most handlers then ask the view model to
 * refresh its actions and re-render the zones region. Every handler except
 * HideReadOnlyPageCommentDialog catches exceptions, logging or ignoring them, so they are not
 * passed back to JavaScript.
 */
using Microsoft.JSInterop;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Portal.Data.ZoneSelection.ImageViewerViewModels;
using Serilog;

namespace Brateria.Enterprise.Portal.Data.ZoneSelection
{
    public class JsInteropHelper : IDisposable
    {
        #region prop 
        private bool _isDisposed;
        /// <summary>
        /// Every handler goes through this view model; its ImageViewerViewModel holds the zones and
        /// page comment zones being edited.
        /// </summary>
        public ZoneSelectionBatchViewModel ViewModel { get; set; }
        #endregion
        #region ctor
        public JsInteropHelper(ZoneSelectionBatchViewModel vm)
        {
            ViewModel = vm;
        }
        #endregion

        [JSInvokable]
        public void HideReadOnlyPageCommentDialog()
        {
            ViewModel.HideReadOnlyPageCommentDialog();
        }

        #region Javascript methods
        /// <summary>
        /// Applies a selection change reported by the viewer. Only the first id in each array is
        /// used to find the added or removed item; the full arrays matter only when ordinary zones
        /// are marked. Three cases are checked in order: a page comment zone was clicked, a text
        /// zone was clicked while comment adding is on, or plain zones were selected or deselected.
        /// The refresh and re-render still run after a logged exception.
        /// </summary>
        [JSInvokable]
        public void UpdateSelectedZones(Guid[] idsAdd, Guid[] idsRemove, bool removeAll)
        {
            var vm = ViewModel.ImageViewerViewModel;

            try
            {
                Log.Debug("Start UpdateSelectedZones");
                SelectionZoneZ? zAdded = null;
                SelectionZoneZ? zRemoved = null;
                PageCommentZone? pcZAdded = null;
                bool isPageCommentAdding = false;

                if (idsAdd.Any())
                {
                    // The first added id is looked up in both collections; a match among page
                    // comment zones takes priority below.
                    zAdded = vm.Zones.FirstOrDefault(p => p.Id == idsAdd.First());
                    pcZAdded = vm.PageCommentZones.FirstOrDefault(p => p.Id == idsAdd.First());
                }
                if (idsRemove.Any())
                {
                    zRemoved = vm.Zones.FirstOrDefault(p => p.Id == idsRemove.First());
                }
                //////////////////////////////////// Page comment is used
                if (pcZAdded != null)
                {
                    // Clicking a page comment clears every selection in both collections so only
                    // that comment stays selected. It then opens the comment dialog with true,
                    // whereas the adding paths pass false.
                    foreach (var item in vm.Zones)
                    {
                        item.IsSelected = false;
                        item.IsActive = false;
                    }
                    foreach (var item in vm.PageCommentZones)
                    {
                        item.IsSelected = false;
                        item.IsActive = false;
                    }
                    pcZAdded.IsSelected = true;
                    vm.ShowPageCommentDialog(true);
                }
                else
                {
                    // Any other click closes a read-only page comment dialog that may be open.
                    ViewModel.HideReadOnlyPageCommentDialog();
                }
                //////////////////////////////////// Page comment is adding
                if ((zAdded != null) && vm.IsCommentAdding)
                {
                    // The comment is anchored at the top-left corner of the clicked zone's current
                    // alternative line; an existing comment at exactly that position is reused
                    // instead of adding a duplicate.
                    var line = zAdded.GetCurrentAlternative().Line;
                    var comment = zAdded.GetActiveValidationPage().Comments.FirstOrDefault
                        (p => p.Top == line.Top && p.Left == line.Left);
                    if (comment == null)
                    {
                        comment = new ValidationPageComment(line.Left, line.Top, "",
                            ViewModel.ActiveUserName);
                        zAdded.GetActiveValidationPage().Comments.Add(comment);
                    }
                    // The comment zones are rebuilt so the comment gets a zone, which is then
                    // found by comment id, falling back to the last zone.
                    vm.UpdatePageCommentZones(true);
                    foreach (var item in vm.Zones)
                    {
                        item.IsSelected = false;
                        item.IsActive = false;
                    }
                    foreach (var item in vm.PageCommentZones)
                    {
                        item.IsSelected = false;
                        item.IsActive = false;
                    }
                    var pczAdded = vm.PageCommentZones.FirstOrDefault(p => p.Id == comment.Id)
                        ?? vm.PageCommentZones.LastOrDefault();
                    if (pczAdded != null)
                    {
                        pczAdded.IsSelected = true;
                        vm.ShowPageCommentDialog(false);
                        isPageCommentAdding = true;
                    }
                    // Comment adding mode ends after one comment, even when no zone was found for
                    // it.
                    vm.IsCommentAdding = false;
                }
                //////////////////////////////////// Selecting zones
                if ((!isPageCommentAdding) && (pcZAdded == null) && (zAdded != null || zRemoved != null))
                {
                    // Runs only when neither comment case handled the click. Page comment zones
                    // are cleared. A zone whose id is in idsAdd is selected; otherwise a zone in
                    // idsRemove, or any zone when removeAll is set, is deselected and deactivated.
                    // Zones in neither array keep their state.
                    foreach (var item in vm.PageCommentZones)
                    {
                        item.IsSelected = false;
                        item.IsActive = false;
                    }
                    foreach (var item in vm.Zones)
                    {
                        if (idsAdd.Contains(item.Id)) item.IsSelected = true;
                        else if (removeAll || idsRemove.Contains(item.Id))
                        {
                            item.IsSelected = false;
                            item.IsActive = false;
                        }
                    }
                }
                Log.Debug("End UpdateSelectedZones");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error setting Selected zones");
            }
            vm.RefreshActions();
            ViewModel.StateHasChanged(ViewRegions.Zones);
        } // UpdateSelectedZones

        /// <summary>
        /// A double click on a zone opens the description/value dialog. On a page comment zone it
        /// selects only that comment and opens the comment dialog. Unknown ids change nothing, and
        /// exceptions are ignored.
        /// </summary>
        [JSInvokable]
        public void ZoneDoubleClick(Guid id)
        {
            try
            {
                var zOld = ViewModel.ImageViewerViewModel.Zones.FirstOrDefault(p => p.Id == id);
                if (zOld != null)
                {
                    ViewModel.ImageViewerViewModel.ShowDescriptionValueDialog(false);
                }
                else
                {
                    var pczOld = ViewModel.ImageViewerViewModel.PageCommentZones.FirstOrDefault(p => p.Id == id);
                    if (pczOld != null)
                    {
                        foreach (var item in ViewModel.ImageViewerViewModel.Zones)
                        {
                            item.IsSelected = false;
                            item.IsActive = false;
                        }
                        foreach (var item in ViewModel.ImageViewerViewModel.PageCommentZones)
                        {
                            item.IsSelected = false;
                            item.IsActive = false;
                        }
                        pczOld.IsSelected = true;
                        ViewModel.ImageViewerViewModel.ShowPageCommentDialog(false);
                    }
                }
            }
            catch (Exception)
            {
            }
            ViewModel.ImageViewerViewModel.RefreshActions();
            ViewModel.StateHasChanged(ViewRegions.Zones);
        } // ZoneDoubleClick

        /// <summary>
        /// Handles a rectangle from the viewer, in the same units as ImageWidth and ImageHeight. In
        /// TextSelection mode it either adds a page comment at the start point or turns recognized
        /// lines inside the rectangle into field values. In FixedSelection mode it sets an empty
        /// field value covering the rectangle itself. Coordinates are divided by the image size and
        /// clamped to 0..1: startX 300 on a 600-wide image gives 0.5, and anything past the edge
        /// gives 1.
        /// </summary>
        [JSInvokable]
        public void HandleZoneSelection(double startX, double startY, double width, double height, MouseHandlingMode mouseHandlingMode)
        {
            try
            {
                Log.Debug("Start HandleZoneSelection");
                var vm = ViewModel.ImageViewerViewModel;

                // Every zone and page comment zone is deselected before either mode runs.
                foreach (var item in ViewModel.ImageViewerViewModel.Zones)
                {
                    item.IsSelected = false;
                    item.IsActive = false;
                }
                foreach (var item in ViewModel.ImageViewerViewModel.PageCommentZones)
                {
                    item.IsSelected = false;
                    item.IsActive = false;
                }

                if (mouseHandlingMode == MouseHandlingMode.TextSelection)
                {
                    if (vm.IsCommentAdding)
                    {
                        // The comment is placed at the clamped start point only; width and height
                        // are ignored.
                        vm.CurrentValidationPage.Comments.Add(
                                new ValidationPageComment(
                                    Math.Max(Math.Min(startX / vm.ImageWidth, 1), 0),
                                    Math.Max(Math.Min(startY / vm.ImageHeight, 1), 0),
                                    "", ViewModel.ActiveUserName));
                        vm.UpdatePageCommentZones(true);
                        // Relies on the rebuilt list ending with the zone of the comment just
                        // added.
                        vm.PageCommentZones.Last().IsSelected = true;
                        vm.ShowPageCommentDialog(false);
                        vm.IsCommentAdding = false;
                    }
                    else
                    {
                        // Without the ZsPreviews claim the method returns here and skips the
                        // refresh calls and the scroll into view at the end.
                        if (!ViewModel.HasGeneralClaim(ClaimTypesGeneral.ZsPreviews)) return;
                        //////////////////////////////////////// Image ratio drawing to image
                        var zLeft = Math.Max(Math.Min(startX / vm.ImageWidth, 1), 0);
                        // A negative width or height from dragging up or left puts the end before
                        // the start. The Min and Max in the zone query restore the order, so start
                        // 0.6 and end 0.4 become 0.4 to 0.6.
                        var zTop = Math.Max(Math.Min(startY / vm.ImageHeight, 1), 0);
                        var zRight = Math.Max(Math.Min((startX + width) / vm.ImageWidth, 1), 0);
                        var zBottom = Math.Max(Math.Min((startY + height) / vm.ImageHeight, 1), 0);
                        //////////////////////////////////////// Lines in area
                        var lines = vm.GetZonesInSelection(Math.Min(zLeft, zRight), Math.Min(zTop, zBottom),
                            Math.Max(zLeft, zRight), Math.Max(zTop, zBottom));
                        if (lines != null)
                        {
                            foreach (var line in lines)
                            {
                                // A line is skipped when some zone whose GetSearchResultVisibility
                                // is false already holds it. Its current alternative's value must
                                // contain the line text, and its box must enclose the line within
                                // 0.0003 on each side. Every other line becomes a field value on
                                // its own page.
                                if (vm.Zones.Any(p => !p.GetSearchResultVisibility()
                                    && p.GetCurrentAlternative().Value.Contains(line.Text)
                                     && (line.Left >= p.GetCurrentAlternative().Line.Left - 0.0003)
                                     && (line.Right <= p.GetCurrentAlternative().Line.Right + 0.0003)
                                     && (line.Top >= p.GetCurrentAlternative().Line.Top - 0.0003)
                                     && (line.Bottom <= p.GetCurrentAlternative().Line.Bottom + 0.0003))) continue;
                                vm.SetFieldValue(line.Text, line.Left, line.Top, line.Width,
                                    line.Height, line.PageIndex, false);
                            } // foreach
                        }
                    }
                    ViewModel.ImageViewerViewModel.RefreshActions();
                    ViewModel.StateHasChanged(ViewRegions.Zones);
                }
                if (mouseHandlingMode == MouseHandlingMode.FixedSelection)
                {
                    if (!ViewModel.HasGeneralClaim(ClaimTypesGeneral.ZsPreviews)) return;
                    //////////////////////////////////////// Image ratio drawing to image
                    var zLeft = Math.Max(Math.Min(startX / vm.ImageWidth, 1), 0);
                    var zTop = Math.Max(Math.Min(startY / vm.ImageHeight, 1), 0);
                    var zRight = Math.Max(Math.Min((startX + width) / vm.ImageWidth, 1), 0);
                    var zBottom = Math.Max(Math.Min((startY + height) / vm.ImageHeight, 1), 0);

                    // The zone is stored as its top-left corner and absolute size, so a drag in
                    // any direction gives the same zone on the viewer's current page.
                    vm.SetFieldValue(
                                       "",
                                        Math.Min(zLeft, zRight),
                                        Math.Min(zTop, zBottom),
                                        (zRight > zLeft) ? (zRight - zLeft) : (zLeft - zRight),
                                        (zBottom > zTop) ? (zBottom - zTop) : (zTop - zBottom),
                                        vm.PageIndex,
                                        true);
                    ViewModel.ImageViewerViewModel.RefreshActions();
                    ViewModel.StateHasChanged(ViewRegions.Zones);
                }
                // Asks the view to bring the active zone into view after either mode; for any
                // other mode this is the only update made.
                ViewModel.StateHasChanged?.Invoke(ViewRegions.ActiveZoneIntoView);
                Log.Debug("End HandleZoneSelection");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error handling the zone selection area");
                // On failure the zones are still refreshed, so the viewer reflects whatever state
                // was reached.
                ViewModel.ImageViewerViewModel.RefreshActions();
                ViewModel.StateHasChanged(ViewRegions.Zones);
            }
        } // HandleZoneSelection

        /// <summary>
        /// Stores the position and size reported after a zone was moved or resized, as given and
        /// without clamping, and marks the zone active. An unknown id makes First throw, which is
        /// logged; the zones region re-renders either way.
        /// </summary>
        [JSInvokable]
        public void UpdateZoneModified(Guid id, double left, double top, double width, double height)
        {
            try
            {
                Log.Debug("Start UpdateZoneModified {@zoneid}", new { id });
                var z = ViewModel.ImageViewerViewModel.Zones.First(p => p.Id == id);
                z.X = left;
                z.Y = top;
                z.Width = width;
                z.Height = height;
                z.IsActive = true;
                Log.Debug("End UpdatezoneModified");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error handling the modified zone");
            }
            ViewModel.StateHasChanged(ViewRegions.Zones);
        }
        /// <summary>
        /// Maps browser key codes to view model commands for Enter, D, B, E, M, Space and Delete; T
        /// and all other keys do nothing. Only the D and B cases request a re-render here, and
        /// exceptions are ignored.
        /// </summary>
        [JSInvokable]
        public void HandleKeyDown(int key)
        {
            try
            {
                var vm = ViewModel.ImageViewerViewModel;
                switch (key)
                {
                    case 13:
                        ViewModel.EnterKeyPressed();
                        break;
                    case 68: // D
                        ViewModel.IsShowDocumentFieldsCollectionDialog = true;
                        ViewModel.StateHasChanged(ViewRegions.Dialogs);
                        break;
                    case 66: // B
                        ViewModel.IsShowBatchFieldsCollectionDialog = true;
                        ViewModel.StateHasChanged(ViewRegions.Dialogs);
                        break;
                    case 69: // E
                        // Toggles the admin buttons without requesting a re-render.
                        ViewModel.IsShowAdminButtons = !ViewModel.IsShowAdminButtons;
                        break;
                    case 77: // M
                        vm.MergeOverlapToSelectedZone();
                        break;
                    case 32: // Space
                        vm.PromoteSelectedZone();
                        break;
                    case 46: // Del
                        vm.DeleteSelectedZones();
                        break;
                    case 84: // T
                        break;
                    default: break;
                }
            }
            catch (Exception)
            {
            }
        } // HandleKeyDown
        #endregion

        #region Dispose
        public void Dispose()
        {
            Log.Debug("Disposing ZoneSelection");
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool disposing)
        {
            Log.Debug("Disposing ZoneSelection {disposing}", disposing);
            if (_isDisposed)
            {
                return;
            }
            if (disposing)
            {
                // Only the reference is released; the view model itself is not disposed here.
                ViewModel = null;
            }
            _isDisposed = true;
        }
        #endregion
    }
}
