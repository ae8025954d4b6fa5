/*
 * Draws a translucent full-size overlay with a delete icon over the page image. It appears when
 * the current page is flagged for deletion or the document is in the `Excluded` state; otherwise
 * the component renders nothing.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Portal.Data.ZoneSelection.ImageViewerViewModels;

namespace Brateria.Enterprise.Portal.Pages.ZoneSelection.Components;

[Authorize]
public class ImageOverlayZ : ComponentBase
{
    /// <summary>
    /// Uses absolute positioning with z-index 8 so the overlay covers its positioned container. The
    /// icon refers to an SVG symbol by its `#icon-deleteoverlay` id.
    /// </summary>
    private const string DeleteOverlayMarkup =
        "<div id=\"zsoverlay\" style=\"\r\n        width: 100%;\r\n        height: 100%;\r\n        z-index: 8;\r\n        background-color: #475F7B20;\r\n        position: absolute;\r\n        display: flex;\r\n        justify-content: center;\r\n        align-items: center;\"><svg style=\"color: #475F7B4D; width:600px; height:600px;\" class=\"icon\"><use xlink:href=\"#icon-deleteoverlay\"></use></svg></div>";

    [Parameter]
    public ImageViewerViewModelZ ImgVm { get; set; }

    public void NotifyStateHasChanged()
    {
        InvokeAsync(StateHasChanged);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (ImgVm?.Document != null)
        {
            // Both conditions are checked on every render, so callers must call
            // `NotifyStateHasChanged` after changing either flag to show or hide the overlay.
            if (ImgVm.IsPageDeleteFlagged || ImgVm.Document.DocumentState.State == DocumentState.DocumentStates.Excluded)
            {
                builder.AddMarkupContent(0, DeleteOverlayMarkup);
            }
        }
    }
}
