/*
 * Covers its positioned container with a translucent layer and a delete icon when the page is
 * flagged for deletion or the document is Excluded, and renders nothing otherwise.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Portal.Data.DocReview.ImageViewerViewModels;

namespace Brateria.Enterprise.Portal.Pages.DocReview.Components;

[Authorize]
public class ImageOverlayD : ComponentBase
{
    [Parameter]
    public ImageViewerViewModelD? ImgVm { get; set; }

    /// <summary>
    /// Lets code outside the renderer request a redraw through the dispatcher.
    /// </summary>
    public void NotifyStateHasChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// The check runs on every render, so the overlay follows flag changes only once the component
    /// redraws, for example through NotifyStateHasChanged.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (ImgVm == null)
        {
            return;
        }

        // A missing document counts as not deleted.
        var documentDeleted = ImgVm.Document != null
            && ImgVm.Document.DocumentState.State == DocumentState.DocumentStates.Excluded;

        if (ImgVm.IsPageDeleteFlagged || documentDeleted)
        {
            // Absolute positioning with z-index 20 stacks the layer over sibling content at full
            // size. The icon points to an SVG symbol by id, so it shows only if the page defines
            // that symbol.
            builder.AddMarkupContent(0, "<div id=\"zsoverlay\" style=\"\r\n        width: 100%;\r\n        height: 100%;\r\n        z-index: 20;\r\n        background-color: #475F7B20;\r\n        position: absolute;\r\n        display: flex;\r\n        justify-content: center;\r\n        align-items: center;\"><svg style=\"color: #475F7B4D; width:600px; height:600px;\" class=\"icon\"><use xlink:href=\"#icon-deleteoverlay\"></use></svg></div>");
        }
    }
}
