/*
 * Renders the rename dialog from ViewModel.DocumentRenameDialogVm, which is open while that
 * property is non-null and shows one text input bound to UserFileName. Cancel and the dialog's own
 * close clear the property, while Save only invokes the model's CloseAction and leaves closing to
 * that callback.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Brateria.Components.Components.EvviviaButton;
using Brateria.Components.Components.EvviviaTextInput;
using Brateria.Components.Components.EvviviaWorkspaceDialog;
using Brateria.Components.Styles;
using Brateria.Enterprise.Portal.Data.ZoneSelection;

namespace Brateria.Enterprise.Portal.Pages.ZoneSelection.Components
{
    [Authorize]
    public class DocumentRenameDialog : ComponentBase
    {
        [Parameter] public ZoneSelectionBatchViewModel? ViewModel { get; set; }
        [Inject] private IStringLocalizer<ZoneSelectionBatch> L { get; set; } = null!;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<EvviviaWorkspaceDialog>(0);
            // Visibility follows the dialog model alone; setting DocumentRenameDialogVm to null
            // from any handler closes the dialog on the next render.
            builder.AddComponentParameter(1, "Open", ViewModel?.DocumentRenameDialogVm != null);
            // The title is a fixed localized string, unlike the removal dialog, which takes its
            // title from its model.
            builder.AddComponentParameter(2, "Title", (string)L["RenameDocument_Title"]);
            builder.AddComponentParameter(3, "OnClose", EventCallback.Factory.Create(this, () =>
            {
                // Assumes ViewModel is set when the dialog raises its close event, which holds
                // while the dialog was shown, because Open required it.
                ViewModel!.DocumentRenameDialogVm = null;
            }));
            builder.AddAttribute(4, "ChildContent", (RenderFragment)(body =>
            {
                body.OpenElement(5, "div");
                body.AddAttribute(6, "class", "windowbody");
                body.AddAttribute(7, "style", "display: flex; flex-direction: column;");

                // With no dialog model the body is left empty, so the input is never bound to a
                // missing object.
                if (ViewModel != null && ViewModel.DocumentRenameDialogVm != null)
                {
                    body.OpenElement(8, "span");
                    body.AddAttribute(9, "class", "windowbodyheader");
                    body.AddContent(10, (string)L["NewDocumentName"]);
                    body.CloseElement();

                    body.OpenComponent<EvviviaTextInput>(11);
                    body.AddComponentParameter(12, "UpdateOn", EvviviaUpdateOn.Input);
                    // Two-way binding by hand: the input shows UserFileName and writes every
                    // change back, so the model always holds the latest typed name.
                    body.AddComponentParameter(13, "Value", ViewModel.DocumentRenameDialogVm.UserFileName);
                    body.AddComponentParameter(14, "ValueChanged", EventCallback.Factory.Create<string>(this, value =>
                    {
                        ViewModel!.DocumentRenameDialogVm!.UserFileName = value;
                    }));
                    body.CloseComponent();
                }

                body.CloseElement();
            }));
            builder.AddAttribute(15, "Actions", (RenderFragment)(actions =>
            {
                actions.OpenComponent<EvviviaButton>(16);
                actions.AddComponentParameter(17, "ButtonText", (string)L["Button_Cancel"]);
                actions.AddComponentParameter(18, "OnButtonClick", EventCallback.Factory.Create(this, () =>
                {
                    ViewModel!.DocumentRenameDialogVm = null;
                }));
                actions.AddComponentParameter(19, "Variant", EvviviaVariant.Secondary);
                actions.CloseComponent();
                actions.AddMarkupContent(20, "\r\n            ");
                actions.OpenComponent<EvviviaButton>(21);
                actions.AddComponentParameter(22, "ButtonText", (string)L["Button_Save"]);
                actions.AddComponentParameter(23, "OnButtonClick", EventCallback.Factory.Create(this, () =>
                {
                    // CloseAction takes no arguments, so anything it needs must come from the
                    // model, where UserFileName already holds the edited text. This handler does
                    // not clear DocumentRenameDialogVm, so the dialog stays open unless the
                    // callback clears it.
                    ViewModel!.DocumentRenameDialogVm!.CloseAction.Invoke();
                }));
                actions.AddComponentParameter(24, "Variant", EvviviaVariant.Primary);
                actions.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }
}
