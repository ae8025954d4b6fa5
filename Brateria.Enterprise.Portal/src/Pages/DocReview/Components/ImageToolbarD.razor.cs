/*
 * Draws the page-image toolbar for one batch. The toolbar offers page navigation with an editable
 * page number and page count, zoom commands that call JavaScript canvasFunctions, and page delete
 * and split actions. All page state is read through the BatchVm parameter: navigation goes through
 * the image-viewer model, and delete and split go through the pages model. Because both are
 * reached with null-conditional calls, the buttons do nothing while no batch is bound. Outside
 * code can request a redraw through NotifyStateHasChanged.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using Brateria.Components.Components.EvviviaTextInput;
using Brateria.Components.Styles;
using Brateria.Enterprise.Portal.Data.DocReview;
using Brateria.Enterprise.Portal.Data.DocReview.ImageViewerViewModels;
using Brateria.Enterprise.Portal.Data.DocReview.StructureViewModels;
using Brateria.Enterprise.Portal.Data.Shared.PagesViewModels;

namespace Brateria.Enterprise.Portal.Pages.DocReview.Components;

[Authorize]
public class ImageToolbarD : ComponentBase
{
    [Inject] private IJSRuntime JSRuntime { get; set; } = default!;

    [Inject] private IStringLocalizer<ZoneSelectionBatch> L { get; set; } = default!;

    /// <summary>
    /// May be null; then ImgVm and PagesVm are null too, and the page-number box is left out of the
    /// render.
    /// </summary>
    [Parameter] public DocReviewBatchViewModel? BatchVm { get; set; }

    /// <summary>
    /// Read fresh from BatchVm on every access, so a replaced view model is picked up on the next
    /// render or click.
    /// </summary>
    public ImageViewerViewModelD? ImgVm => BatchVm?.ImageViewerViewModel;

    public PagesViewModel? PagesVm => BatchVm?.PagesViewModel;

    /// <summary>
    /// Checks the physical key Code rather than the key value, so both the main Enter key and the
    /// keypad Enter forward to the batch; any other key is ignored.
    /// </summary>
    public void HandleBtnEnterKey(KeyboardEventArgs e)
    {
        if (e.Code == "Enter" || e.Code == "NumpadEnter")
        {
            BatchVm?.EnterKeyPressed();
        }
    }

    /// <summary>
    /// InvokeAsync runs StateHasChanged on the renderer's synchronization context, so callers
    /// outside that context can trigger a redraw safely; the result is always true once the render
    /// has been queued.
    /// </summary>
    public async Task<bool> NotifyStateHasChanged()
    {
        await InvokeAsync(StateHasChanged);
        return true;
    }

    /// <summary>
    /// Builds a reference to a symbol in an SVG sprite; for example, Icon("zoomin") gives a use
    /// element pointing at #icon-zoomin.
    /// </summary>
    private static string Icon(string name) => $"<svg class=\"icon\"><use xlink:href=\"#icon-{name}\"></use></svg>";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", "imagetoolbar");

        builder.OpenElement(2, "button");
        builder.AddAttribute(3, "class", "iconbutton icongrey iconsmall");
        builder.AddAttribute(4, "style", "margin-left: 32px;");
        builder.AddAttribute(5, "title", L["Button_Page_First_ToolTip"].Value);
        // The null-conditional call turns a click into a no-op while no image viewer is present.
        builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ImgVm?.PageFirst()));
        builder.AddMarkupContent(7, Icon("arrowdoubleleft"));
        builder.CloseElement();
        // These whitespace text nodes sit between the inline buttons and keep the visual gap
        // between them.
        builder.AddMarkupContent(8, "\r\n\r\n    ");

        builder.OpenElement(9, "button");
        builder.AddAttribute(10, "class", "iconbutton icongrey iconsmall");
        builder.AddAttribute(11, "title", L["Button_Page_Previous_ToolTip"].Value);
        builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ImgVm?.PagePrev()));
        builder.AddMarkupContent(13, Icon("arrowleft"));
        builder.CloseElement();

        // The number box and the count are rendered only when an image viewer exists, which is why
        // ImgVm! inside this block cannot be null.
        if (ImgVm != null)
        {
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "style", "display: inline-flex;");
            builder.OpenComponent<EvviviaTextInput>(16);
            builder.AddComponentParameter(17, "inputmode", "numeric");
            builder.AddComponentParameter(18, "Value", ImgVm?.PageIndexViewerString);
            builder.AddComponentParameter(19, "UpdateOn", EvviviaUpdateOn.Change);
            // The typed string goes to SetPageIndexViewer as entered, with UpdateOn set to Change;
            // any parsing or range checks happen in the view model.
            builder.AddComponentParameter(20, "ValueChanged", EventCallback.Factory.Create<string>(this, ImgVm!.SetPageIndexViewer));
            builder.CloseComponent();
            builder.AddMarkupContent(21, "<div class=\"spanindex\">/</div>");
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "spanindex");
            builder.AddAttribute(24, "style", "width: 45px; margin-right: -8px;");
            // This shows 0 if no page count is available; it sits next to the input as "n /
            // count".
            builder.AddContent(25, ImgVm?.PageCount ?? 0);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(26, "button");
        builder.AddAttribute(27, "class", "iconbutton icongrey iconsmall");
        builder.AddAttribute(28, "title", L["Button_Page_Next_ToolTip"].Value);
        builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ImgVm?.PageNext()));
        builder.AddMarkupContent(30, Icon("arrowright"));
        builder.CloseElement();
        builder.AddMarkupContent(31, "\r\n\r\n    ");

        builder.OpenElement(32, "button");
        builder.AddAttribute(33, "class", "iconbutton icongrey iconsmall");
        builder.AddAttribute(34, "title", L["Button_Page_Last_ToolTip"].Value);
        builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ImgVm?.PageLast()));
        builder.AddMarkupContent(36, Icon("arrowdoubleright"));
        builder.CloseElement();
        builder.AddMarkupContent(37, "\r\n\r\n    <div class=\"vlgrey\"></div>\r\n\r\n    ");

        builder.OpenElement(38, "button");
        builder.AddAttribute(39, "class", "iconbutton icongrey");
        builder.AddAttribute(40, "title", L["Button_Zoom_In_ToolTip"].Value);
        // Zoom is handled entirely by the page's JavaScript canvasFunctions object; the awaited
        // interop call finishes before the callback's automatic re-render.
        builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () => await JSRuntime.InvokeVoidAsync("canvasFunctions.zoomIn")));
        builder.AddMarkupContent(42, Icon("zoomin"));
        builder.CloseElement();
        builder.AddMarkupContent(43, "\r\n\r\n    ");

        builder.OpenElement(44, "button");
        builder.AddAttribute(45, "class", "iconbutton icongrey");
        builder.AddAttribute(46, "title", L["Button_Zoom_Out_ToolTip"].Value);
        builder.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () => await JSRuntime.InvokeVoidAsync("canvasFunctions.zoomOut")));
        builder.AddMarkupContent(48, Icon("zoomout"));
        builder.CloseElement();
        builder.AddMarkupContent(49, "\r\n\r\n    ");

        builder.OpenElement(50, "button");
        builder.AddAttribute(51, "class", "iconbutton icongrey");
        builder.AddAttribute(52, "title", L["Button_Zoom_Page_ToolTip"].Value);
        builder.AddAttribute(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () => await JSRuntime.InvokeVoidAsync("canvasFunctions.zoomFullPage")));
        builder.AddMarkupContent(54, Icon("zoomfullpage"));
        builder.CloseElement();
        builder.AddMarkupContent(55, "\r\n\r\n    ");

        builder.OpenElement(56, "button");
        builder.AddAttribute(57, "id", "btnzoomfullpage");
        builder.AddAttribute(58, "title", L["Button_Zoom_Width_ToolTip"].Value);
        builder.AddAttribute(59, "class", "iconbutton icongrey");
        builder.AddAttribute(60, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () => await JSRuntime.InvokeVoidAsync("canvasFunctions.zoomPageWidth")));
        builder.AddMarkupContent(61, Icon("zoomwidth"));
        builder.CloseElement();
        builder.AddMarkupContent(62, "\r\n\r\n     <div class=\"vlgrey\"></div>\r\n\r\n    ");

        builder.OpenElement(63, "button");
        builder.AddAttribute(64, "class", "iconbutton icongrey");
        builder.AddAttribute(65, "title", L["Button_Page_Delete_ToolTip"].Value);
        builder.OpenElement(66, "svg");
        builder.AddAttribute(67, "class", "icon");
        // The handler is attached to the inner svg rather than the button, so it fires on clicks
        // that land on the icon.
        builder.AddAttribute(68, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PagesVm?.RemovePage()));
        builder.AddMarkupContent(69, "<use xlink:href=\"#icon-delete\"></use>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(70, "\r\n\r\n    ");

        builder.OpenElement(71, "button");
        builder.AddAttribute(72, "class", "iconbutton icongrey");
        builder.AddAttribute(73, "title", L["Button_Page_SplitAndKeep_ToolTip"].Value);
        builder.OpenElement(74, "svg");
        builder.AddAttribute(75, "class", "icon");
        // This asks the pages model to split the document, with TreeDocumentViewModelD as the type
        // argument and false as the flag, as this button's tooltip key describes.
        builder.AddAttribute(76, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PagesVm?.SplitDocument<TreeDocumentViewModelD>(false)));
        builder.AddMarkupContent(77, "<use xlink:href=\"#icon-splitcopy\"></use>");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }
}
