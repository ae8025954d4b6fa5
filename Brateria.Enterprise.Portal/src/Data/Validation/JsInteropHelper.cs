/*
 * Takes callbacks from browser script and applies them to a ValidationBatchViewModel.
 * HandleZoneSelection turns a dragged rectangle, given in image pixels, into fractions of the
 * image size. It then either picks the recognized text under that rectangle or stores the
 * rectangle itself as the field value. HandleKeyDown maps key codes to view-model actions, and
 * some of those actions need a user claim. Both methods read the view model passed in at
 * construction, and disposal clears it.
 */
using System;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Portal.Data.Validation.ImageViewerViewModels;
using Microsoft.JSInterop;

namespace Brateria.Enterprise.Portal.Data.Validation;

public class JsInteropHelper : IDisposable
{
    private bool _isDisposed = false; 

    public JsInteropHelper(ValidationBatchViewModel vm)
    {
        ViewModel = vm;
    }
    public ValidationBatchViewModel ViewModel { get; set; }

    [JSInvokable]
    public void UpdateSelectedZones(Guid[] idsAdd, Guid[] idsRemove, bool removeAll)
    {
    }

    [JSInvokable]
    public void ZoneDoubleClick(Guid id)
    {
    }

    [JSInvokable]
    public void HandleZoneSelection(double startX, double startY, double width, double height, MouseHandlingMode mouseHandlingMode)
    {
        try
        {
            var vm = ViewModel.ImageViewerViewModel;

            // Every zone is deselected and deactivated first, so a new drag replaces the earlier
            // selection instead of adding to it.
            foreach (var zone in ViewModel.ImageViewerViewModel.Zones)
            {
                zone.IsSelected = false;
                zone.IsActive = false;
            }

            // Each corner is divided by the image size and clamped to 0..1. For example, an image
            // width of 800 with startX 700 and width 200 gives x1 0.875, and x2 1.125 clamped to
            // 1.0.
            if (mouseHandlingMode == MouseHandlingMode.TextSelection)
            {
                // Clamp values to [0,1] range
                var x1Fraction = Math.Max(Math.Min(startX / vm.ImageWidth, 1.0), 0.0);
                var y1Fraction = Math.Max(Math.Min(startY / vm.ImageHeight, 1.0), 0.0);

                var x2Fraction = Math.Max(Math.Min((startX + width) / vm.ImageWidth, 1.0), 0.0);
                var y2Fraction = Math.Max(Math.Min((startY + height) / vm.ImageHeight, 1.0), 0.0);

                // Min and Max reorder the corners, so a drag up or left with a negative width or
                // height still gives a proper rectangle. For example, startX 400 and width -100 on
                // an 800-pixel image span 0.375 to 0.5.
                var (text, isSelected) = vm.GetZoneFromRect(Math.Min(x1Fraction, x2Fraction), Math.Min(y1Fraction, y2Fraction), Math.Max(x1Fraction, x2Fraction), Math.Max(y1Fraction, y2Fraction));
                if (text != null)
                {
                    // The matched text's own bounds and page are stored, not the dragged
                    // rectangle.
                    vm.SetFieldValue(text.Text, text.Left, text.Top, text.Width, text.Height, text.PageIndex, isSelected);
                }
                ViewModel.StateHasChanged.Invoke(ViewRegions.Zones);
                return;
            }
            if (mouseHandlingMode == MouseHandlingMode.FixedSelection)
            {
                // Clamp values to [0,1] range
                var x1Fraction = Math.Max(Math.Min(startX / vm.ImageWidth, 1.0), 0.0);
                var y1Fraction = Math.Max(Math.Min(startY / vm.ImageHeight, 1.0), 0.0);

                var x2Fraction = Math.Max(Math.Min((startX + width) / vm.ImageWidth, 1.0), 0.0);
                var y2Fraction = Math.Max(Math.Min((startY + height) / vm.ImageHeight, 1.0), 0.0);

                // The region is stored with empty text on the current page, and its size is the
                // absolute difference of the clamped corners.
                vm.SetFieldValue("", Math.Min(x1Fraction, x2Fraction), Math.Min(y1Fraction, y2Fraction), x2Fraction > x1Fraction ? x2Fraction - x1Fraction : x1Fraction - x2Fraction, y2Fraction > y1Fraction ? y2Fraction - y1Fraction : y1Fraction - y2Fraction, vm.PageIndex, true);
            }
        }
        catch (Exception e)
        {
            // Any failure above still re-renders the zones, so the view reflects the zones that
            // were already cleared.
            ViewModel.StateHasChanged.Invoke(ViewRegions.Zones);
        }
    }

    [JSInvokable]
    public void HandleKeyDown(int key)
    {
        try
        {
            // Key codes not listed here fall through and do nothing.
            switch (key)
            {
                case 13:
                    ViewModel.EnterKeyPressed();
                    return;
                case 27:
                    // Escape acts only while the lookup is visible, and then re-renders every
                    // region.
                    if (ViewModel.IsLookupVisible)
                    {
                        ViewModel.IsLookupVisible = false;
                        ViewModel.StateHasChanged.Invoke(ViewRegions.All);
                    }
                    return;
                case 69:
                    // Each of the remaining keys acts only if the user holds the matching claim.
                    if (ViewModel.HasGeneralClaim(ClaimTypesGeneral.ValAdminButtons))
                    {
                        ViewModel.IsShowAdminButtons = !ViewModel.IsShowAdminButtons;
                    }
                    return;
                case 78:
                    if (ViewModel.HasGeneralClaim(ClaimTypesGeneral.ValTraining))
                    {
                        // The null-conditional calls make the key do nothing when no field is
                        // selected.
                        ViewModel.FieldsViewModel?.SelectedField?.PreventExtraction();
                    }
                    return;
                case 85:
                    if (ViewModel.HasGeneralClaim(ClaimTypesGeneral.ValTraining))
                    {
                        ViewModel.FieldsViewModel?.SelectedField?.UntrainField();
                    }
                    return;
            }


        }
        catch (Exception e)
        {
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        // Repeated calls return at once.
        if (_isDisposed)
        {
            return;
        }

        if (disposing)
        {
            ViewModel = null;
        }

        _isDisposed = true;
    }
}
