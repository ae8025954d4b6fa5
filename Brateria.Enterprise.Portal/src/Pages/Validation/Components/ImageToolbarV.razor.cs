/*
 * Builds the validation image toolbar with page navigation, a page-number box, zoom buttons and
 * page editing buttons. ImgVm and PagesVm are read through the BatchVm parameter on every access,
 * so they follow whichever view models the batch holds at render or click time, and they are null
 * when BatchVm is. Navigation and page edits call those view models, while zoom buttons call
 * browser-side canvasFunctions through JS interop. HandleBtnEnterKey forwards Enter presses to the
 * batch, and NotifyStateHasChanged lets other code request a redraw.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using Brateria.Components.Components.EvviviaTextInput;
using Brateria.Components.Styles;
using Brateria.Enterprise.Portal.Data.Shared.PagesViewModels;
using Brateria.Enterprise.Portal.Data.Validation;
using Brateria.Enterprise.Portal.Data.Validation.ImageViewerViewModels;
using Brateria.Enterprise.Portal.Data.Validation.StructureViewModels;

namespace Brateria.Enterprise.Portal.Pages.Validation.Components;

[Authorize]
public class ImageToolbarV : ComponentBase
{
    /// <summary>
    /// BatchVm is the only parameter, and both view-model properties below are derived from it.
    /// </summary>
    [Parameter]
    public ValidationBatchViewModel? BatchVm { get; set; }
    /// <summary>
    /// Evaluated on each access instead of being stored, so a replaced ImageViewerViewModel on the
    /// batch is picked up by the next render or click.
    /// </summary>
    public ImageViewerViewModel? ImgVm { get => BatchVm?.ImageViewerViewModel; }
    public PagesViewModel? PagesVm { get => BatchVm?.PagesViewModel; }
    [Inject]
    private IJSRuntime JSRuntime { get; set; } = default!;
    /// <summary>
    /// Every button tooltip is looked up by resource key through this localizer on each render.
    /// </summary>
    [Inject]
    private IStringLocalizer<ZoneSelectionBatch> L { get; set; } = default!;

    /// <summary>
    /// KeyboardEventArgs.Code names the physical key, so both the main Enter key and the keypad
    /// Enter key count. Any other key does nothing, and so does a null BatchVm.
    /// </summary>
    public void HandleBtnEnterKey(KeyboardEventArgs e)
    {
        if (e.Code == "Enter" || e.Code == "NumpadEnter")
        {
            BatchVm?.EnterKeyPressed();
        }
    }
    /// <summary>
    /// Runs StateHasChanged on the renderer's dispatcher, so callers on other threads can trigger a
    /// redraw. The returned true is constant and only marks completion.
    /// </summary>
    public async Task<bool> NotifyStateHasChanged()
    {
        await InvokeAsync(StateHasChanged);
        return true;
    }

    /// <summary>
    /// The sequence numbers passed to the builder identify fixed positions, which lets Blazor's
    /// diff match elements across renders. Numbers 14 to 25 belong to the conditional block and are
    /// skipped when ImgVm is null, which is allowed. New elements need their own numbers, and
    /// existing ones must keep theirs.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "id", "imagetoolbar");

        __builder.OpenElement(2, "button");
        __builder.AddAttribute(3, "class", "iconbutton icongrey iconsmall");
        __builder.AddAttribute(4, "style", "margin-left: 32px;");
        __builder.AddAttribute(5, "title", (string)L["Button_Page_First_ToolTip"]);
        // With the null-conditional call, a click while no image view model exists does nothing
        // instead of throwing. Each navigation button works the same way.
        __builder.AddAttribute(6, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ImgVm?.PageFirst()));
        __builder.AddMarkupContent(7, "<svg class=\"icon\"><use xlink:href=\"#icon-arrowdoubleleft\"></use></svg>");
        __builder.CloseElement();


        __builder.AddMarkupContent(8, "\r\n\r\n    ");

        __builder.OpenElement(9, "button");
        __builder.AddAttribute(10, "class", "iconbutton icongrey iconsmall");
        __builder.AddAttribute(11, "title", (string)L["Button_Page_Previous_ToolTip"]);
        __builder.AddAttribute(12, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ImgVm?.PagePrev()));
        __builder.AddMarkupContent(13, "<svg class=\"icon\"><use xlink:href=\"#icon-arrowleft\"></use></svg>");
        __builder.CloseElement();


        // The page box is emitted only when ImgVm exists, because SetPageIndexViewer below is
        // bound as a method group on ImgVm. That binding needs a non-null instance, unlike the
        // null-tolerant lambdas on the buttons.
        if (ImgVm != null)
        {
            __builder.OpenElement(14, "div");
            __builder.AddAttribute(15, "style", "display: inline-flex;");

            __builder.OpenComponent<EvviviaTextInput>(16);
            __builder.AddComponentParameter(17, "inputmode", "numeric");
            // The box shows PageIndexViewerString and hands each new string to SetPageIndexViewer.
            // Parsing and range handling of the typed page number are left to that method, and
            // nothing here checks the text.
            __builder.AddComponentParameter(18, "Value", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(ImgVm?.PageIndexViewerString));
            __builder.AddComponentParameter(19, "UpdateOn", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(EvviviaUpdateOn.Change));
            __builder.AddComponentParameter(20, "ValueChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, ImgVm.SetPageIndexViewer)));
            __builder.CloseComponent();


            __builder.AddMarkupContent(21, "<div class=\"spanindex\">/</div>");

            __builder.OpenElement(22, "div");
            __builder.AddAttribute(23, "class", "spanindex");
            __builder.AddAttribute(24, "style", "width: 45px; margin-right: -8px;");
            // Shows the total after the slash. ImgVm is read again here through BatchVm, so the
            // fallback to 0 covers it reading null on this access.
            __builder.AddContent(25, ImgVm?.PageCount ?? 0);
            __builder.CloseElement();


            // Closes the inline-flex wrapper that holds the input, slash and count.
            __builder.CloseElement();
        }


        __builder.OpenElement(26, "button");
        __builder.AddAttribute(27, "class", "iconbutton icongrey iconsmall");
        __builder.AddAttribute(28, "title", (string)L["Button_Page_Next_ToolTip"]);
        __builder.AddAttribute(29, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ImgVm?.PageNext()));
        __builder.AddMarkupContent(30, "<svg class=\"icon\"><use xlink:href=\"#icon-arrowright\"></use></svg>");
        __builder.CloseElement();


        __builder.AddMarkupContent(31, "\r\n\r\n    ");

        __builder.OpenElement(32, "button");
        __builder.AddAttribute(33, "class", "iconbutton icongrey iconsmall");
        __builder.AddAttribute(34, "title", (string)L["Button_Page_Last_ToolTip"]);
        __builder.AddAttribute(35, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ImgVm?.PageLast()));
        __builder.AddMarkupContent(36, "<svg class=\"icon\"><use xlink:href=\"#icon-arrowdoubleright\"></use></svg>");
        __builder.CloseElement();


        __builder.AddMarkupContent(37, "\r\n\r\n    <div class=\"vlgrey\"></div>\r\n\r\n    ");

        __builder.OpenElement(38, "button");
        __builder.AddAttribute(39, "class", "iconbutton icongrey");
        __builder.AddAttribute(40, "title", (string)L["Button_Zoom_In_ToolTip"]);
        // Zooming happens entirely in the browser. Each zoom button awaits a call to a
        // canvasFunctions method by name, so the page script must provide zoomIn, zoomOut,
        // zoomFullPage and zoomPageWidth. No .NET state changes.
        __builder.AddAttribute(41, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this,  async () => await JSRuntime.InvokeVoidAsync("canvasFunctions.zoomIn")));
        __builder.AddMarkupContent(42, "<svg class=\"icon\"><use xlink:href=\"#icon-zoomin\"></use></svg>");
        __builder.CloseElement();


        __builder.AddMarkupContent(43, "\r\n\r\n    ");

        __builder.OpenElement(44, "button");
        __builder.AddAttribute(45, "class", "iconbutton icongrey");
        __builder.AddAttribute(46, "title", (string)L["Button_Zoom_Out_ToolTip"]);
        __builder.AddAttribute(47, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this,  async () => await JSRuntime.InvokeVoidAsync("canvasFunctions.zoomOut")));
        __builder.AddMarkupContent(48, "<svg class=\"icon\"><use xlink:href=\"#icon-zoomout\"></use></svg>");
        __builder.CloseElement();


        __builder.AddMarkupContent(49, "\r\n\r\n    ");

        __builder.OpenElement(50, "button");
        __builder.AddAttribute(51, "class", "iconbutton icongrey");
        __builder.AddAttribute(52, "title", (string)L["Button_Zoom_Page_ToolTip"]);
        __builder.AddAttribute(53, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this,  async () => await JSRuntime.InvokeVoidAsync("canvasFunctions.zoomFullPage")));
        __builder.AddMarkupContent(54, "<svg class=\"icon\"><use xlink:href=\"#icon-zoomfullpage\"></use></svg>");
        __builder.CloseElement();


        __builder.AddMarkupContent(55, "\r\n\r\n    ");

        __builder.OpenElement(56, "button");
        __builder.AddAttribute(57, "id", "btnzoomfullpage");
        __builder.AddAttribute(58, "class", "iconbutton icongrey");
        __builder.AddAttribute(59, "title", (string)L["Button_Zoom_Width_ToolTip"]);
        __builder.AddAttribute(60, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this,  async () => await JSRuntime.InvokeVoidAsync("canvasFunctions.zoomPageWidth")));
        __builder.AddMarkupContent(61, "<svg class=\"icon\"><use xlink:href=\"#icon-zoomwidth\"></use></svg>");
        __builder.CloseElement();


        __builder.AddMarkupContent(62, "\r\n\r\n    <div class=\"vlgrey\"></div>\r\n\r\n    ");

        __builder.OpenElement(63, "button");
        __builder.AddAttribute(64, "class", "iconbutton icongrey");
        __builder.AddAttribute(65, "title", (string)L["Button_Page_Delete_ToolTip"]);

        __builder.OpenElement(66, "svg");
        __builder.AddAttribute(67, "class", "icon");
        // The delete, split and move handlers sit on the inner svg and not on the button. Only
        // clicks that land on the icon reach them, and clicks on the button's padding do nothing.
        __builder.AddAttribute(68, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => PagesVm?.RemovePage()));
        __builder.AddMarkupContent(69, "<use xlink:href=\"#icon-delete\"></use>");
        __builder.CloseElement();


        __builder.CloseElement();


        __builder.AddMarkupContent(70, "\r\n\r\n    ");

        __builder.OpenElement(71, "button");
        __builder.AddAttribute(72, "class", "iconbutton icongrey");
        __builder.AddAttribute(73, "title", (string)L["Button_Page_SplitAndKeep_ToolTip"]);

        __builder.OpenElement(74, "svg");
        __builder.AddAttribute(75, "class", "icon");
        // Both split buttons call SplitDocument with TreeDocumentViewModelV as the type argument.
        // They differ only in the boolean, false here and true on the next button, matching the
        // SplitAndKeep and SplitAndClear tooltip keys.
        __builder.AddAttribute(76, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => PagesVm?.SplitDocument<TreeDocumentViewModelV>(false)));
        __builder.AddMarkupContent(77, "<use xlink:href=\"#icon-splitcopy\"></use>");
        __builder.CloseElement();

        __builder.CloseElement();

        __builder.AddMarkupContent(78, "\r\n\r\n    ");

        __builder.OpenElement(79, "button");
        __builder.AddAttribute(80, "class", "iconbutton icongrey");
        __builder.AddAttribute(81, "title", (string)L["Button_Page_SplitAndClear_ToolTip"]);

        __builder.OpenElement(82, "svg");
        __builder.AddAttribute(83, "class", "icon");
        __builder.AddAttribute(84, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => PagesVm?.SplitDocument<TreeDocumentViewModelV>(true)));
        __builder.AddMarkupContent(85, "<use xlink:href=\"#icon-splitclear\"></use>");
        __builder.CloseElement();

        __builder.CloseElement();

        __builder.AddMarkupContent(86, "\r\n\r\n    <div class=\"vlgrey\"></div>\r\n\r\n    ");

        __builder.OpenElement(87, "button");
        __builder.AddAttribute(88, "class", "iconbutton icongrey");
        __builder.AddAttribute(89, "title", (string)L["Button_Page_MovePrev_ToolTip"]);
        __builder.OpenElement(90, "svg");
        __builder.AddAttribute(91, "class", "icon");
        // Both move buttons turn their icons 90 degrees through an inline transform. The previous
        // button uses the movedown icon and the next button uses moveup.
        __builder.AddAttribute(92, "style", "transform: rotate(90deg);");
        __builder.AddAttribute(93, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => PagesVm?.MovePagePrev()));
        __builder.AddMarkupContent(94, "<use xlink:href=\"#icon-movedown\"></use>");
        __builder.CloseElement();

        __builder.CloseElement();


        __builder.AddMarkupContent(95, "\r\n\r\n    ");

        __builder.OpenElement(96, "button");
        __builder.AddAttribute(97, "class", "iconbutton icongrey");
        __builder.AddAttribute(98, "title", (string)L["Button_Page_MoveNext_ToolTip"]);
        __builder.OpenElement(99, "svg");
        __builder.AddAttribute(100, "class", "icon");
        __builder.AddAttribute(101, "style", "transform: rotate(90deg);");
        __builder.AddAttribute(102, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => PagesVm?.MovePageNext()));
        __builder.AddMarkupContent(103, "<use xlink:href=\"#icon-moveup\"></use>");
        __builder.CloseElement();

        __builder.CloseElement();


        // Closes the outer imagetoolbar div opened first. Every Open call above must be matched by
        // a Close call, or the render tree nests the wrong way.
        __builder.CloseElement();
    }
}
