/*
 * Renders the document removal dialog entirely from the parent's ZoneSelectionBatchViewModel,
 * keeping no state of its own. The dialog is open exactly while ViewModel.DocumentRemovalDialogVm
 * is non-null, and closing it means setting that property back to null. Two text inputs and an
 * optional checkbox write straight back into that dialog model as they change. Confirm passes the
 * three collected values to the model's CloseAction and then clears the dialog, while Cancel and
 * the dialog's own close only clear it. The render tree is built by hand, so each sequence number
 * must stay fixed and unique for its position or Blazor's diffing will mismatch frames.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Brateria.Components.Components.EvviviaButton;
using Brateria.Components.Components.EvviviaCheckbox;
using Brateria.Components.Components.EvviviaTextInput;
using Brateria.Components.Components.EvviviaWorkspaceDialog;
using Brateria.Components.Styles;
using Brateria.Enterprise.Portal.Data.ZoneSelection;

namespace Brateria.Enterprise.Portal.Pages.ZoneSelection.Components
{
    [Authorize]
    public class DocumentRemovalDialog : ComponentBase
    {
        /// <summary>
        /// May be null; every read below goes through null-conditional access, so a null view model
        /// renders a closed dialog with an empty body.
        /// </summary>
        [Parameter] public ZoneSelectionBatchViewModel? ViewModel { get; set; }

        /// <summary>
        /// Filled in by injection before the first render, which is why the null-forgiving
        /// initializer is enough; keys are looked up in the ZoneSelectionBatch resources.
        /// </summary>
        [Inject]
        private IStringLocalizer<ZoneSelectionBatch> L { get; set; } = null!;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<EvviviaWorkspaceDialog>(0);
            // Open is derived rather than stored: once Close or Confirm sets the dialog model to
            // null, the next render passes false and the dialog hides.
            builder.AddComponentParameter(1, "Open", ViewModel?.DocumentRemovalDialogVm != null);
            // Unlike the other dialogs, the title comes from the dialog model, so the opener
            // decides it; it is null while the dialog is closed.
            builder.AddComponentParameter(2, "Title", ViewModel?.DocumentRemovalDialogVm?.Title);
            // The dialog's own close gesture takes the same path as Cancel: the model is cleared
            // and CloseAction is not called.
            builder.AddComponentParameter(3, "OnClose", EventCallback.Factory.Create(this, Close));
            builder.AddAttribute(4, "ChildContent", (RenderFragment)(body =>
            {
                body.OpenElement(5, "div");
                body.AddAttribute(6, "class", "windowbody");
                body.AddAttribute(7, "style", "display: flex; flex-direction: column;");

                // The message block is skipped when the model is missing or the message is null,
                // empty or only whitespace.
                if (!string.IsNullOrWhiteSpace(ViewModel?.DocumentRemovalDialogVm?.Message))
                {
                    body.OpenElement(8, "div");
                    // The check above already proved both the view model and the dialog model
                    // non-null, so the null-forgiving operators cannot fail here.
                    body.AddContent(9, ViewModel!.DocumentRemovalDialogVm!.Message);
                    body.CloseElement();
                }

                // Without a dialog model the body is just the empty outer div, so no input is
                // bound to a missing object.
                if (ViewModel?.DocumentRemovalDialogVm != null)
                {
                    body.OpenElement(10, "span");
                    body.AddAttribute(11, "class", "windowbodyheader");
                    body.AddContent(12, (string)L["Action_SetDescriptionValue"]);
                    body.CloseElement();
                    body.AddMarkupContent(13, "\r\n                ");

                    body.OpenComponent<EvviviaTextInput>(14);
                    body.AddComponentParameter(15, "UpdateOn", EvviviaUpdateOn.Input);
                    // Value and ValueChanged together form a hand-written two-way binding: the
                    // input shows the model's text, and each update from the input is written back
                    // into the same property.
                    body.AddComponentParameter(16, "Value", ViewModel.DocumentRemovalDialogVm.RefusalGroundsFromRemoving);
                    body.AddComponentParameter(17, "ValueChanged", EventCallback.Factory.Create<string>(this, value =>
                    {
                        ViewModel!.DocumentRemovalDialogVm!.RefusalGroundsFromRemoving = value;
                    }));
                    body.CloseComponent();

                    body.OpenElement(18, "span");
                    body.AddAttribute(19, "class", "windowbodyheader");
                    body.AddContent(20, (string)L["List_Note"]);
                    body.CloseElement();
                    body.AddMarkupContent(21, "\r\n                ");

                    body.OpenComponent<EvviviaTextInput>(22);
                    body.AddComponentParameter(23, "UpdateOn", EvviviaUpdateOn.Input);
                    body.AddComponentParameter(24, "Value", ViewModel.DocumentRemovalDialogVm.CommentFromRemoving);
                    body.AddComponentParameter(25, "ValueChanged", EventCallback.Factory.Create<string>(this, value =>
                    {
                        ViewModel!.DocumentRemovalDialogVm!.CommentFromRemoving = value;
                    }));
                    body.CloseComponent();

                    // The checkbox appears only when the opener sets ShowDetachChildren; otherwise
                    // DetachChildren keeps whatever value the model started with, and Confirm
                    // still passes that value on.
                    if (ViewModel.DocumentRemovalDialogVm.ShowDetachChildren)
                    {
                        body.OpenElement(26, "div");
                        body.AddAttribute(27, "class", "optiondiv");
                        body.OpenComponent<EvviviaCheckbox>(28);
                        body.AddComponentParameter(29, "Label", (string)L["DocumentRemoval_DetachChildren"]);
                        body.AddComponentParameter(30, "Value", ViewModel.DocumentRemovalDialogVm.DetachChildren);
                        body.AddComponentParameter(31, "ValueChanged", EventCallback.Factory.Create<bool>(this, value =>
                        {
                            ViewModel!.DocumentRemovalDialogVm!.DetachChildren = value;
                        }));
                        body.CloseComponent();
                        body.CloseElement();
                    }
                }

                body.CloseElement();
            }));
            builder.AddAttribute(32, "Actions", (RenderFragment)(actions =>
            {
                actions.OpenComponent<EvviviaButton>(33);
                actions.AddComponentParameter(34, "ButtonText", (string)L["Button_Cancel"]);
                actions.AddComponentParameter(35, "OnButtonClick", EventCallback.Factory.Create(this, Close));
                actions.AddComponentParameter(36, "Variant", EvviviaVariant.Secondary);
                actions.CloseComponent();
                actions.AddMarkupContent(37, "\r\n            ");
                actions.OpenComponent<EvviviaButton>(38);
                actions.AddComponentParameter(39, "ButtonText", (string)L["Delete"]);
                // Only the Danger-styled Delete button goes through Confirm; every other way out
                // goes through Close.
                actions.AddComponentParameter(40, "OnButtonClick", EventCallback.Factory.Create(this, Confirm));
                actions.AddComponentParameter(41, "Variant", EvviviaVariant.Danger);
                actions.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Does nothing when there is no view model; otherwise dropping the dialog model is the
        /// whole close, with no callback.
        /// </summary>
        private void Close()
        {
            if (ViewModel != null)
            {
                ViewModel.DocumentRemovalDialogVm = null;
            }
        }

        private void Confirm()
        {
            // The dialog model is captured before the callback runs so the reference check below
            // can tell whether the callback replaced it.
            var dialog = ViewModel?.DocumentRemovalDialogVm;
            if (dialog == null)
            {
                return;
            }

            // CloseAction is optional; when it is null the dialog still closes below without
            // reporting anything. The arguments are passed in a fixed order: grounds, comment,
            // then the detach flag.
            dialog.CloseAction?.Invoke(dialog.RefusalGroundsFromRemoving, dialog.CommentFromRemoving, dialog.DetachChildren);

            // The dialog is cleared only if the same instance is still there. If CloseAction
            // opened a new removal dialog, that one stays open; if it already set the property to
            // null, the check fails and nothing more happens.
            if (ReferenceEquals(ViewModel?.DocumentRemovalDialogVm, dialog))
            {
                ViewModel!.DocumentRemovalDialogVm = null;
            }
        }
    }
}
