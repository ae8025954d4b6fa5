/*
 * Renders the current page comment from the view model's PageCommentDialogVm, either as a floating
 * bubble or as a workspace dialog; UseModalPageCommentDialog and the VM's IsReadOnly flag decide
 * which. A read-only bubble shows the comment as text. An editable bubble shows a textarea with
 * Cancel and Save buttons. All edits are written straight into PageCommentDialogVm.Comment. Cancel
 * sets PageCommentDialogVm to null, and Save calls its CloseAction. After each render,
 * OnAfterRenderAsync uses JS interop to position the bubble, to focus the textarea once per edit
 * session, or to restore the selected page-comment icon, and two private flags stop these calls
 * from repeating.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using Brateria.Components;
using Brateria.Components.Components.EvviviaButton;
using Brateria.Enterprise.Portal.Data.ZoneSelection;
using Brateria.Components.Components.EvviviaCombobox;
using Brateria.Components.Components.EvviviaTextInput;
using Brateria.Components.Components.EvviviaWorkspaceDialog;
using Brateria.Components.Models;
using Brateria.Components.Styles;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Portal.Pages.ZoneSelection;
using Brateria.Enterprise.Portal.Shared.Components;

namespace Brateria.Enterprise.Portal.Pages.ZoneSelection.Components
{
    /// <summary>
    /// Holds no comment data of its own: everything is read from and written to the ViewModel
    /// parameter, and only the two after-render flags live in the component.
    /// </summary>
    [Authorize]
    public class PageCommentDialog : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // These style rules are emitted on every render, ahead of the bubble. By CSS the
            // bubble starts with visibility hidden at a fixed 96px offset, and nothing in this
            // class changes that. The later call that targets the bubble is
            // positionPageCommentBubble in OnAfterRenderAsync. The :before and :after triangles
            // together draw the pointer arrow, and its horizontal spot comes from the
            // --pagecommentbubble-arrow-left variable, which defaults to 50%.
            builder.AddMarkupContent(0, "<style>\r\n.docnote {\r\n        height: 100%;\r\n    }\r\n\r\n    textarea.k-input-inner {\r\n        height: 100%; /* Ensure it fills the available height */\r\n        box-sizing: border-box; /* Include padding and border in the height calculation */\r\n        display: block; /* Ensures it respects the block height */\r\n    }\r\n\r\n    .pagecommentbubble {\r\n        position: fixed;\r\n        top: 96px;\r\n        left: 96px;\r\n        z-index: 1002;\r\n        width: 360px;\r\n        max-width: calc(100vw - 24px);\r\n        max-height: 260px;\r\n        padding: 12px 14px;\r\n        border: 1px solid var(--color-lightgrey);\r\n        border-radius: 6px;\r\n        background: white;\r\n        box-shadow: 0 6px 18px rgba(0, 0, 0, 0.18);\r\n        color: var(--color-strong);\r\n        pointer-events: auto;\r\n        visibility: hidden;\r\n    }\r\n\r\n        .pagecommentbubble.positioned {\r\n            transition: top 120ms ease, left 120ms ease;\r\n        }\r\n\r\n        .pagecommentbubble.editing {\r\n            max-height: none;\r\n        }\r\n\r\n        .pagecommentbubble:before {\r\n            content: \"\";\r\n            position: absolute;\r\n            left: var(--pagecommentbubble-arrow-left, 50%);\r\n            bottom: -11px;\r\n            width: 0;\r\n            height: 0;\r\n            transform: translateX(-50%);\r\n            border-left: 9px solid transparent;\r\n            border-right: 9px solid transparent;\r\n            border-top: 11px solid var(--color-lightgrey);\r\n        }\r\n\r\n        .pagecommentbubble:after {\r\n            content: \"\";\r\n            position: absolute;\r\n            left: var(--pagecommentbubble-arrow-left, 50%);\r\n            bottom: -10px;\r\n            width: 0;\r\n            height: 0;\r\n            transform: translateX(-50%);\r\n            border-left: 8px solid transparent;\r\n            border-right: 8px solid transparent;\r\n            border-top: 10px solid white;\r\n        }\r\n\r\n    .pagecommentbubbleheader {\r\n        display: flex;\r\n        align-items: center;\r\n        justify-content: space-between;\r\n        gap: 8px;\r\n        font-size: 12px;\r\n        font-weight: 600;\r\n        color: var(--color-orangedark);\r\n        margin-bottom: 8px;\r\n    }\r\n\r\n        .pagecommentbubbleheader .iconbutton {\r\n            width: 24px;\r\n            height: 24px;\r\n            padding: 0;\r\n            margin: -4px -6px 0 0;\r\n        }\r\n\r\n        .pagecommentbubbleheader .icon {\r\n            width: 24px;\r\n            height: 24px;\r\n        }\r\n\r\n    .pagecommentbubblemeta {\r\n        display: flex;\r\n        flex-direction: column;\r\n        gap: 2px;\r\n        margin: -2px 0 8px;\r\n        color: var(--color-grey);\r\n        font-size: 11px;\r\n        line-height: 1.3;\r\n    }\r\n\r\n        .pagecommentbubblemeta span {\r\n            overflow: hidden;\r\n            text-overflow: ellipsis;\r\n            white-space: nowrap;\r\n        }\r\n\r\n    .pagecommentbubblebody {\r\n        max-height: 170px;\r\n        overflow: hidden;\r\n        white-space: pre-wrap;\r\n        overflow-wrap: anywhere;\r\n        font-size: 13px;\r\n        line-height: 1.4;\r\n    }\r\n\r\n    .pagecommentbubbletextarea {\r\n        width: 100%;\r\n        min-height: 92px;\r\n        max-height: 160px;\r\n        resize: vertical;\r\n        box-sizing: border-box;\r\n        border: 1px solid var(--color-lightgrey);\r\n        border-radius: 4px;\r\n        padding: 8px;\r\n        color: var(--color-strong);\r\n        font-size: 13px;\r\n        line-height: 1.4;\r\n    }\r\n\r\n        .pagecommentbubbletextarea:focus {\r\n            border-color: var(--color-orangedark);\r\n            outline: none;\r\n        }\r\n\r\n    .pagecommentbubblefooter {\r\n        display: flex;\r\n        justify-content: flex-end;\r\n        gap: 8px;\r\n        margin-top: 10px;\r\n    }\r\n\r\n    </style>");

            // UseModalPageCommentDialog returns false, so this test reduces to PageCommentDialogVm
            // being non-null, and both read-only and editable comments take the bubble path.
            if (ViewModel?.PageCommentDialogVm != null && (ViewModel.PageCommentDialogVm.IsReadOnly || !UseModalPageCommentDialog))
            {
                builder.OpenElement(1, "div");
                builder.AddAttribute(2, "id", "pagecommentbubble");
                // The editing class is added only for editable comments. It removes the 260px
                // max-height so the textarea and the footer buttons are not cut off.
                builder.AddAttribute(3, "class", "pagecommentbubble" + (!ViewModel.PageCommentDialogVm.IsReadOnly ? " editing" : ""));
                // A double-click on the bubble goes to HandleBubbleDoubleClick, and the
                // stop-propagation flag on the next line keeps that double-click from also
                // reaching ancestor elements.
                builder.AddAttribute(4, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleBubbleDoubleClick));
                builder.AddEventStopPropagationAttribute(5, "ondblclick", true);

                builder.OpenElement(6, "div");
                builder.AddAttribute(7, "class", "pagecommentbubbleheader");
                builder.OpenElement(8, "span");
                builder.AddContent(9, L["PageComment_Title"]);
                builder.CloseElement();
                // The header close button is rendered only while editing, so a read-only bubble
                // has no close control of its own.
                if (!ViewModel.PageCommentDialogVm.IsReadOnly)
                {
                    builder.OpenElement(10, "button");
                    builder.AddAttribute(11, "class", "iconbutton icongrey");
                    builder.AddAttribute(12, "title", L["Button_Cancel_ToolTip"]);
                    builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClosePageCommentDialog));
                    builder.AddMarkupContent(14, "<svg class=\"icon\"><use xlink:href=\"#icon-windowclose\"></use></svg>");
                    builder.CloseElement();
                }
                builder.CloseElement();

                // HasMetadata gates the whole meta block. Each line inside it is still skipped
                // when its value is null, empty or whitespace, so if HasMetadata is true but both
                // values are blank, an empty meta div is rendered.
                if (ViewModel.PageCommentDialogVm.HasMetadata)
                {
                    builder.OpenElement(15, "div");
                    builder.AddAttribute(16, "class", "pagecommentbubblemeta");
                    if (!string.IsNullOrWhiteSpace(ViewModel.PageCommentDialogVm.CreatedBy))
                    {
                        builder.OpenElement(17, "span");
                        builder.OpenElement(18, "strong");
                        builder.AddContent(19, L["PageComment_Author"]);
                        builder.AddContent(20, ":");
                        builder.CloseElement();
                        builder.AddContent(21, " ");
                        builder.AddContent(22, ViewModel.PageCommentDialogVm.CreatedBy);
                        builder.CloseElement();
                    }
                    if (!string.IsNullOrWhiteSpace(ViewModel.PageCommentDialogVm.CreatedDisplay))
                    {
                        builder.OpenElement(23, "span");
                        builder.OpenElement(24, "strong");
                        builder.AddContent(25, L["PageComment_DateCreated"]);
                        builder.AddContent(26, ":");
                        builder.CloseElement();
                        builder.AddContent(27, " ");
                        builder.AddContent(28, ViewModel.PageCommentDialogVm.CreatedDisplay);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }

                // In read-only mode the comment is plain text content. The body class keeps line
                // breaks (pre-wrap) and clips anything beyond 170px.
                if (ViewModel.PageCommentDialogVm.IsReadOnly)
                {
                    builder.OpenElement(29, "div");
                    builder.AddAttribute(30, "class", "pagecommentbubblebody");
                    builder.AddContent(31, ViewModel.PageCommentDialogVm.Comment);
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(32, "textarea");
                    builder.AddAttribute(33, "id", "pagecommentbubbletext");
                    builder.AddAttribute(34, "class", "pagecommentbubbletextarea");
                    // Two-way binding: value is formatted from Comment, and each input event
                    // writes the textarea's text back into Comment. SetUpdatesAttributeName tells
                    // the renderer that the browser itself changes value, so the renderer keeps
                    // its copy in step after each input.
                    builder.AddAttribute(35, "value", BindConverter.FormatValue(ViewModel.PageCommentDialogVm.Comment));
                    builder.AddAttribute(36, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => { ViewModel.PageCommentDialogVm.Comment = value; }, ViewModel.PageCommentDialogVm.Comment));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();

                    builder.OpenElement(37, "div");
                    builder.AddAttribute(38, "class", "pagecommentbubblefooter");
                    builder.OpenComponent<EvviviaButton>(39);
                    builder.AddComponentParameter(40, "ButtonText", L["Button_Cancel"].Value);
                    // Cancel and the header close button both go to ClosePageCommentDialog, while
                    // Save goes to SavePageCommentDialog.
                    builder.AddComponentParameter(41, "OnButtonClick", EventCallback.Factory.Create(this, ClosePageCommentDialog));
                    builder.AddComponentParameter(42, "Variant", EvviviaVariant.Secondary);
                    builder.CloseComponent();
                    builder.AddMarkupContent(43, "\r\n                ");
                    builder.OpenComponent<EvviviaButton>(44);
                    builder.AddComponentParameter(45, "ButtonText", L["Button_Save"].Value);
                    builder.AddComponentParameter(46, "OnButtonClick", EventCallback.Factory.Create(this, SavePageCommentDialog));
                    builder.AddComponentParameter(47, "Variant", EvviviaVariant.Primary);
                    builder.CloseComponent();
                    builder.CloseElement();
                }
                builder.CloseElement();
                // This return ends rendering once the bubble is built, so the dialog branch below
                // cannot render as well.
                return;
            }

            if (ViewModel?.PageCommentDialogVm != null && UseModalPageCommentDialog)
            {
                builder.OpenComponent<EvviviaWorkspaceDialog>(48);
                // Open is always true here, because the enclosing test already requires a non-null
                // dialog VM.
                builder.AddComponentParameter(49, "Open", ViewModel?.PageCommentDialogVm != null);
                builder.AddComponentParameter(50, "Title", L["PageComment_Title"].Value);
                // Closing the dialog drops the VM without calling CloseAction, the same as the
                // Cancel button below.
                builder.AddComponentParameter(51, "OnClose", EventCallback.Factory.Create(this, () => { ViewModel.PageCommentDialogVm = null; }));
                builder.AddAttribute(52, "ChildContent", (RenderFragment)(content =>
                {
                    content.OpenElement(53, "div");
                    content.AddAttribute(54, "class", "windowbody");
                    content.AddAttribute(55, "style", "display: flex; flex-direction: column; gap: 0px; height:300px");
                    // The child fragment runs when the dialog renders its content, so the VM is
                    // checked again rather than assumed.
                    if (ViewModel != null && ViewModel.PageCommentDialogVm != null)
                    {
                        content.OpenElement(56, "span");
                        content.AddAttribute(57, "class", "windowbodyheader");
                        content.AddContent(58, L["Comments_Header"]);
                        content.CloseElement();
                        content.OpenComponent<EvviviaTextInput>(59);
                        // UpdateOn Input raises ValueChanged on every keystroke, so Comment stays
                        // current even if Save is clicked before the field loses focus.
                        content.AddComponentParameter(60, "UpdateOn", EvviviaUpdateOn.Input);
                        content.AddComponentParameter(61, "Multiline", true);
                        content.AddComponentParameter(62, "Value", ViewModel.PageCommentDialogVm.Comment);
                        content.AddComponentParameter(63, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => { ViewModel.PageCommentDialogVm.Comment = value; }));
                        content.CloseComponent();
                    }
                    content.CloseElement();
                }));
                builder.AddAttribute(64, "Actions", (RenderFragment)(actions =>
                {
                    actions.OpenComponent<EvviviaButton>(65);
                    actions.AddComponentParameter(66, "ButtonText", L["Button_Cancel"].Value);
                    actions.AddComponentParameter(67, "OnButtonClick", EventCallback.Factory.Create(this, () => { ViewModel.PageCommentDialogVm = null; }));
                    actions.AddComponentParameter(68, "Variant", EvviviaVariant.Secondary);
                    actions.CloseComponent();
                    actions.AddMarkupContent(69, "\r\n                ");
                    actions.OpenComponent<EvviviaButton>(70);
                    actions.AddComponentParameter(71, "ButtonText", L["Button_Save"].Value);
                    // Save here calls CloseAction, the same as SavePageCommentDialog, and this
                    // handler does not itself clear PageCommentDialogVm.
                    actions.AddComponentParameter(72, "OnButtonClick", EventCallback.Factory.Create(this, () => { ViewModel.PageCommentDialogVm.CloseAction.Invoke(); }));
                    actions.AddComponentParameter(73, "Variant", EvviviaVariant.Primary);
                    actions.CloseComponent();
                }));
                builder.CloseComponent();
            }
        }

        /// <summary>
        /// If this is null, or its PageCommentDialogVm is null, BuildRenderTree emits only the
        /// style block and OnAfterRenderAsync takes its last branch.
        /// </summary>
        [Parameter]
        public ZoneSelectionBatchViewModel? ViewModel { get; set; }

        /// <summary>
        /// This is fixed to false, so every non-null dialog VM is shown as the bubble.
        /// </summary>
        private bool UseModalPageCommentDialog => false;

        /// <summary>
        /// Asks the image viewer view model to show the page comment dialog, passing false. If
        /// ViewModel or ImageViewerViewModel is null, nothing happens.
        /// </summary>
        private void OpenSelectedPageCommentDialog()
        {
            ViewModel?.ImageViewerViewModel?.ShowPageCommentDialog(false);
        }

        /// <summary>
        /// Acts only on a read-only bubble. A double-click inside the editable bubble changes
        /// nothing here.
        /// </summary>
        private void HandleBubbleDoubleClick()
        {
            if (ViewModel?.PageCommentDialogVm?.IsReadOnly == true)
            {
                OpenSelectedPageCommentDialog();
            }
        }

        /// <summary>
        /// Clears the dialog VM so the next render shows nothing. It does not call CloseAction, so
        /// only Save hands the edited Comment to that action.
        /// </summary>
        private void ClosePageCommentDialog()
        {
            if (ViewModel != null)
            {
                ViewModel.PageCommentDialogVm = null;
            }
        }

        private void SavePageCommentDialog()
        {
            // Invokes CloseAction when a dialog VM exists. It does not set the VM to null; any
            // closing after a save happens outside this method.
            ViewModel?.PageCommentDialogVm?.CloseAction.Invoke();
        }

        /// <summary>
        /// This flag is set once the draggable setup in OnAfterRenderAsync has run, and it is reset
        /// when that branch no longer applies. It keeps EnablePageCommentDialogDraggable from
        /// running again on every later render.
        /// </summary>
        private bool isDraggableEnabled = false;
        /// <summary>
        /// This flag records that the textarea has already been focused in the current edit
        /// session. Trace: a read-only render sets it to false. The first editable render focuses
        /// the textarea and sets it to true. Later renders caused by typing skip the focus call, so
        /// the caret is not moved.
        /// </summary>
        private bool isBubbleEditorActive = false;

        /// <summary>
        /// Runs after every render and picks one of three paths from the dialog VM state: position
        /// the bubble, set up dragging once for an editable dialog, or restore the icon and reset
        /// both flags when the dialog is gone.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (ViewModel?.PageCommentDialogVm != null && (ViewModel.PageCommentDialogVm.IsReadOnly || !UseModalPageCommentDialog))
            {
                isDraggableEnabled = false;
                await Task.Delay(30);
                // JSDisconnectedException is raised when the browser connection is already gone.
                // Catching it keeps a late render from failing on interop calls that can no longer
                // reach the page.
                try
                {
                    await JSRuntime.InvokeVoidAsync("positionPageCommentBubble");
                    if (ViewModel?.PageCommentDialogVm?.IsReadOnly == false && !isBubbleEditorActive)
                    {
                        await JSRuntime.InvokeVoidAsync("focusInputFromBlazor", "#pagecommentbubbletext");
                    }
                    // This is updated after every bubble render, so switching back to read-only
                    // re-arms the focus call for the next edit session.
                    isBubbleEditorActive = ViewModel?.PageCommentDialogVm?.IsReadOnly == false;
                }
                catch (JSDisconnectedException)
                {
                }
            }
            else if (ViewModel?.PageCommentDialogVm != null && !ViewModel.PageCommentDialogVm.IsReadOnly && !isDraggableEnabled)
            {
                // The flag is set before the first await, so a render that happens during the
                // delay does not start a second draggable setup.
                isDraggableEnabled = true;
                await Task.Delay(10);
                await JSRuntime.InvokeVoidAsync("setSelectedPageCommentIconVisible", true);
                await ViewModel.EnablePageCommentDialogDraggable(JSRuntime);
            }
            else if (ViewModel?.PageCommentDialogVm == null || ViewModel.PageCommentDialogVm.IsReadOnly)
            {
                if (ViewModel?.PageCommentDialogVm == null)
                {
                    // The selected page-comment icon is made visible again only when no dialog VM
                    // is left.
                    await JSRuntime.InvokeVoidAsync("setSelectedPageCommentIconVisible", true);
                }
                isDraggableEnabled = false;
                isBubbleEditorActive = false;
            }
        }

        /// <summary>
        /// Injected JS runtime used for every browser call in OnAfterRenderAsync.
        /// </summary>
        [Inject]
        private IJSRuntime JSRuntime { get; set; } = null!;

        /// <summary>
        /// The localizer is keyed to ZoneSelectionBatch, so the titles and button texts come from
        /// that page's resource strings.
        /// </summary>
        [Inject]
        private IStringLocalizer<ZoneSelectionBatch> L { get; set; } = null!;
    }
}
