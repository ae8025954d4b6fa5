/*
 * Draws a full-size translucent layer with a centred delete icon over the image when the page is
 * flagged for deletion or its document has state None. Otherwise it renders nothing.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Brateria.Enterprise.ValidationPreview.Data.Validation.ImageViewerViewModels;
using Brateria.Enterprise.ValidationPreview.Pages.Validation.Components;

namespace Brateria.Enterprise.ValidationPreview.Pages.Validation.Components
{
    [Authorize]
    public class ImageOverlayV : ComponentBase
    {
        [Parameter]
        public ImageViewerViewModel? ImgVm { get; set; }

        public void NotifyStateHasChanged()
        {
            InvokeAsync(StateHasChanged);
        }

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            // With Document null, the lifted comparison with None is false, so only
            // IsPageDeleteFlagged can show the overlay. A null ImgVm shows nothing.
            if (ImgVm != null && (ImgVm.IsPageDeleteFlagged || ImgVm.Document?.DocumentState.State == Common.Structures.DocumentState.DocumentStates.None))
            {
                // The whole overlay is one static markup block under a single sequence number.
                // Absolute position at 100% size covers the nearest positioned ancestor.
                __builder.AddMarkupContent(0, "<div id=\"zsoverlay\" style=\"\r\n        width: 100%;\r\n        height: 100%;\r\n        z-index: 20;\r\n        background-color: #475F7B20;\r\n        position: absolute;\r\n        display: flex;\r\n        justify-content: center;\r\n        align-items: center;\"><svg style=\"color: #475F7B4D; width:600px; height:600px;\" class=\"icon\"><use xlink:href=\"#icon-deleteoverlay\"></use></svg></div>");
            }
        }
    }
}
