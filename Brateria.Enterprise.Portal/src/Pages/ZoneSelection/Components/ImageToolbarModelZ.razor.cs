/*
 * Serves as the image toolbar's code-behind. It reads the image view model through the batch view
 * model, passes Enter and NumpadEnter on to the batch, and lets outside code request a re-render.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Brateria.Enterprise.Portal.Data.ZoneSelection;
using Brateria.Enterprise.Portal.Data.ZoneSelection.ImageViewerViewModels;

namespace Brateria.Enterprise.Portal.Pages.ZoneSelection.Components;

public class ImageToolbarModelZ : ComponentBase
{
    [Parameter]
    public ZoneSelectionBatchViewModel BatchVm { get; set; }

    public ImageViewerViewModelZ ImgVm
    {
        // Returns null whenever `BatchVm` is null.
        get { return BatchVm?.ImageViewerViewModel; }
    }

    public void HandleBtnEnterKey(KeyboardEventArgs e)
    {
        // Checks key codes, so the main Enter key and the numeric keypad Enter both trigger
        // `EnterKeyPressed`.
        if (e.Code is "Enter" or "NumpadEnter")
        {
            BatchVm?.EnterKeyPressed();
        }
    }

    public void NotifyStateHasChanged()
    {
        InvokeAsync(StateHasChanged);
    }
}
