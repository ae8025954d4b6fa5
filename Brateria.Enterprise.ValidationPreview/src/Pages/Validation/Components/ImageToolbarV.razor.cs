/*
 * Renders the validation image toolbar by hand with a RenderTreeBuilder. It has four groups: page
 * navigation, a page-number box, zoom buttons and page-editing buttons. Navigation and the page
 * box call into the batch's image viewer model. Zoom buttons call named JavaScript functions
 * through IJSRuntime, and editing buttons call the batch's pages model. Both models are read
 * through BatchVm on every access, so the toolbar follows whatever batch the parent passes in.
 * Tooltips come from the localizer by a key per button, and each click handler uses this component
 * as its receiver, so each click is followed by a re-render of the toolbar.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using Brateria.Enterprise.ValidationPreview.Data.Validation;
using Brateria.Enterprise.ValidationPreview.Data.Validation.StructureViewModels;
using Telerik.Blazor;
using Telerik.Blazor.Components;

namespace Brateria.Enterprise.ValidationPreview.Pages.Validation.Components
{
    public class ImageToolbarV : ComponentBase
    {
        #region Properties

        [Inject] IJSRuntime JSRuntime { get; set; }

        [Inject] private IStringLocalizer<ValidationBatch> L { get; set; }

        [Parameter] public ValidationBatchViewModel BatchVm { get; set; }

        /// <summary>
        /// Derived from BatchVm on every read, so it is null whenever BatchVm is null; the click
        /// lambdas use ?. so a click then does nothing.
        /// </summary>
        public Data.Validation.ImageViewerViewModels.ImageViewerViewModel? ImgVm => BatchVm?.ImageViewerViewModel;

        public Data.Validation.PagesViewModels.PagesViewModel? PagesVm => BatchVm?.PagesViewModel;

        #endregion

        #region Methods

        /// <summary>
        /// KeyboardEventArgs.Code names the physical key, so both the main Enter key and the numpad
        /// Enter are accepted and every other key is ignored; with no BatchVm nothing happens.
        /// </summary>
        public void HandleBtnEnterKey(KeyboardEventArgs e)
        {
            if (e.Code == "Enter" || e.Code == "NumpadEnter")
            {
                BatchVm?.EnterKeyPressed();
            }
        }

        /// <summary>
        /// Lets code outside the render flow ask for a redraw: InvokeAsync runs StateHasChanged on
        /// the component's dispatcher, which is required when the caller is on another thread. The
        /// result is always true.
        /// </summary>
        public async Task<bool> NotifyStateHasChanged()
        {
            await InvokeAsync(() => StateHasChanged());
            return true;
        }

        private string Tip(string key)
        {
            return L[key].Value;
        }

        /// <summary>
        /// Calls a global JavaScript function by its dotted name with no arguments, e.g.
        /// canvasFunctions.zoomIn. InvokeVoidAsync returns a ValueTask, and AsTask turns it into
        /// the Task that the zoom lambdas return, so the event callback awaits the JS call before
        /// re-rendering.
        /// </summary>
        private Task InvokeCanvas(string functionName)
        {
            return JSRuntime.InvokeVoidAsync(functionName).AsTask();
        }

        /// <summary>
        /// Sequence numbers are fixed literals per source position, as Blazor's diff needs. The
        /// optional page box owns 14 to 24, so when ImgVm switches between null and non-null the
        /// diff inserts or removes just that range while the buttons around it keep their numbers.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "id", "imagetoolbar");

            // Page navigation
            builder.OpenElement(2, "button");
            builder.AddAttribute(3, "class", "iconbutton icongrey iconsmall");
            builder.AddAttribute(4, "style", "margin-left: 32px;");
            builder.AddAttribute(5, "title", Tip("Button_Page_First_ToolTip"));
            builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { ImgVm?.PageFirst(); }));
            builder.AddMarkupContent(7, "<svg class=\"icon\"><use xlink:href=\"#icon-arrowdoubleleft\"></use></svg>");
            builder.CloseElement();
            // Whitespace text between the inline buttons renders as small gaps between them.
            builder.AddMarkupContent(8, "\r\n\r\n    ");

            builder.OpenElement(9, "button");
            builder.AddAttribute(10, "class", "iconbutton icongrey iconsmall");
            builder.AddAttribute(11, "title", Tip("Button_Page_Previous_ToolTip"));
            builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { ImgVm?.PagePrev(); }));
            builder.AddMarkupContent(13, "<svg class=\"icon\"><use xlink:href=\"#icon-arrowleft\"></use></svg>");
            builder.CloseElement();

            // The page box appears only when an image viewer model exists; without it, only the
            // arrow buttons remain in this group.
            if (ImgVm != null)
            {
                builder.OpenElement(14, "div");
                builder.AddAttribute(15, "style", "display: inline-flex;");
                builder.OpenComponent<TelerikTextBox>(16);
                builder.AddComponentParameter(17, "Class", "indexbox");
                builder.AddComponentParameter(18, "Value", ImgVm?.PageIndexViewerString);
                // The method group binds to the ImgVm instance present at this render, so values
                // typed into the box go to that viewer model until the next render rebuilds the
                // callback; SetPageIndexViewer receives the box's value as an object.
                builder.AddComponentParameter(19, "OnChange", EventCallback.Factory.Create<object>(this, new Action<object>(ImgVm.SetPageIndexViewer)));
                builder.CloseComponent();
                builder.AddMarkupContent(20, "<div class=\"spanindex\">/</div>");
                builder.OpenElement(21, "div");
                builder.AddAttribute(22, "class", "spanindex");
                builder.AddAttribute(23, "style", "width: 45px; margin-right: -8px;");
                // The ?. makes the result nullable, so ?? 0 yields an int; this is the total shown
                // after the slash.
                builder.AddContent(24, ImgVm?.PageCount ?? 0);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(25, "button");
            builder.AddAttribute(26, "class", "iconbutton icongrey iconsmall");
            builder.AddAttribute(27, "title", Tip("Button_Page_Next_ToolTip"));
            builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { ImgVm?.PageNext(); }));
            builder.AddMarkupContent(29, "<svg class=\"icon\"><use xlink:href=\"#icon-arrowright\"></use></svg>");
            builder.CloseElement();
            builder.AddMarkupContent(30, "\r\n\r\n    ");

            builder.OpenElement(31, "button");
            builder.AddAttribute(32, "class", "iconbutton icongrey iconsmall");
            builder.AddAttribute(33, "title", Tip("Button_Page_Last_ToolTip"));
            builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { ImgVm?.PageLast(); }));
            builder.AddMarkupContent(35, "<svg class=\"icon\"><use xlink:href=\"#icon-arrowdoubleright\"></use></svg>");
            builder.CloseElement();
            // Besides spacing, this markup adds the grey divider between the navigation and zoom
            // groups.
            builder.AddMarkupContent(36, "\r\n\r\n    <div class=\"vlgrey\"></div>\r\n\r\n    ");

            // Zoom
            builder.OpenElement(37, "button");
            builder.AddAttribute(38, "class", "iconbutton icongrey");
            builder.AddAttribute(39, "title", Tip("Button_Zoom_In_ToolTip"));
            // Zoom is handled entirely in JavaScript; no view model state changes here.
            builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => InvokeCanvas("canvasFunctions.zoomIn")));
            builder.AddMarkupContent(41, "<svg class=\"icon\"><use xlink:href=\"#icon-zoomin\"></use></svg>");
            builder.CloseElement();
            builder.AddMarkupContent(42, " \r\n\r\n    ");

            builder.OpenElement(43, "button");
            builder.AddAttribute(44, "class", "iconbutton icongrey");
            builder.AddAttribute(45, "title", Tip("Button_Zoom_Out_ToolTip"));
            builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => InvokeCanvas("canvasFunctions.zoomOut")));
            builder.AddMarkupContent(47, "<svg class=\"icon\"><use xlink:href=\"#icon-zoomout\"></use></svg>");
            builder.CloseElement();
            builder.AddMarkupContent(48, "\r\n\r\n    ");

            builder.OpenElement(49, "button");
            builder.AddAttribute(50, "class", "iconbutton icongrey");
            builder.AddAttribute(51, "title", Tip("Button_Zoom_Page_ToolTip"));
            builder.AddAttribute(52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => InvokeCanvas("canvasFunctions.zoomFullPage")));
            builder.AddMarkupContent(53, "<svg class=\"icon\"><use xlink:href=\"#icon-zoomfullpage\"></use></svg>");
            builder.CloseElement();
            builder.AddMarkupContent(54, "  \r\n\r\n    ");

            builder.OpenElement(55, "button");
            // This zoom-to-width button is the only toolbar button with an id, and the id reads
            // btnzoomfullpage although its click calls zoomPageWidth.
            builder.AddAttribute(56, "id", "btnzoomfullpage");
            builder.AddAttribute(57, "class", "iconbutton icongrey");
            builder.AddAttribute(58, "title", Tip("Button_Zoom_Width_ToolTip"));
            builder.AddAttribute(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => InvokeCanvas("canvasFunctions.zoomPageWidth")));
            builder.AddMarkupContent(60, "<svg class=\"icon\"><use xlink:href=\"#icon-zoomwidth\"></use></svg>");
            builder.CloseElement();
            builder.AddMarkupContent(61, "\r\n\r\n    <div class=\"vlgrey\"></div>\r\n    \r\n    ");

            // Page editing
            builder.OpenElement(62, "button");
            builder.AddAttribute(63, "class", "iconbutton icongrey");
            builder.AddAttribute(64, "title", Tip("Button_Page_Delete_ToolTip"));
            builder.OpenElement(65, "svg");
            builder.AddAttribute(66, "class", "icon");
            // In the editing group the click handler sits on the inner svg rather than on the
            // button, so it fires for clicks that land on the icon.
            builder.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PagesVm.RemovePage()));
            builder.AddMarkupContent(68, "<use xlink:href=\"#icon-delete\"></use>");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(69, "\r\n\r\n    ");

            builder.OpenElement(70, "button");
            builder.AddAttribute(71, "class", "iconbutton icongrey");
            builder.AddAttribute(72, "title", Tip("Button_Page_SplitAndKeep_ToolTip"));
            builder.OpenElement(73, "svg");
            builder.AddAttribute(74, "class", "icon");
            // false is the variant under the SplitAndKeep tooltip and copy icon, while the
            // SplitAndClear button below passes true; both use TreeDocumentViewModelV as the
            // document type.
            builder.AddAttribute(75, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PagesVm.SplitDocument<TreeDocumentViewModelV>(false)));
            builder.AddMarkupContent(76, "<use xlink:href=\"#icon-splitcopy\"></use>");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(77, "\r\n\r\n    ");

            builder.OpenElement(78, "button");
            builder.AddAttribute(79, "class", "iconbutton icongrey");
            builder.AddAttribute(80, "title", Tip("Button_Page_SplitAndClear_ToolTip"));
            builder.OpenElement(81, "svg");
            builder.AddAttribute(82, "class", "icon");
            builder.AddAttribute(83, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PagesVm.SplitDocument<TreeDocumentViewModelV>(true)));
            builder.AddMarkupContent(84, "<use xlink:href=\"#icon-splitclear\"></use>");
            builder.CloseElement();
            builder.CloseElement();

            // Closes the outer imagetoolbar div.
            builder.CloseElement();
        }

        #endregion
    }
}
