/*
 * Renders an editable document note in an EvviviaWorkspaceDialog whose open state is simply
 * whether ViewModel.DocumentNoteDialogVm is non-null. The text input writes each change into that
 * dialog view model's Note. Close and Cancel set it to null, and Save calls its CloseAction. After
 * each render, the first render of an opening waits briefly and asks the view model to make the
 * dialog draggable through JS interop. A private flag limits that to once per opening and is reset
 * when the dialog closes.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using Brateria.Components.Components.EvviviaButton;
using Brateria.Components.Components.EvviviaTextInput;
using Brateria.Components.Components.EvviviaWorkspaceDialog;
using Brateria.Components.Styles;
using Brateria.Enterprise.Portal.Data.ZoneSelection;

namespace Brateria.Enterprise.Portal.Pages.ZoneSelection.Components
{
    [Authorize]
    public class DocumentNoteDialog : ComponentBase
    {
        /// <summary>
        /// True once draggable setup has been started for the current opening; reset when the
        /// dialog view model goes away.
        /// </summary>
        bool isDraggableEnabled;

        [Parameter]
        public ZoneSelectionBatchViewModel ViewModel { get; set; }

        [Inject]
        IJSRuntime JSRuntime { get; set; }

        [Inject]
        private IStringLocalizer<ZoneSelectionBatch> L { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Makes the note textarea fill the height of the body instead of its default rows.
            builder.AddMarkupContent(0, "<style>\r\n.docnote {\r\n        height: 100%;\r\n    }\r\n\r\n    textarea.k-input-inner {\r\n        height: 100%; /* Ensure it fills the available height */\r\n        box-sizing: border-box; /* Include padding and border in the height calculation */\r\n        display: block; /* Ensures it respects the block height */\r\n    }\r\n</style>\r\n\r\n");

            builder.OpenComponent<EvviviaWorkspaceDialog>(1);
            // No separate IsVisible flag is used; opening means assigning a dialog view model, and
            // closing means clearing it.
            builder.AddComponentParameter(2, "Open", ViewModel?.DocumentNoteDialogVm != null);
            builder.AddComponentParameter(3, "Title", (string)L["DocumentNote_Title"]);
            // Drops the dialog view model, and with it the Note edited on it, from the view model.
            builder.AddComponentParameter(4, "OnClose", EventCallback.Factory.Create(this, () => { ViewModel.DocumentNoteDialogVm = null; }));
            builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(body =>
            {
                body.OpenElement(6, "div");
                body.AddAttribute(7, "class", "windowbody");
                // The fixed 300px column gives the textarea a definite height to fill.
                body.AddAttribute(8, "style", "display: flex; flex-direction: column; gap: 0px; height:300px");

                if (ViewModel is not null && ViewModel.DocumentNoteDialogVm != null)
                {
                    body.OpenElement(9, "span");
                    body.AddAttribute(10, "class", "windowbodyheader");
                    body.AddContent(11, (string)L["Notes"]);
                    body.CloseElement();
                    body.OpenComponent<EvviviaTextInput>(12);
                    body.AddComponentParameter(13, "UpdateOn", EvviviaUpdateOn.Input);
                    body.AddComponentParameter(14, "Multiline", true);
                    body.AddComponentParameter(15, "Value", ViewModel.DocumentNoteDialogVm.Note);
                    // Writes the edited text back onto the dialog view model, where Save's
                    // CloseAction can find it.
                    body.AddComponentParameter(16, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => { ViewModel.DocumentNoteDialogVm.Note = value; }));
                    body.CloseComponent();
                }

                body.CloseElement();
            }));
            builder.AddComponentParameter(17, "Actions", (RenderFragment)(actions =>
            {
                actions.OpenComponent<EvviviaButton>(18);
                actions.AddComponentParameter(19, "ButtonText", (string)L["Button_Cancel"]);
                // Same effect as OnClose: the dialog view model is cleared without calling
                // CloseAction.
                actions.AddComponentParameter(20, "OnButtonClick", EventCallback.Factory.Create(this, () => { ViewModel.DocumentNoteDialogVm = null; }));
                actions.AddComponentParameter(21, "Variant", EvviviaVariant.Secondary);
                actions.CloseComponent();
                actions.AddMarkupContent(22, "\r\n            ");
                actions.OpenComponent<EvviviaButton>(23);
                actions.AddComponentParameter(24, "ButtonText", (string)L["Button_Save"]);
                // Saving and closing are both left to CloseAction; this component does not clear
                // the dialog view model here.
                actions.AddComponentParameter(25, "OnButtonClick", EventCallback.Factory.Create(this, () => { ViewModel.DocumentNoteDialogVm.CloseAction.Invoke(); }));
                actions.AddComponentParameter(26, "Variant", EvviviaVariant.Primary);
                actions.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Runs after every render, not only the first, so firstRender is ignored and the open
        /// state is checked each time.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (ViewModel?.DocumentNoteDialogVm is not null)
            {
                if (!isDraggableEnabled)
                {
                    // Set before the awaits, so a render that happens during the delay sees the
                    // flag and does not start setup again.
                    isDraggableEnabled = true;
                    // This ensures UI is updated before applying the style
                    await Task.Delay(10);
                    // Done after render because the script needs the dialog's elements to already
                    // exist in the DOM.
                    await ViewModel.EnableDocumentNoteDialogDraggable(JSRuntime);
                }
            }
            else if (ViewModel?.DocumentNoteDialogVm is null)
            {
                // Lets the next opening make the dialog draggable again: it opens with setup run,
                // closes with the flag cleared, and reopens with setup run again.
                isDraggableEnabled = false;
            }
        }
    }
}
