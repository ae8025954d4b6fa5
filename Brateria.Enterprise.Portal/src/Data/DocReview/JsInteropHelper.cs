/*
 * Receives calls from the review page's JavaScript and applies them to the batch view model.
 * HandleZoneSelection turns a dragged rectangle in image pixels into fractions of the image size
 * clamped to 0..1. In text-selection mode it takes the zone that GetZoneFromRect finds and writes
 * its text and bounds into the field. In fixed-selection mode it writes empty text with the
 * rectangle's own bounds on the current page. HandleKeyDown maps key codes to view-model actions.
 * Both handlers catch every exception so the script call does not fail.
 */
using Microsoft.JSInterop;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Portal.Data.Validation;

namespace Brateria.Enterprise.Portal.Data.DocReview;

public class JsInteropHelper : IDisposable
{
    private bool _isDisposed;

    public JsInteropHelper(DocReviewBatchViewModel vm)
    {
        ViewModel = vm;
    }

    public DocReviewBatchViewModel? ViewModel { get; set; }

    [JSInvokable]
    public void UpdateSelectedZones(Guid[] idsAdd, Guid[] idsRemove, bool removeAll)
    {
    }

    [JSInvokable]
    public void ZoneDoubleClick(Guid id)
    {
    }

    [JSInvokable]
    public void HandleZoneSelection(double startX, double startY, double width, double height, Validation.ImageViewerViewModels.MouseHandlingMode mouseHandlingMode)
    {
        try
        {
            // Dereferences ViewModel, so any error here, including ViewModel being null, ends in
            // the catch.
            var viewModel = ViewModel.ImageViewerViewModel;

            // Clears selected and active flags on every zone before either mode runs.
            viewModel.Zones.ForEach(p =>
            {
                p.IsSelected = false;
                p.IsActive = false;
            });
            if (mouseHandlingMode == Validation.ImageViewerViewModels.MouseHandlingMode.TextSelection)
            {

                // Dragging left gives a negative width: startX 50, width -30, ImageWidth 200 give
                // start 0.25 and end 0.1. Coordinates past the image clamp to 1, and those before
                // it clamp to 0.
                var startXRatio = Math.Max(Math.Min(startX / viewModel.ImageWidth, 1), 0);
                var startYRatio = Math.Max(Math.Min(startY / viewModel.ImageHeight, 1), 0);
                var endXRatio = Math.Max(Math.Min((startX + width) / viewModel.ImageWidth, 1), 0);
                var endYRatio = Math.Max(Math.Min((startY + height) / viewModel.ImageHeight, 1), 0);

                // Min and Max turn the two corners into left, top, right and bottom. The returned
                // flag is passed on as SetFieldValue's last argument.
                var (firstZone, isCollaps) = viewModel.GetZoneFromRect(Math.Min(startXRatio, endXRatio), Math.Min(startYRatio, endYRatio), Math.Max(startXRatio, endXRatio), Math.Max(startYRatio, endYRatio));
                if (firstZone != null)
                    viewModel.SetFieldValue(firstZone.Text, firstZone.Left, firstZone.Top, firstZone.Width, firstZone.Height, firstZone.PageIndex, isCollaps);

                // Only this mode asks for a zone refresh on success.
                ViewModel.StateHasChanged(ViewRegions.Zones);
            }

            if (mouseHandlingMode == Validation.ImageViewerViewModels.MouseHandlingMode.FixedSelection)
            {
                var startXRatio = Math.Max(Math.Min(startX / viewModel.ImageWidth, 1), 0);
                var startYRatio = Math.Max(Math.Min(startY / viewModel.ImageHeight, 1), 0);
                var endXRatio = Math.Max(Math.Min((startX + width) / viewModel.ImageWidth, 1), 0);
                var endYRatio = Math.Max(Math.Min((startY + height) / viewModel.ImageHeight, 1), 0);

                // Width and height are absolute differences, so the example gives left 0.1 and
                // width 0.15.
                viewModel.SetFieldValue(string.Empty, Math.Min(startXRatio, endXRatio), Math.Min(startYRatio, endYRatio),
                    (endXRatio > startXRatio) ? (endXRatio - startXRatio) : (startXRatio - endXRatio),
                    (endYRatio > startYRatio) ? (endYRatio - startYRatio) : (startYRatio - endYRatio),
                    viewModel.PageIndex, true);
            }
        }
        catch (Exception)
        {
            // A failure still refreshes the zones so the cleared selection is shown.
            ViewModel.StateHasChanged(ViewRegions.Zones);
        }
    }

    [JSInvokable]
    public void HandleKeyDown(int key)
    {
        // Exceptions from the view model are swallowed.
        try
        {
            switch (key)
            {
                case 13: //Enter
                    ViewModel.EnterKeyPressed();
                    break;
                case 27: //Esc
                    // Esc only closes a visible lookup and then refreshes all regions.
                    if (ViewModel.IsLookupVisible)
                    {
                        ViewModel.IsLookupVisible = false;
                        ViewModel.StateHasChanged(ViewRegions.All);
                    }

                    break;
                case 69: //'e'
                    // The admin buttons toggle only for users holding the DrAdminButtons claim,
                    // and no refresh is requested here.
                    if (ViewModel.HasGeneralClaim(ClaimTypesGeneral.DrAdminButtons))
                        ViewModel.IsShowAdminButtons = !ViewModel.IsShowAdminButtons;
                    break;
            }
        }
        catch (Exception)
        {
            // ignored
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (_isDisposed)
            return;
        if (disposing)
        {
            // Drops the view model so the helper no longer holds it.
            ViewModel = null;
        }
        _isDisposed = true;
    }
}
